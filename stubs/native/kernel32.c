/* Stand-in for the Windows kernel32.dll device calls under Mono on Linux (built to
   out/libkernel32.so). There are no Windows volume devices, so opening one fails as Windows
   does for a device that is not there. */
#include <stdint.h>
#include <errno.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6

intptr_t CreateFile(const void *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, intptr_t tmpl)
{
    errno = ERROR_FILE_NOT_FOUND;
    return -1;   /* INVALID_HANDLE_VALUE */
}
intptr_t CreateFileW(const void *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, intptr_t tmpl)
{
    return CreateFile(name, access, share, security, disposition, flags, tmpl);
}

int32_t DeviceIoControl(intptr_t device, uint32_t code, void *in, uint32_t inSize, void *out, uint32_t outSize, uint32_t *returned, void *overlapped)
{
    if (returned) *returned = 0;
    errno = ERROR_INVALID_HANDLE;
    return 0;
}
