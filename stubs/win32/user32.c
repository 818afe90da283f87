/* Stands in for Windows' user32.dll: the hot key is accepted, the last input time is the X
 * server's (XScreenSaver) on the monotonic clock Mono's Environment.TickCount uses, and there are
 * no native windows to query or move. */
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>
#include <stdint.h>
#include <time.h>

typedef struct { uint32_t size, time; } last_input_info;
typedef struct { int32_t left, top, right, bottom; } rect;

int RegisterHotKey(void *hwnd, int id, uint32_t modifiers, uint32_t vk) { return 1; }
int UnregisterHotKey(void *hwnd, int id) { return 1; }

int GetLastInputInfo(last_input_info *info)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    uint64_t ms = (uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
    unsigned long idle = 0;
    Display *d = XOpenDisplay(NULL);
    if (d) {
        XScreenSaverInfo *si = XScreenSaverAllocInfo();
        if (si && XScreenSaverQueryInfo(d, DefaultRootWindow(d), si)) idle = si->idle;
        if (si) XFree(si);
        XCloseDisplay(d);
    }
    info->time = (uint32_t)(ms - idle);
    return 1;
}

void *GetForegroundWindow(void) { return 0; }
int GetWindowRect(void *hwnd, rect *r) { return 0; }
int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, uint32_t flags) { return 0; }
