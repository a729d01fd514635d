/*
 * Starts a Python backend script (serve.py beside the executable) with a subcommand, after finding
 * an interpreter in an embedded runtime folder or at a path named in python.txt. For the default
 * "launch" subcommand it then shows a borderless splash window. The splash closes once a visible
 * top-level window titled with the app name appears, or after a timeout. The splash is skipped
 * when that window is already open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

class Launcher
{
    delegate bool EnumProc(IntPtr h, IntPtr lp);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lp);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetWindowTextW(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetWindowTextLengthW(IntPtr h);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);

    /// <summary>
    /// Returns true if any visible top-level window's title exactly equals the app name. The
    /// callback returns !found, so EnumWindows stops at the first match.
    /// </summary>
    static bool StageOpen()
    {
        bool found = false;
        EnumWindows(delegate(IntPtr h, IntPtr lp)
        {
            if (IsWindowVisible(h))
            {
                // The +1 leaves room for the terminating null that GetWindowTextW writes, so the
                // whole title fits.
                var sb = new StringBuilder(GetWindowTextLengthW(h) + 1);
                GetWindowTextW(h, sb, sb.Capacity);
                if (sb.ToString() == "うちのこミューズ") found = true;
            }
            return !found;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Returns the path of a Python interpreter, or null if none is found. The embedded
    /// runtime\pythonw.exe is returned without running VerifyPython, while a path from python.txt
    /// must pass it. Any exception on the python.txt path also yields null.
    /// </summary>
    static string ResolvePython(string root)
    {
        string embedded = Path.Combine(root, "runtime\\pythonw.exe");
        if (File.Exists(embedded)) return embedded;
        try
        {
            string cfg = Path.Combine(root, "python.txt");
            if (File.Exists(cfg))
            {
                // Only the first line of python.txt is used. Surrounding whitespace and double
                // quotes are stripped, so a line like "C:\Py\python.exe" becomes a bare path.
                string first = File.ReadAllText(cfg).Trim().Split('\n')[0].Trim().Trim('"');
                if (first.Length > 0 && File.Exists(first))
                {
                    string pw = Path.Combine(Path.GetDirectoryName(first), "pythonw.exe");
                    // Prefers the pythonw.exe in the same folder as the configured file and falls
                    // back to the configured file itself.
                    string chosen = File.Exists(pw) ? pw : first;
                    if (VerifyPython(chosen)) return chosen;
                }
            }
        }
        catch { }
        return null;
    }

    static bool VerifyPython(string exe)
    {
        try
        {
            // The child exits with 0 only if every listed module imports and the version is at
            // least 3.11. A failed import raises, which gives a nonzero exit code.
            var psi = new ProcessStartInfo(exe, "-c \"import sys,ctypes,http.server,sqlite3,wave,winsound,socket;sys.exit(0 if sys.version_info>=(3,11) else 1)\"");
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            // WaitForExit is checked first, so ExitCode is read only after the process has exited.
            // A run longer than 15 seconds counts as a failure.
            using (var proc = Process.Start(psi)) return proc.WaitForExit(15000) && proc.ExitCode == 0;
        }
        catch { return false; }
    }

    [STAThread]
    static void Main(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string sub = args.Length > 0 ? args[0] : "launch";
        // An unrecognised first argument ends the program silently, before any interpreter lookup.
        if (Array.IndexOf(new string[] { "launch", "stage", "voice", "sensor", "gpu", "settings" }, sub) < 0) return;
        string py = ResolvePython(root);
        if (py == null) {
            MessageBox.Show("Python が見つかりません。\n\n・完全版（Python 同梱）を使うか\n・ランタイムパッケージを、このアプリと同じフォルダに置くか\n・お使いの Python の場所を python.txt に1行で書いてください（例：C:\\Python311\\python.exe、3.11 以上）", "うちのこミューズ");
            return;
        }

        try
        {
            // The script path is quoted so a folder containing spaces still reaches Python as a
            // single argument.
            Process.Start(new ProcessStartInfo(py, "\"" + Path.Combine(root, "serve.py") + "\" " + sub) { WorkingDirectory = root, UseShellExecute = false });
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, "うちのこミューズ");
            return;
        }

        if (sub != "launch") return;
        if (StageOpen()) return;

        string ver = "";
        // If version.txt is missing, ver stays empty and the status line shows only the message.
        try { ver = "v" + File.ReadAllText(Path.Combine(root, "version.txt")).Trim(); } catch { }
        var form = new Form();
        form.FormBorderStyle = FormBorderStyle.None;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.Width = 300; form.Height = 300;
        form.BackColor = System.Drawing.Color.FromArgb(48, 38, 56);
        form.TopMost = true; form.ShowInTaskbar = false;
        form.Text = "UchinokoMuseSplash";
        try
        {
            var icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            var pic = new PictureBox();
            pic.Image = icon.ToBitmap(); pic.SizeMode = PictureBoxSizeMode.Zoom;
            // Left 102 with width 96 leaves 102 on each side of the 300-wide form, so the icon is
            // centred horizontally.
            pic.Width = 96; pic.Height = 96; pic.Left = 102; pic.Top = 52;
            form.Controls.Add(pic);
        }
        catch { }
        var title = new Label();
        title.Text = "うちのこミューズ";
        title.ForeColor = System.Drawing.Color.FromArgb(255, 248, 252);
        title.Font = new System.Drawing.Font("Yu Gothic UI", 15F, System.Drawing.FontStyle.Bold);
        title.AutoSize = true; title.Left = 78; title.Top = 166;
        form.Controls.Add(title);
        var status = new Label();
        status.Text = ver + "  起動しています";
        status.ForeColor = System.Drawing.Color.FromArgb(200, 190, 205);
        status.Font = new System.Drawing.Font("Yu Gothic UI", 9F);
        status.AutoSize = true; status.Left = 96; status.Top = 206;
        form.Controls.Add(status);

        // This Windows Forms timer raises Tick on the UI thread, so closing the form here ends
        // Application.Run and the program. ticks > 360 first holds on the 361st tick, about 361 ×
        // 250 ms.
        var timer = new Timer();
        timer.Interval = 250;
        int ticks = 0;
        timer.Tick += delegate(object s, EventArgs e)
        {
            ticks++;
            if (StageOpen() || ticks > 360) { timer.Stop(); form.Close(); }   // 1.5分 で切り上げ
        };
        timer.Start();
        Application.Run(form);
    }
}
