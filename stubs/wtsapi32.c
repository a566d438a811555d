/* Stand-in for Windows' Terminal Services API (wtsapi32.dll), for running cli under Mono on Linux.
 * It answers the five calls that Program.cs declares from the sessions file named in WTS_SESSIONS,
 * one session a line: ID STATION DOMAIN USER (e.g. "1 console WORKGROUP alice").
 * Built by stubs/run as libwtsapi32.so. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int SessionID; char *pWinStationName; int State; } WTS_SESSION_INFO;

enum { WTSUserName = 5, WTSDomainName = 7 };
#define MAX_SESSIONS 64

static struct { int id; char station[64], domain[64], user[64]; } sessions[MAX_SESSIONS];

static int read_sessions(void)
{
    const char *name = getenv("WTS_SESSIONS");
    FILE *f = name ? fopen(name, "r") : NULL;
    char line[256];
    int n = 0;
    if (!f) return -1;
    while (n < MAX_SESSIONS && fgets(line, sizeof line, f))
        if (sscanf(line, "%d %63s %63s %63s", &sessions[n].id, sessions[n].station,
                   sessions[n].domain, sessions[n].user) == 4)
            n++;
    fclose(f);
    return n;
}

void *WTSOpenServer(const char *server) { (void)server; return (void *)1; }

void WTSCloseServer(void *server) { (void)server; }

int WTSEnumerateSessions(void *server, int reserved, int version, WTS_SESSION_INFO **info, int *count)
{
    int n = read_sessions(), i;
    if (n < 0 || !(*info = calloc(n ? n : 1, sizeof **info))) return 0;
    for (i = 0; i < n; i++) {
        (*info)[i].SessionID = sessions[i].id;
        (*info)[i].pWinStationName = sessions[i].station;
        (*info)[i].State = 0; /* WTSActive */
    }
    *count = n;
    return 1;
}

int WTSQuerySessionInformation(void *server, int id, int info_class, char **buffer, unsigned *bytes)
{
    int n = read_sessions(), i;
    *buffer = NULL;
    *bytes = 0;
    for (i = 0; i < n; i++)
        if (sessions[i].id == id && (info_class == WTSUserName || info_class == WTSDomainName)) {
            *buffer = strdup(info_class == WTSUserName ? sessions[i].user : sessions[i].domain);
            *bytes = strlen(*buffer) + 1;
            return 1;
        }
    return 0;
}

void WTSFreeMemory(void *memory) { free(memory); }
