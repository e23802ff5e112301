/* Stand-in for user32's GetClientRect, which the camera preview child (CameraHelper) calls on the
   window that shows its video; mapped by the <dllentry> in stubs/app.config. Under Mono a control's
   handle is its X11 window, so the client area is that window's size as the X server tells it. The
   child is another process than the window's owner, so it opens its own display connection. Once
   the window is gone the call fails, as on Windows: an X error handler, set only around the
   request, keeps BadWindow from ending the process and passes the errors of other connections
   (Mono's own) to the handler it replaced. */
#include <X11/Xlib.h>
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

static Display *display;
static XErrorHandler replaced;
static int failed;

static int on_error(Display *from, XErrorEvent *error)
{
    if (from != display) return replaced ? replaced(from, error) : 0;
    failed = 1;
    return 0;
}

int GetClientRect(void *window, RECT *rect)
{
    XWindowAttributes attributes;
    int found = 0;
    if (!display) display = XOpenDisplay(NULL);
    if (display) {
        failed = 0;
        replaced = XSetErrorHandler(on_error);
        found = XGetWindowAttributes(display, (Window)(uintptr_t)window, &attributes) && !failed;
        XSetErrorHandler(replaced);
    }
    if (found) {
        rect->left = rect->top = 0;
        rect->right = attributes.width;
        rect->bottom = attributes.height;
    }
    return found;
}
