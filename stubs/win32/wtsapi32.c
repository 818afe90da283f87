/* Stands in for Windows' wtsapi32.dll: the session is reported unlocked (WTSINFOEXW level 1,
 * SessionFlags = WTS_SESSIONSTATE_UNLOCK). */
#include <stdint.h>
#include <stdlib.h>

#define WTSSessionInfoEx 25

int WTSQuerySessionInformationW(void *server, int session, int info_class, void **buffer, int *bytes)
{
    if (info_class != WTSSessionInfoEx) return 0;
    int32_t *info = calloc(1, 640);
    info[0] = 1;   /* Level */
    info[2] = 1;   /* SessionId */
    info[3] = 0;   /* SessionState: active */
    info[4] = 1;   /* SessionFlags: WTS_SESSIONSTATE_UNLOCK */
    *buffer = info;
    *bytes = 640;
    return 1;
}

int WTSQuerySessionInformation(void *, int, int, void **, int *) __attribute__((alias("WTSQuerySessionInformationW")));

void WTSFreeMemory(void *memory) { free(memory); }
