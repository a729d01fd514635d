"""Stand-in for the program's own server, which is not part of this source: prints its mode, then shows
the main window (the title that Launcher.StageOpen waits for) until that window is closed."""
import sys
import tkinter

mode = sys.argv[1] if len(sys.argv) > 1 else ""
print(mode, flush=True)
window = tkinter.Tk()
window.title("うちのこミューズ")
tkinter.Label(window, text=mode).pack(padx=60, pady=30)
window.mainloop()
