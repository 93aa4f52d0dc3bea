/* Stand-in for the Windows Restart Manager (rstrtmgr.dll) on Linux, serving the four calls LockingProcessService
   P/Invokes. A process holds a registered path when one of its open files (/proc/PID/fd) or mapped files
   (/proc/PID/maps, e.g. a running program's image) is that path or lies under it (a registered directory).
   Strings arrive as UTF-16, as Mono marshals CharSet.Unicode. Built by the 003 project as librstrtmgr.so. */
#include <dirent.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_OUTOFMEMORY 14
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_MAX_SESSIONS_REACHED 353
#define MAX_SESSIONS 64

typedef uint16_t WCHAR;
typedef struct { uint32_t dwProcessId, dwLowDateTime, dwHighDateTime; } RM_UNIQUE_PROCESS;
typedef struct {
    RM_UNIQUE_PROCESS Process;
    WCHAR strAppName[256];
    WCHAR strServiceShortName[64];
    int32_t ApplicationType;
    uint32_t AppStatus, TSSessionId;
    int32_t bRestartable;
} RM_PROCESS_INFO;

static struct { int used, count; char **paths; } sessions[MAX_SESSIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static char *to_utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

static int matches(const char *target, int session)
{
    for (int i = 0; i < sessions[session].count; i++) {
        const char *p = sessions[session].paths[i];
        size_t n = strlen(p);
        if (strncmp(target, p, n) == 0 && (target[n] == 0 || target[n] == '/')) return 1;
    }
    return 0;
}

static int holds(const char *pid, int session)
{
    char path[PATH_MAX], target[PATH_MAX];
    snprintf(path, sizeof path, "/proc/%s/fd", pid);
    DIR *fds = opendir(path);
    if (fds) {
        struct dirent *fd;
        int found = 0;
        while (!found && (fd = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", pid, fd->d_name);
            ssize_t len = readlink(path, target, sizeof target - 1);
            if (len > 0) { target[len] = 0; found = matches(target, session); }
        }
        closedir(fds);
        if (found) return 1;
    }
    snprintf(path, sizeof path, "/proc/%s/maps", pid);
    FILE *maps = fopen(path, "r");
    if (!maps) return 0;
    char line[PATH_MAX + 128];
    int found = 0;
    while (!found && fgets(line, sizeof line, maps)) {
        char *file = strchr(line, '/');
        if (!file) continue;
        file[strcspn(file, "\n")] = 0;
        found = matches(file, session);
    }
    fclose(maps);
    return found;
}

static void describe(const char *pid, RM_PROCESS_INFO *info)
{
    char path[64], text[1024] = "";
    memset(info, 0, sizeof *info);
    info->Process.dwProcessId = (uint32_t)atoi(pid);
    info->AppStatus = 1; /* RmStatusRunning */
    snprintf(path, sizeof path, "/proc/%s/comm", pid);
    FILE *f = fopen(path, "r");
    if (f) {
        if (fgets(text, sizeof text, f)) text[strcspn(text, "\n")] = 0;
        fclose(f);
    }
    for (int i = 0; text[i] && i < 255; i++) info->strAppName[i] = (unsigned char)text[i];
    /* start time: field 22 of /proc/PID/stat (ticks after boot) plus btime, as a FILETIME */
    unsigned long long start = 0, boot = 0;
    snprintf(path, sizeof path, "/proc/%s/stat", pid);
    if ((f = fopen(path, "r"))) {
        if (fgets(text, sizeof text, f)) {
            char *p = strrchr(text, ')');
            for (int field = 2; p && field < 22; field++) p = strchr(p + 1, ' ');
            if (p) start = strtoull(p + 1, NULL, 10);
        }
        fclose(f);
    }
    if ((f = fopen("/proc/stat", "r"))) {
        while (fgets(text, sizeof text, f)) if (sscanf(text, "btime %llu", &boot) == 1) break;
        fclose(f);
    }
    unsigned long long ft = (boot * 10000000ULL) + start * (10000000ULL / sysconf(_SC_CLK_TCK)) + 116444736000000000ULL;
    info->Process.dwLowDateTime = (uint32_t)ft;
    info->Process.dwHighDateTime = (uint32_t)(ft >> 32);
}

int RmStartSession(uint32_t *pSessionHandle, uint32_t dwSessionFlags, WCHAR *strSessionKey)
{
    if (!pSessionHandle || dwSessionFlags || !strSessionKey) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < MAX_SESSIONS && sessions[i].used) i++;
    if (i < MAX_SESSIONS) sessions[i].used = 1;
    pthread_mutex_unlock(&lock);
    if (i == MAX_SESSIONS) return ERROR_MAX_SESSIONS_REACHED;
    char key[33];
    snprintf(key, sizeof key, "%08x%08x%08x%08x", i, (unsigned)getpid(), (unsigned)rand(), (unsigned)rand());
    for (int c = 0; c < 33; c++) strSessionKey[c] = (unsigned char)key[c];
    *pSessionHandle = (uint32_t)i;
    return 0;
}

int RmEndSession(uint32_t dwSessionHandle)
{
    pthread_mutex_lock(&lock);
    int ok = dwSessionHandle < MAX_SESSIONS && sessions[dwSessionHandle].used;
    if (ok) {
        for (int i = 0; i < sessions[dwSessionHandle].count; i++) free(sessions[dwSessionHandle].paths[i]);
        free(sessions[dwSessionHandle].paths);
        sessions[dwSessionHandle].paths = NULL;
        sessions[dwSessionHandle].count = sessions[dwSessionHandle].used = 0;
    }
    pthread_mutex_unlock(&lock);
    return ok ? 0 : ERROR_INVALID_HANDLE;
}

int RmRegisterResources(uint32_t dwSessionHandle, uint32_t nFiles, WCHAR **rgsFilenames, uint32_t nApplications,
                        void *rgApplications, uint32_t nServices, WCHAR **rgsServiceNames)
{
    (void)rgApplications; (void)rgsServiceNames;
    if (dwSessionHandle >= MAX_SESSIONS || !sessions[dwSessionHandle].used) return ERROR_INVALID_HANDLE;
    if (nApplications || nServices || (nFiles && !rgsFilenames)) return ERROR_INVALID_PARAMETER; /* files only */
    int s = dwSessionHandle, count = sessions[s].count;
    char **paths = realloc(sessions[s].paths, (count + nFiles) * sizeof *paths);
    if (!paths && count + nFiles) return ERROR_OUTOFMEMORY;
    sessions[s].paths = paths;
    for (uint32_t i = 0; i < nFiles; i++) {
        char *given = to_utf8(rgsFilenames[i]), *real = given ? realpath(given, NULL) : NULL;
        if (real) { free(given); given = real; }
        if (!given) return ERROR_OUTOFMEMORY;
        paths[sessions[s].count++] = given;
    }
    return 0;
}

int RmGetList(uint32_t dwSessionHandle, uint32_t *pnProcInfoNeeded, uint32_t *pnProcInfo,
              RM_PROCESS_INFO *rgAffectedApps, uint32_t *lpdwRebootReasons)
{
    if (dwSessionHandle >= MAX_SESSIONS || !sessions[dwSessionHandle].used) return ERROR_INVALID_HANDLE;
    if (!pnProcInfoNeeded || !pnProcInfo || !lpdwRebootReasons || (*pnProcInfo && !rgAffectedApps))
        return ERROR_INVALID_PARAMETER;
    DIR *proc = opendir("/proc");
    if (!proc) return ERROR_OUTOFMEMORY;
    uint32_t needed = 0, room = *pnProcInfo;
    struct dirent *entry;
    while ((entry = readdir(proc))) {
        if (entry->d_name[0] < '1' || entry->d_name[0] > '9' || !holds(entry->d_name, dwSessionHandle)) continue;
        if (needed < room) describe(entry->d_name, &rgAffectedApps[needed]);
        needed++;
    }
    closedir(proc);
    *pnProcInfoNeeded = needed;
    *lpdwRebootReasons = 0;
    if (needed > room) { *pnProcInfo = 0; return ERROR_MORE_DATA; }
    *pnProcInfo = needed;
    return 0;
}
