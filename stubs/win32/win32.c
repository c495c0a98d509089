/* Stand-in for the Win32 calls the program makes (user32, kernel32, dwmapi), for running it
   under Mono on X11, where Windows is not there. Built into libuser32.so, libkernel32.so and
   libdwmapi.so beside the exe; Mono finds them there for the program's own DllImports.
   Only the calls the program makes. The low-level keyboard hook is fed from the X display's
   raw key events (XInput2), which arrive whichever window has the focus. */
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XInput2.h>

#define WH_KEYBOARD_LL 13
#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101
#define LLKHF_UP 0x80

typedef intptr_t (*hook_proc)(int code, intptr_t w, intptr_t l);
typedef struct { uint32_t vkCode, scanCode, flags, time; void *dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { hook_proc proc; Display *display; int opcode; volatile int active; } hook;

/* No DWM on X11: a failure HRESULT (E_NOTIMPL), which the caller ignores. */
int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size) { return (int)0x80004001; }

void *GetModuleHandle(const uint16_t *name) { return (void *)1; }

/* The Windows virtual-key code of an X key, or 0 for keys it has none for here. */
static uint32_t virtual_key(Display *d, int keycode)
{
    KeySym s = XkbKeycodeToKeysym(d, keycode, 0, 0), shifted = XkbKeycodeToKeysym(d, keycode, 0, 1);
    if (shifted >= XK_KP_0 && shifted <= XK_KP_9) return 0x60 + (shifted - XK_KP_0);
    if (s >= XK_a && s <= XK_z) return 'A' + (s - XK_a);
    if (s >= XK_0 && s <= XK_9) return '0' + (s - XK_0);
    if (s >= XK_F1 && s <= XK_F24) return 0x70 + (s - XK_F1);
    switch (s)
    {
    case XK_grave: return 0xC0;
    case XK_Caps_Lock: return 0x14;
    case XK_space: return 0x20;
    case XK_Return: return 0x0D;
    case XK_Escape: return 0x1B;
    case XK_Tab: return 0x09;
    case XK_BackSpace: return 0x08;
    case XK_Left: return 0x25;
    case XK_Up: return 0x26;
    case XK_Right: return 0x27;
    case XK_Down: return 0x28;
    case XK_Shift_L: return 0xA0;
    case XK_Shift_R: return 0xA1;
    case XK_Control_L: return 0xA2;
    case XK_Control_R: return 0xA3;
    case XK_Alt_L: return 0xA4;
    case XK_Alt_R: return 0xA5;
    case XK_Insert: return 0x2D;
    case XK_Delete: return 0x2E;
    case XK_Home: return 0x24;
    case XK_End: return 0x23;
    case XK_Prior: return 0x21;
    case XK_Next: return 0x22;
    }
    return 0;
}

static void *deliver(void *arg)
{
    hook *h = arg;
    struct pollfd wait = { ConnectionNumber(h->display), POLLIN, 0 };
    while (h->active)
    {
        XEvent ev;
        // A tenth of a second at most between looks at active, so an unhooked thread ends soon.
        if (!XPending(h->display)) { poll(&wait, 1, 100); continue; }
        XNextEvent(h->display, &ev);
        if (ev.xcookie.type != GenericEvent || ev.xcookie.extension != h->opcode || !XGetEventData(h->display, &ev.xcookie)) continue;
        XIRawEvent *raw = ev.xcookie.data;
        int up = ev.xcookie.evtype == XI_RawKeyRelease;
        KBDLLHOOKSTRUCT k = { virtual_key(h->display, raw->detail), raw->detail - 8, up ? LLKHF_UP : 0, (uint32_t)raw->time, NULL };
        XFreeEventData(h->display, &ev.xcookie);
        if (k.vkCode && h->active) h->proc(0 /* HC_ACTION */, up ? WM_KEYUP : WM_KEYDOWN, (intptr_t)&k);
    }
    XCloseDisplay(h->display);
    free(h);
    return NULL;
}

/* Answers NULL, a refused hook, when no display opens. */
void *SetWindowsHookEx(int id, hook_proc proc, void *module, unsigned thread)
{
    int event, error;
    Display *d = id == WH_KEYBOARD_LL ? XOpenDisplay(NULL) : NULL;
    if (!d) return NULL;
    hook *h = calloc(1, sizeof *h);
    *h = (hook){ proc, d, 0, 1 };
    unsigned char bits[XIMaskLen(XI_LASTEVENT)] = { 0 };
    XIEventMask mask = { XIAllMasterDevices, sizeof bits, bits };
    XISetMask(bits, XI_RawKeyPress);
    XISetMask(bits, XI_RawKeyRelease);
    pthread_t t;
    if (!XQueryExtension(d, "XInputExtension", &h->opcode, &event, &error)
        || XISelectEvents(d, DefaultRootWindow(d), &mask, 1) != Success || pthread_create(&t, NULL, deliver, h))
    {
        XCloseDisplay(d);
        free(h);
        return NULL;
    }
    XFlush(d);
    pthread_detach(t);
    return h;
}

/* Stops delivering; the thread ends within a tenth of a second. */
int UnhookWindowsHookEx(void *h) { ((hook *)h)->active = 0; return 1; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t w, intptr_t l) { return 0; }

/* No window manager to hand a drag to: nothing to release, nothing to answer. */
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t w, intptr_t l) { return 0; }
