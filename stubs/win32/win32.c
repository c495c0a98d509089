/* Stand-in for the Win32 calls the program makes (user32, kernel32, dwmapi), for running it
   under Mono on X11, where Windows is not there. Built into libuser32.so, libkernel32.so and
   libdwmapi.so beside the exe; Mono finds them there for the program's own DllImports.
   Only the calls the program makes, with plain answers. */
#include <stdint.h>
#include <stddef.h>

typedef intptr_t (*hook_proc)(int code, intptr_t w, intptr_t l);

/* No DWM on X11: a failure HRESULT, which the caller ignores. */
int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size) { return (int)0x80004001; /* E_NOTIMPL */ }

void *GetModuleHandle(const uint16_t *name) { return (void *)1; }

/* The keyboard hook is refused. */
void *SetWindowsHookEx(int id, hook_proc proc, void *module, unsigned thread) { return NULL; }
int UnhookWindowsHookEx(void *hook) { return 1; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t w, intptr_t l) { return 0; }

/* No window manager to hand a drag to: nothing to release, nothing to answer. */
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t w, intptr_t l) { return 0; }
