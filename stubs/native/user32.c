/* Stands in for user32.dll FindWindow/PostMessage (Kiosk.cs, TelriRixJSEvent.cs) over X11. Mono passes CharSet.Auto strings as UTF-8. */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <stdlib.h>
#include <string.h>

/* 1 when w's _NET_WM_NAME or WM_NAME equals title */
static int titled(Display *d, Window w, const char *title)
{
    Atom type;
    int format, same = 0;
    unsigned long n, left;
    unsigned char *name = 0;
    const char *props[] = { "_NET_WM_NAME", "WM_NAME" };
    for (int i = 0; i < 2 && !same; i++) {
        if (XGetWindowProperty(d, w, XInternAtom(d, props[i], False), 0, 1024, False, AnyPropertyType,
                               &type, &format, &n, &left, &name) == Success && name) {
            same = format == 8 && !strcmp((char *)name, title);
            XFree(name);
            name = 0;
        }
    }
    return same;
}

/* The first window under w (w itself first) titled title, so a window inside a window manager's frame is found too. */
static Window find(Display *d, Window w, const char *title)
{
    Window root, parent, *kids = 0, hit = 0;
    unsigned int n = 0;
    if (titled(d, w, title)) return w;
    if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return 0;
    for (unsigned int i = 0; i < n && !hit; i++) hit = find(d, kids[i], title);
    if (kids) XFree(kids);
    return hit;
}

static int xerr;
static int ignore(Display *d, XErrorEvent *e) { xerr = 1; return 0; }

/* The class name is not looked at (the callers pass null); 0 when no window has that title. */
void *FindWindow(const char *lpClassName, const char *lpWindowName)
{
    Display *d = lpWindowName ? XOpenDisplay(0) : 0;
    Window w;
    if (!d) return 0;
    XErrorHandler old = XSetErrorHandler(ignore); /* a window may go away while it is looked at */
    w = find(d, DefaultRootWindow(d), lpWindowName);
    XCloseDisplay(d);
    XSetErrorHandler(old);
    return (void *)w;
}

/* Only WM_CLOSE (0x10) is carried, as the window manager's WM_DELETE_WINDOW request; nonzero when sent. */
int PostMessage(void *hWnd, int msg, void *wParam, void *lParam)
{
    Display *d = msg == 0x10 && hWnd ? XOpenDisplay(0) : 0;
    XEvent e = { 0 };
    int ok;
    if (!d) return 0;
    e.xclient.type = ClientMessage;
    e.xclient.window = (Window)hWnd;
    e.xclient.message_type = XInternAtom(d, "WM_PROTOCOLS", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = XInternAtom(d, "WM_DELETE_WINDOW", False);
    e.xclient.data.l[1] = CurrentTime;
    XErrorHandler old = XSetErrorHandler(ignore);
    xerr = 0;
    ok = XSendEvent(d, (Window)hWnd, False, NoEventMask, &e) != 0;
    XCloseDisplay(d); /* syncs, so a BadWindow has come in by now */
    XSetErrorHandler(old);
    return ok && !xerr;
}
