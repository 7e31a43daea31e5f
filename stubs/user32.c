/* Stand-in for user32.dll, Windows' window manager, built into libuser32.so beside Launcher.exe:
 * the two calls the launcher makes. SetWindowPos moves and resizes the window's top-level X window
 * on its own Display connection; AllowSetForegroundWindow answers true. */
#include <X11/Xlib.h>

int SetWindowPos(Window window, void *after, int x, int y, int width, int height, unsigned flags)
{
    Display *display = XOpenDisplay(NULL);
    Window root, parent, *children;
    unsigned count;
    if (!display) return 0;
    /* Up from the handle to the root's child, the window the screen shows. */
    while (XQueryTree(display, window, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root) break;
        window = parent;
    }
    XMoveResizeWindow(display, window, x, y, width, height);
    XCloseDisplay(display);
    return 1;
}

int AllowSetForegroundWindow(int processId)
{
    return 1;
}
