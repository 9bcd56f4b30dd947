/*
 * Stand-in for Windows' user32.dll, for running the guard under Mono on Linux: the ten calls that
 * src/Program.cs imports, mapped onto the X server named by DISPLAY (Xvfb here). A window handle is
 * the X window id. Built as libuser32.so beside the guard's exe, where Mono finds it.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <stdint.h>

typedef int (*EnumWindowsProc)(void *window, void *parameter);
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;

#define SWP_NOMOVE 0x0002

static Display *display;
static int failed;

/* A window that vanished between two calls must make the call fail, not end the process. */
static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; failed = 1; return 0; }

static Display *get_display(void)
{
    if (!display) {
        XSetErrorHandler(ignore_error);
        display = XOpenDisplay(NULL);
    }
    return display;
}

static Window window_of(void *handle) { return (Window)(uintptr_t)handle; }

/* Calls back for each child of parent, going into each child's own children when recurse is set;
 * returns 0 once a callback has returned 0. */
static int enum_children(Window parent, EnumWindowsProc callback, void *parameter, int recurse)
{
    Window root, up, *children = NULL;
    unsigned int count, i;
    int go_on = 1;
    if (!XQueryTree(display, parent, &root, &up, &children, &count)) return 1;
    for (i = 0; i < count && go_on; i++) {
        go_on = callback((void *)(uintptr_t)children[i], parameter) != 0;
        if (go_on && recurse) go_on = enum_children(children[i], callback, parameter, 1);
    }
    if (children) XFree(children);
    return go_on;
}

int EnumWindows(EnumWindowsProc callback, void *parameter)
{
    if (!get_display()) return 0;
    enum_children(DefaultRootWindow(display), callback, parameter, 0);
    return 1;
}

int EnumChildWindows(void *parent, EnumWindowsProc callback, void *parameter)
{
    if (!get_display()) return 0;
    enum_children(window_of(parent), callback, parameter, 1);
    return 1;
}

int IsWindowVisible(void *window)
{
    XWindowAttributes attributes;
    if (!get_display() || !XGetWindowAttributes(display, window_of(window), &attributes)) return 0;
    return attributes.map_state == IsViewable;
}

void *GetParent(void *window)
{
    Window root, parent, *children = NULL;
    unsigned int count;
    if (!get_display() || !XQueryTree(display, window_of(window), &root, &parent, &children, &count))
        return NULL;
    if (children) XFree(children);
    return parent == root ? NULL : (void *)(uintptr_t)parent;
}

/* Reads a window property of the given type; the caller frees the data with XFree. */
static unsigned char *get_property(Window window, const char *name, Atom type, unsigned long *count)
{
    Atom actual;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(display, window, XInternAtom(display, name, False), 0, 4096, False, type,
            &actual, &format, count, &after, &data) != Success || actual != type) {
        if (data) XFree(data);
        return NULL;
    }
    return data;
}

/* _NET_WM_NAME, UTF-8 in X, written out as UTF-16 for the guard's CharSet.Unicode. */
int GetWindowText(void *window, uint16_t *text, int capacity)
{
    unsigned long size, i = 0;
    unsigned char *s;
    int length = 0;
    if (capacity <= 0) return 0;
    text[0] = 0;
    if (!get_display()) return 0;
    s = get_property(window_of(window), "_NET_WM_NAME", XInternAtom(display, "UTF8_STRING", False), &size);
    if (!s) return 0;
    while (i < size) {
        uint32_t c = s[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        for (i++; extra > 0 && i < size; extra--, i++) c = c << 6 | (s[i] & 0x3F);
        if (c >= 0x10000) {
            if (length + 2 > capacity - 1) break;
            c -= 0x10000;
            text[length++] = 0xD800 | c >> 10;
            text[length++] = 0xDC00 | (c & 0x3FF);
        } else {
            if (length + 1 > capacity - 1) break;
            text[length++] = (uint16_t)c;
        }
    }
    text[length] = 0;
    XFree(s);
    return length;
}

/* The process id comes from _NET_WM_PID (0 when the window has none). */
unsigned int GetWindowThreadProcessId(void *window, unsigned int *process_id)
{
    unsigned long count;
    unsigned char *data;
    *process_id = 0;
    if (!get_display()) return 0;
    data = get_property(window_of(window), "_NET_WM_PID", XA_CARDINAL, &count);
    if (data) {
        if (count) *process_id = (unsigned int)*(unsigned long *)data;
        XFree(data);
    }
    return 1;
}

int GetWindowRect(void *window, RECT *rect)
{
    XWindowAttributes attributes;
    Window child;
    int x, y;
    if (!get_display() || !XGetWindowAttributes(display, window_of(window), &attributes) ||
        !XTranslateCoordinates(display, window_of(window), attributes.root, 0, 0, &x, &y, &child))
        return 0;
    rect->left = x;
    rect->top = y;
    rect->right = x + attributes.width;
    rect->bottom = y + attributes.height;
    return 1;
}

/* With no window manager there is no frame, so the client has the window's size. */
int GetClientRect(void *window, RECT *rect)
{
    XWindowAttributes attributes;
    if (!get_display() || !XGetWindowAttributes(display, window_of(window), &attributes)) return 0;
    rect->left = rect->top = 0;
    rect->right = attributes.width;
    rect->bottom = attributes.height;
    return 1;
}

/* Handle 0 stands for the screen, as in user32. Returns the offset added, x in the low word. */
int MapWindowPoints(void *from, void *to, POINT *points, unsigned int count)
{
    Window root, child;
    int dx, dy;
    unsigned int i;
    if (!get_display()) return 0;
    root = DefaultRootWindow(display);
    if (!XTranslateCoordinates(display, from ? window_of(from) : root, to ? window_of(to) : root,
            0, 0, &dx, &dy, &child))
        return 0;
    for (i = 0; i < count; i++) {
        points[i].x += dx;
        points[i].y += dy;
    }
    return (dy << 16) | (dx & 0xFFFF);
}

int SetWindowPos(void *window, void *after, int x, int y, int width, int height, unsigned int flags)
{
    (void)after;
    if (!get_display()) return 0;
    failed = 0;
    if (flags & SWP_NOMOVE)
        XResizeWindow(display, window_of(window), width, height);
    else
        XMoveResizeWindow(display, window_of(window), x, y, width, height);
    XSync(display, False);
    return !failed;
}
