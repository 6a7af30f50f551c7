/* Stand-in for the Restart Manager API (rstrtmgr.dll) that ResourceManager calls: a session holds
   the registered files; the processes that hold one of them open are read from /proc; shutting
   them down ends them. Strings arrive as UTF-16, as on Windows. */
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_OUTOFMEMORY 14
#define ERROR_MORE_DATA 234
#define ERROR_MAX_SESSIONS_REACHED 353
#define MAX_SESSIONS 64
#define MAX_PROCESSES 1024

typedef uint16_t WCHAR;

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct { uint32_t dwProcessId; FILETIME ProcessStartTime; } RM_UNIQUE_PROCESS;
typedef struct {
    RM_UNIQUE_PROCESS Process;
    WCHAR strAppName[256];
    WCHAR strServiceShortName[64];
    int32_t ApplicationType;
    uint32_t AppStatus;
    uint32_t TSSessionId;
    int32_t bRestartable;
} RM_PROCESS_INFO;

typedef struct {
    int used;
    unsigned count;
    char **files;
} session_t;

static session_t sessions[MAX_SESSIONS];

static session_t *get_session(uint32_t handle)
{
    if (handle == 0 || handle > MAX_SESSIONS || !sessions[handle - 1].used)
        return NULL;
    return &sessions[handle - 1];
}

/* UTF-16 to UTF-8; characters outside the BMP are not expected in paths here. */
static char *to_utf8(const WCHAR *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++) {
        WCHAR c = text[i];
        if (c < 0x80) {
            *out++ = (char)c;
        } else if (c < 0x800) {
            *out++ = (char)(0xC0 | (c >> 6));
            *out++ = (char)(0x80 | (c & 0x3F));
        } else {
            *out++ = (char)(0xE0 | (c >> 12));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;
    return result;
}

static void to_utf16(const char *text, WCHAR *out, size_t size)
{
    size_t i = 0;
    for (; text[i] && i + 1 < size; i++)
        out[i] = (unsigned char)text[i];
    out[i] = 0;
}

static int holds_registered_file(session_t *session, const char *pid)
{
    char fd_dir[64], link[PATH_MAX + 64], target[PATH_MAX];
    snprintf(fd_dir, sizeof fd_dir, "/proc/%s/fd", pid);
    DIR *fds = opendir(fd_dir);
    if (!fds)
        return 0;
    int found = 0;
    struct dirent *fd;
    while (!found && (fd = readdir(fds))) {
        snprintf(link, sizeof link, "%s/%s", fd_dir, fd->d_name);
        ssize_t length = readlink(link, target, sizeof target - 1);
        if (length <= 0)
            continue;
        target[length] = 0;
        for (unsigned i = 0; i < session->count && !found; i++)
            found = strcmp(target, session->files[i]) == 0;
    }
    closedir(fds);
    return found;
}

/* The ids of the other processes that hold a registered file open. */
static unsigned locking_processes(session_t *session, pid_t *pids)
{
    unsigned count = 0;
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    while (proc && count < MAX_PROCESSES && (entry = readdir(proc))) {
        if (!isdigit((unsigned char)entry->d_name[0]) || atoi(entry->d_name) == getpid())
            continue;
        if (holds_registered_file(session, entry->d_name))
            pids[count++] = atoi(entry->d_name);
    }
    if (proc)
        closedir(proc);
    return count;
}

int RmStartSession(uint32_t *session_handle, int flags, WCHAR *session_key)
{
    for (uint32_t i = 0; i < MAX_SESSIONS; i++) {
        if (!sessions[i].used) {
            sessions[i] = (session_t){ .used = 1 };
            *session_handle = i + 1;
            return ERROR_SUCCESS;
        }
    }
    return ERROR_MAX_SESSIONS_REACHED;
}

int RmEndSession(uint32_t session_handle)
{
    session_t *session = get_session(session_handle);
    if (!session)
        return ERROR_INVALID_HANDLE;
    for (unsigned i = 0; i < session->count; i++)
        free(session->files[i]);
    free(session->files);
    session->used = 0;
    return ERROR_SUCCESS;
}

int RmRegisterResources(uint32_t session_handle, uint32_t file_count, const WCHAR **files,
                        uint32_t application_count, const RM_UNIQUE_PROCESS *applications,
                        uint32_t service_count, const WCHAR **services)
{
    session_t *session = get_session(session_handle);
    if (!session)
        return ERROR_INVALID_HANDLE;
    char **grown = realloc(session->files, (session->count + file_count) * sizeof(char *));
    if (file_count && !grown)
        return ERROR_OUTOFMEMORY;
    session->files = grown;
    for (uint32_t i = 0; i < file_count; i++) {
        char *path = to_utf8(files[i]), resolved[PATH_MAX];
        if (realpath(path, resolved)) {
            free(path);
            path = strdup(resolved);
        }
        session->files[session->count++] = path;
    }
    return ERROR_SUCCESS;
}

int RmGetList(uint32_t session_handle, uint32_t *needed, uint32_t *count, RM_PROCESS_INFO *infos,
              uint32_t *reboot_reasons)
{
    session_t *session = get_session(session_handle);
    if (!session)
        return ERROR_INVALID_HANDLE;
    pid_t pids[MAX_PROCESSES];
    unsigned found = locking_processes(session, pids);
    *needed = found;
    *reboot_reasons = 0;
    if (*count < found)
        return ERROR_MORE_DATA;
    for (unsigned i = 0; i < found; i++) {
        char path[64], name[256] = "";
        snprintf(path, sizeof path, "/proc/%d/comm", pids[i]);
        FILE *comm = fopen(path, "r");
        if (comm) {
            if (fgets(name, sizeof name, comm))
                name[strcspn(name, "\n")] = 0;
            fclose(comm);
        }
        memset(&infos[i], 0, sizeof infos[i]);
        infos[i].Process.dwProcessId = pids[i];
        to_utf16(name, infos[i].strAppName, 256);
        infos[i].ApplicationType = 1000; /* RmUnknownApp */
    }
    *count = found;
    return ERROR_SUCCESS;
}

/* Asks each locking process to end, and kills the ones that still hold a file after 5 seconds. */
int RmShutdown(uint32_t session_handle, int action_flags, void *status_callback)
{
    session_t *session = get_session(session_handle);
    if (!session)
        return ERROR_INVALID_HANDLE;
    pid_t pids[MAX_PROCESSES];
    unsigned found = locking_processes(session, pids);
    for (unsigned i = 0; i < found; i++)
        kill(pids[i], SIGTERM);
    for (int wait = 0; wait < 50 && locking_processes(session, pids) > 0; wait++)
        usleep(100 * 1000);
    found = locking_processes(session, pids);
    for (unsigned i = 0; i < found; i++)
        kill(pids[i], SIGKILL);
    return ERROR_SUCCESS;
}
