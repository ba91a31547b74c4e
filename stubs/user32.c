/* Stand-in for Windows' user32.dll, built as libuser32.so beside the setup exe so that
   Mono finds the two calls the borderless setup window makes when it is dragged.
   Mono's own window manager moves windows; here both calls only report success. */
#include <stdint.h>

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(intptr_t hwnd, int msg, int wparam, int lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}
