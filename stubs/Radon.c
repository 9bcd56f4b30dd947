/*
 * Stand-in for the monitored program, Radon.exe, which is not to be had here. It shows the windows
 * listed in Radon.windows in its working directory on the X server named by DISPLAY, and keeps them
 * until it is ended. A line of that file is "title,x,y,width,height" in UTF-8; a line that begins
 * with a space is a child window of the last top-level line above it.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(void)
{
    char line[512], title[256];
    int x, y, width, height;
    Window top = 0, window;
    Display *display;
    FILE *layout = fopen("Radon.windows", "r");
    if (!layout) {
        fprintf(stderr, "Radon: no Radon.windows in the working directory\n");
        return 1;
    }
    display = XOpenDisplay(NULL);
    if (!display) {
        fprintf(stderr, "Radon: cannot open the display\n");
        return 1;
    }
    Atom name = XInternAtom(display, "_NET_WM_NAME", False);
    Atom utf8 = XInternAtom(display, "UTF8_STRING", False);
    Atom pid_atom = XInternAtom(display, "_NET_WM_PID", False);
    unsigned long pid = (unsigned long)getpid();
    while (fgets(line, sizeof line, layout)) {
        int child = line[0] == ' ';
        if (sscanf(line, " %255[^,],%d,%d,%d,%d", title, &x, &y, &width, &height) != 5) continue;
        if (child && !top) continue;
        window = XCreateSimpleWindow(display, child ? top : DefaultRootWindow(display), x, y,
            width, height, 0, BlackPixel(display, 0), WhitePixel(display, 0));
        XChangeProperty(display, window, name, utf8, 8, PropModeReplace, (unsigned char *)title,
            (int)strlen(title));
        if (!child) {
            XChangeProperty(display, window, pid_atom, XA_CARDINAL, 32, PropModeReplace,
                (unsigned char *)&pid, 1);
            top = window;
        }
        XMapWindow(display, window);
    }
    fclose(layout);
    XSync(display, False);
    for (;;) pause();
}
