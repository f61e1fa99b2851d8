/* Stand-in for the Windows user32.dll under Mono on Linux (built to out/libuser32.so).
   Mono's windows are not Win32 windows, so every handle asked about is "not a window" and the
   answers are Windows' own for that case. RegisterWindowMessage gives each name the same
   number in every process (0xC000-0xFFFF), as Windows does within a session. */
#include <stdint.h>
#include <stddef.h>
#include <errno.h>

#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_INVALID_CURSOR_HANDLE 1402
#define HWND_BROADCAST ((intptr_t)0xffff)

static uint32_t message_id(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    for (; name && *name; name++) {
        uint16_t c = *name;
        if (c >= 'a' && c <= 'z') c -= 32;   /* names compare without regard to case */
        h = (h ^ c) * 16777619u;
    }
    return 0xC000u + (h % 0x4000u);
}

uint32_t RegisterWindowMessage(const uint16_t *name) { return message_id(name); }
uint32_t RegisterWindowMessageW(const uint16_t *name) { return message_id(name); }

int32_t PostMessage(intptr_t hwnd, uint32_t msg, intptr_t w, intptr_t l)
{
    if (hwnd == HWND_BROADCAST) return 1;
    errno = ERROR_INVALID_WINDOW_HANDLE;
    return 0;
}
int32_t PostMessageW(intptr_t hwnd, uint32_t msg, intptr_t w, intptr_t l) { return PostMessage(hwnd, msg, w, l); }

intptr_t SendMessage(intptr_t hwnd, int32_t msg, intptr_t w, intptr_t l) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
intptr_t SendMessageW(intptr_t hwnd, int32_t msg, intptr_t w, intptr_t l) { return SendMessage(hwnd, msg, w, l); }

/* No top-level Win32 windows: the callback is never called and the enumeration succeeds. */
int32_t EnumWindows(void *callback, intptr_t l) { return 1; }

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    if (pid) *pid = 0;
    errno = ERROR_INVALID_WINDOW_HANDLE;
    return 0;
}
int32_t GetWindowTextLength(intptr_t hwnd) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
int32_t GetWindowTextLengthW(intptr_t hwnd) { return GetWindowTextLength(hwnd); }
intptr_t GetWindow(intptr_t hwnd, uint32_t cmd) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
int32_t GetWindowLong(intptr_t hwnd, int32_t index) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
int32_t GetWindowLongW(intptr_t hwnd, int32_t index) { return GetWindowLong(hwnd, index); }
int32_t IsWindowVisible(intptr_t hwnd) { return 0; }
int32_t IsIconic(intptr_t hwnd) { return 0; }
int32_t SetForegroundWindow(intptr_t hwnd) { return 0; }
int32_t ShowWindow(intptr_t hwnd, int32_t cmd) { return 0; }
int32_t DestroyIcon(intptr_t icon) { errno = ERROR_INVALID_CURSOR_HANDLE; return 0; }
