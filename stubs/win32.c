/* Stand-in for the Windows DLLs that RDPGuard calls through DllImport. The build compiles this one
   file into kernel32.dll, user32.dll and netapi32.dll; Mono finds them beside the exe or on
   LD_LIBRARY_PATH. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

/* kernel32: a standard handle is its file descriptor; a terminal stands for the console, which a
   GUI program started from a console does not get as its standard output (GetFileType gives 0). */
intptr_t GetStdHandle(int which) { return -10 - which; }
int GetFileType(intptr_t handle) { return isatty((int)handle) ? 0 : 1; }
int AttachConsole(int processId) { return isatty(0) || isatty(1) || isatty(2); }
int AllocConsole(void) { return 1; }

/* user32: nothing to do here */
int SetProcessDPIAware(void) { return 1; }
int AllowSetForegroundWindow(int processId) { return 1; }
int DestroyIcon(void *icon) { return 1; }

/* netapi32: USER_MODALS_INFO_3 (level 3) from the lockout policy that net.exe last set,
   $WINHOST/lockout: "threshold window duration", in seconds; Windows' defaults before that. */
typedef struct { uint32_t duration, window, threshold; } UserModalsInfo3;

int NetUserModalsGet(const void *server, int level, void **buffer)
{
    char path[4096];
    const char *host = getenv("WINHOST"), *tmp = getenv("TMPDIR");
    UserModalsInfo3 *info;
    FILE *f;
    if (level != 3) return 124; /* ERROR_INVALID_LEVEL */
    info = malloc(sizeof *info);
    info->threshold = 0;
    info->window = info->duration = 1800;
    if (host && *host) snprintf(path, sizeof path, "%s/lockout", host);
    else snprintf(path, sizeof path, "%s/winhost/lockout", tmp && *tmp ? tmp : "/tmp");
    if ((f = fopen(path, "r")) != NULL)
    {
        if (fscanf(f, "%u %u %u", &info->threshold, &info->window, &info->duration) != 3) info->threshold = 0;
        fclose(f);
    }
    *buffer = info;
    return 0;
}

int NetApiBufferFree(void *buffer) { free(buffer); return 0; }
