/* Stand-in for user32's GetDesktopWindow and SetForegroundWindow, which Mono doesn't have, on the
   X display that the program runs on. Built into libuser32.so by win32.targets. */
#include <X11/Xlib.h>

static Display *display;

static Display *open_display(void)
{
    if (!display)
        display = XOpenDisplay(NULL);
    return display;
}

void *GetDesktopWindow(void)
{
    return open_display() ? (void *)DefaultRootWindow(display) : 0;
}

int SetForegroundWindow(void *window)
{
    if (!open_display())
        return 0;
    XRaiseWindow(display, (Window)window);
    XSetInputFocus(display, (Window)window, RevertToParent, CurrentTime);
    XFlush(display);
    return 1;
}
