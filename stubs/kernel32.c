/* Stand-in for Windows' kernel32.dll: CloseHandle, which ProxyHelper calls on a token that the
 * advapi32 stand-in opened (a block it allocated). */
#include <stdlib.h>

int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}
