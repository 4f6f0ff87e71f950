/*
 * Stand-in for Windows' user32.dll, over X11 (Xlib). Mono resolves DllImport("user32.dll") to
 * libuser32.so beside the exe; the build compiles this file to it on a non-Windows host.
 * It holds only the seven functions that PokerTimerOcr.Program imports. A window handle is the
 * X window id; the top-level windows are the root window's children.
 */
#include <stdint.h>
#include <X11/Xlib.h>

typedef int (*EnumWindowsProc)(intptr_t hWnd, intptr_t lParam);

typedef struct { int32_t left, top, right, bottom; } RECT;

/* Like user32, a call on a window that is gone fails instead of ending the process. */
static int ignore_error(Display *display, XErrorEvent *error) { (void)display; (void)error; return 0; }

static Display *display(void)
{
    static Display *d;
    if (!d && (d = XOpenDisplay(NULL)))
        XSetErrorHandler(ignore_error);
    return d;
}

int EnumWindows(EnumWindowsProc proc, intptr_t lParam)
{
    Display *d = display();
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count)) return 0;
    for (unsigned int i = 0; i < count && proc((intptr_t)children[i], lParam); i++) { }
    if (children) XFree(children);
    return 1;
}

/* The import is CharSet.Unicode: the Latin-1 name is written as UTF-16 into the caller's buffer. */
int GetWindowText(intptr_t hWnd, uint16_t *text, int count)
{
    Display *d = display();
    char *name = NULL;
    int n = 0;
    if (count <= 0) return 0;
    if (d && XFetchName(d, (Window)hWnd, &name) && name)
    {
        for (; name[n] && n < count - 1; n++) text[n] = (unsigned char)name[n];
        XFree(name);
    }
    text[n] = 0;
    return n;
}

int IsWindowVisible(intptr_t hWnd)
{
    Display *d = display();
    XWindowAttributes a;
    return d && XGetWindowAttributes(d, (Window)hWnd, &a) && a.map_state == IsViewable;
}

int SetForegroundWindow(intptr_t hWnd)
{
    Display *d = display();
    if (!d) return 0;
    XRaiseWindow(d, (Window)hWnd);
    XSetInputFocus(d, (Window)hWnd, RevertToParent, CurrentTime);
    XSync(d, False);
    return 1;
}

int BringWindowToTop(intptr_t hWnd)
{
    Display *d = display();
    if (!d) return 0;
    XRaiseWindow(d, (Window)hWnd);
    XSync(d, False);
    return 1;
}

/* Returns whether the window was visible before, as user32 does. */
int ShowWindow(intptr_t hWnd, int nCmdShow)
{
    Display *d = display();
    int wasVisible = IsWindowVisible(hWnd);
    (void)nCmdShow;
    if (!d) return 0;
    XMapRaised(d, (Window)hWnd);
    XSync(d, False);
    return wasVisible;
}

/* The window's size at its origin, translated to root (screen) coordinates. */
int GetWindowRect(intptr_t hWnd, RECT *rect)
{
    Display *d = display();
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!d || !XGetWindowAttributes(d, (Window)hWnd, &a) ||
        !XTranslateCoordinates(d, (Window)hWnd, a.root, 0, 0, &x, &y, &child)) return 0;
    rect->left = x;
    rect->top = y;
    rect->right = x + a.width;
    rect->bottom = y + a.height;
    return 1;
}
