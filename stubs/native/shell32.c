/* Stand-in for the Windows shell32.dll under Mono on Linux (built to out/libshell32.so).
   It answers as Windows does when the thing asked for is not there: no file info, no icons,
   no known folder. */
#include <stdint.h>
#include <stddef.h>
#include <errno.h>

intptr_t SHGetFileInfo(const void *path, uint32_t attrs, void *info, uint32_t cb, uint32_t flags) { errno = 2; return 0; }
intptr_t SHGetFileInfoW(const void *path, uint32_t attrs, void *info, uint32_t cb, uint32_t flags) { errno = 2; return 0; }
intptr_t SHGetFileInfoA(const void *path, uint32_t attrs, void *info, uint32_t cb, uint32_t flags) { errno = 2; return 0; }

uint32_t ExtractIconEx(const void *file, int32_t index, void **large, void **small, uint32_t n) { return 0; }
uint32_t ExtractIconExW(const void *file, int32_t index, void **large, void **small, uint32_t n) { return 0; }
uint32_t ExtractIconExA(const void *file, int32_t index, void **large, void **small, uint32_t n) { return 0; }

/* No known folder. Mono ignores PreserveSig = false on a DllImport, so a caller declared that way
   (string return, no out slot) reads the return value as the path: NULL, an empty answer, serves it;
   a caller declared with an HRESULT and an out pointer finds no path in its slot and falls back. */
intptr_t SHGetKnownFolderPath(const void *rfid, uint32_t flags, void *token, void **path)
{
    return 0;
}
