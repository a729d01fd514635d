/* Stand-in for user32.dll on Linux: the four calls that Launcher.StageOpen makes, done over Xlib on the
   display named by DISPLAY. Window titles are handed back as UTF-16, as CharSet.Unicode marshals them. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>

typedef int (*EnumProc)(Window h, void *lp);
static Display *dpy;
static Atom utf8, net_wm_name;

/* A window may be gone by the time it is asked about; such errors are ignored, not fatal. */
static int ignore(Display *d, XErrorEvent *e) { return 0; }

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL))) {
        utf8 = XInternAtom(dpy, "UTF8_STRING", False);
        net_wm_name = XInternAtom(dpy, "_NET_WM_NAME", False);
    }
    return dpy;
}

static unsigned char *property(Window w, Atom name, Atom *type, unsigned long *count)
{
    unsigned char *s = NULL;
    unsigned long rest;
    int format;
    if (XGetWindowProperty(dpy, w, name, 0, 4096, False, AnyPropertyType, type, &format, count, &rest, &s) != Success
        || format != 8 || !*count) {
        if (s) XFree(s);
        return NULL;
    }
    return s;
}

/* The title from _NET_WM_NAME, else WM_NAME, written as UTF-16 into out (at most n units with the
   terminating 0); returns its whole length in UTF-16 units. */
static int title(Window w, unsigned short *out, int n)
{
    Atom type;
    unsigned long count = 0, i = 0;
    unsigned char *s;
    int len = 0;
    XErrorHandler old;
    if (!display()) return 0;
    old = XSetErrorHandler(ignore);
    if (!(s = property(w, net_wm_name, &type, &count)))
        s = property(w, XA_WM_NAME, &type, &count);
    XSetErrorHandler(old);
    while (s && i < count) {
        unsigned long c = s[i++];
        if (type == utf8 && c >= 0xC0) {
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            for (c &= 0x3F >> more; more-- && i < count; ) c = c << 6 | (s[i++] & 0x3F);
        }
        if (c > 0xFFFF) {
            c -= 0x10000;
            if (len + 1 < n) out[len] = 0xD800 | c >> 10;
            len++;
            c = 0xDC00 | (c & 0x3FF);
        }
        if (len + 1 < n) out[len] = c;
        len++;
    }
    if (s) XFree(s);
    if (n > 0) out[len < n ? len : n - 1] = 0;
    return len;
}

int EnumWindows(EnumProc cb, void *lp)
{
    Window root, parent, *kids = NULL;
    unsigned int n = 0, i;
    XErrorHandler old;
    if (!display()) return 0;
    old = XSetErrorHandler(ignore);
    XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n);
    XSetErrorHandler(old);
    for (i = 0; i < n && cb(kids[i], lp); i++) ;
    if (kids) XFree(kids);
    return 1;
}

int IsWindowVisible(Window w)
{
    XWindowAttributes a;
    XErrorHandler old;
    int shown;
    if (!display()) return 0;
    old = XSetErrorHandler(ignore);
    shown = XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
    XSetErrorHandler(old);
    return shown;
}

int GetWindowTextLengthW(Window w) { return title(w, NULL, 0); }

int GetWindowTextW(Window w, unsigned short *buf, int n)
{
    int len = title(w, buf, n);
    return n <= 0 ? 0 : len < n ? len : n - 1;
}
