/* Stand-in for the Windows uxtheme.dll under Mono on Linux (built to out/libuxtheme.so).
   The handle is not a Win32 window, so no theme is set: E_HANDLE, as Windows answers. */
#include <stdint.h>

int32_t SetWindowTheme(intptr_t hwnd, const void *app, const void *idlist) { return (int32_t)0x80070006; }
