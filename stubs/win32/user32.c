/* Stands in for Windows' user32.dll: a hot key (letters and digits) is grabbed on the X server
 * and each press is posted as WM_HOTKEY to the window, the way Mono's X11 driver posts its own
 * messages (a "_SWF_PostMessageAtom" client message); a combination another client holds fails.
 * The last input time is the X server's (XScreenSaver) on the monotonic clock Mono's
 * Environment.TickCount uses, and there are no native windows to query or move. */
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

typedef struct { uint32_t size, time; } last_input_info;
typedef struct { int32_t left, top, right, bottom; } rect;

#define WM_HOTKEY 0x0312
#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define MOD_WIN 8
#define MOD_NOREPEAT 0x4000

typedef struct hotkey {
    struct hotkey *next;
    void *hwnd;
    int id;
    uint32_t modifiers, vk;
    Display *d;
    KeyCode code;
    volatile int active;
    pthread_t thread;
} hotkey;

static hotkey *hotkeys;
static pthread_mutex_t hotkeys_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *grabbing;
static int grab_failed;
static XErrorHandler other_errors;

/* Errors of other connections (Mono's own) go on to the handler that was there before. */
static int on_grab_error(Display *d, XErrorEvent *e)
{
    if (d != grabbing) return other_errors ? other_errors(d, e) : 0;
    grab_failed = 1;
    return 0;
}

static void *hotkey_loop(void *arg)
{
    hotkey *h = arg;
    Atom post = XInternAtom(h->d, "_SWF_PostMessageAtom", False);
    int down = 0;
    while (h->active) {
        struct pollfd p = { ConnectionNumber(h->d), POLLIN, 0 };
        if (!XPending(h->d) && poll(&p, 1, 200) <= 0) continue;
        XEvent ev;
        XNextEvent(h->d, &ev);
        if (ev.type == KeyRelease && ev.xkey.keycode == h->code) down = 0;
        if (ev.type != KeyPress || ev.xkey.keycode != h->code) continue;
        if (down && (h->modifiers & MOD_NOREPEAT)) continue;
        down = 1;
        XEvent msg = { 0 };
        msg.xclient.type = ClientMessage;
        msg.xclient.window = (Window)h->hwnd;
        msg.xclient.message_type = post;
        msg.xclient.format = 32;
        msg.xclient.data.l[0] = (long)h->hwnd;
        msg.xclient.data.l[1] = WM_HOTKEY;
        msg.xclient.data.l[2] = h->id;
        msg.xclient.data.l[3] = (long)((h->vk << 16) | (h->modifiers & 0xF));
        XSendEvent(h->d, (Window)h->hwnd, False, NoEventMask, &msg);
        XFlush(h->d);
    }
    XCloseDisplay(h->d);
    return NULL;
}

int RegisterHotKey(void *hwnd, int id, uint32_t modifiers, uint32_t vk)
{
    KeySym sym = vk >= 'A' && vk <= 'Z' ? XK_a + (vk - 'A') : vk >= '0' && vk <= '9' ? XK_0 + (vk - '0') : NoSymbol;
    Display *d = sym == NoSymbol ? NULL : XOpenDisplay(NULL);
    if (!d) return 0;
    unsigned int mask = (modifiers & MOD_ALT ? Mod1Mask : 0) | (modifiers & MOD_CONTROL ? ControlMask : 0)
                      | (modifiers & MOD_SHIFT ? ShiftMask : 0) | (modifiers & MOD_WIN ? Mod4Mask : 0);
    KeyCode code = XKeysymToKeycode(d, sym);
    XkbSetDetectableAutoRepeat(d, True, NULL);
    pthread_mutex_lock(&hotkeys_lock);
    grabbing = d;
    grab_failed = 0;
    XSync(d, False);
    other_errors = XSetErrorHandler(on_grab_error);
    /* The same combination with Caps Lock and Num Lock on is the same hot key. */
    unsigned int locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    for (int i = 0; i < 4; i++)
        XGrabKey(d, code, mask | locks[i], DefaultRootWindow(d), False, GrabModeAsync, GrabModeAsync);
    XSync(d, False);
    XSetErrorHandler(other_errors);
    int ok = code != 0 && !grab_failed;
    hotkey *h = ok ? calloc(1, sizeof *h) : NULL;
    if (h) {
        *h = (hotkey){ hotkeys, hwnd, id, modifiers, vk, d, code, 1 };
        hotkeys = h;
        pthread_create(&h->thread, NULL, hotkey_loop, h);
    }
    pthread_mutex_unlock(&hotkeys_lock);
    if (!h) XCloseDisplay(d);
    return h != NULL;
}

int UnregisterHotKey(void *hwnd, int id)
{
    pthread_mutex_lock(&hotkeys_lock);
    hotkey **p = &hotkeys;
    while (*p && !((*p)->hwnd == hwnd && (*p)->id == id)) p = &(*p)->next;
    hotkey *h = *p;
    if (h) *p = h->next;
    pthread_mutex_unlock(&hotkeys_lock);
    if (!h) return 0;
    h->active = 0;
    pthread_join(h->thread, NULL);
    free(h);
    return 1;
}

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
