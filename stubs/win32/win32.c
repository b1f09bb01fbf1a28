/* Stand-in for the four functions of Windows' security API (advapi32, kernel32) that GalvaZa
   imports, for systems without them. The build makes libadvapi32.so and libkernel32.so from this
   file. A token is reported as elevated when the effective user is root. */
#include <unistd.h>

typedef struct { int TokenIsElevated; } TOKEN_ELEVATION;

void *GetCurrentProcess(void) { return (void *)-1; }

int CloseHandle(void *handle) { return handle != 0; }

int OpenProcessToken(void *process, int access, void **token)
{
    (void)process; (void)access;
    *token = (void *)1;
    return 1;
}

int GetTokenInformation(void *token, unsigned int infoClass, TOKEN_ELEVATION *info, int length, int *returnLength)
{
    (void)token;
    *returnLength = sizeof(TOKEN_ELEVATION);
    if (infoClass != 20 || length < (int)sizeof(TOKEN_ELEVATION))
        return 0;
    info->TokenIsElevated = geteuid() == 0;
    return 1;
}
