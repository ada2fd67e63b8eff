/* Stand-in for the agent connector library LibVsmp.dll (VSMPConnector in TORTEVIO), which talks to
 * the agent service that these machines lack. The stand-in agent's state is plain files in
 * $VV_AGENT_DIR/.vsmp, which stubs/agent writes and reads too:
 *     version     the agent's version, e.g. 6.40.2595
 *     processes   one running process a line: id, command, status bits, task name, progress
 *                 message, separated by tabs
 *     network     the network state vv_setNetworkState last received (1 up, 0 down)
 *     missfail    the counts of missed and failed jobs
 *     actions     the missed and failed job actions vv_doMissFailJobs last received
 * Connecting reaches this machine only and accepts any credentials; sign-in is not rebuilt. */
#include <pthread.h>
#include <sys/stat.h>
#include <unistd.h>
#include "stub.h"

typedef struct { char strHostName[100], strDomainName[100], strUserName[100], strPassword[100]; int nPort, bUseWindowsAuth; } VV_AGENT_CONNECTION_INFO;
typedef struct { int command, processId, status; char taskName[260]; } VV_PROCESS_INFO;
typedef struct { char strAgentVersion[100]; } VV_SYSTEM_INFO;
typedef struct { int id, command, status; char task[260], message[1024]; } Proc;

#define MAXPROCS 64
#define ALIVE 1
#define LAUNCH 16

static int *handles;
static int nhandles;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void state_path(const char *name, char *out, size_t size)
{
    snprintf(out, size, "%s/.vsmp/%s", agent_dir(), name);
}

static int valid(int h)
{
    pthread_mutex_lock(&lock);
    int ok = h > 0 && h <= nhandles && handles[h - 1];
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The agent answers a valid handle while its directory exists. */
static int reachable(int h)
{
    struct stat st;
    return valid(h) && stat(agent_dir(), &st) == 0 && S_ISDIR(st.st_mode);
}

static int new_handle(int *ph)
{
    pthread_mutex_lock(&lock);
    handles = realloc(handles, ++nhandles * sizeof(int));
    handles[nhandles - 1] = 1;
    *ph = nhandles;
    pthread_mutex_unlock(&lock);
    return VVERR_OK;
}

static int read_procs(Proc *p)
{
    char path[4096], line[2048];
    int n = 0;
    state_path("processes", path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    while (n < MAXPROCS && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *task = NULL, *message = NULL;
        p[n].id = strtol(line, &task, 10);
        p[n].command = strtol(task, &task, 10);
        p[n].status = strtol(task, &task, 10);
        if (*task++ != '\t')
            continue;
        message = strchr(task, '\t');
        if (message)
            *message++ = 0;
        snprintf(p[n].task, sizeof p[n].task, "%s", task);
        snprintf(p[n].message, sizeof p[n].message, "%s", message ? message : "");
        n++;
    }
    fclose(f);
    return n;
}

static int write_procs(Proc *p, int n)
{
    char path[4096], tmp[4200];
    state_path("processes", path, sizeof path);
    snprintf(tmp, sizeof tmp, "%s.%d", path, (int)getpid());
    FILE *f = fopen(tmp, "w");
    if (!f)
        return VVERR_FAILED;
    for (int i = 0; i < n; i++)
        fprintf(f, "%d\t%d\t%d\t%s\t%s\n", p[i].id, p[i].command, p[i].status, p[i].task, p[i].message);
    fclose(f);
    return rename(tmp, path) == 0 ? VVERR_OK : VVERR_FAILED;
}

static int write_state(const char *name, unsigned a, unsigned b, int two)
{
    char path[4096], tmp[4200];
    snprintf(path, sizeof path, "%s/.vsmp", agent_dir());
    mkdir(path, 0755);
    state_path(name, path, sizeof path);
    snprintf(tmp, sizeof tmp, "%s.%d", path, (int)getpid());
    FILE *f = fopen(tmp, "w");
    if (!f)
        return VVERR_FAILED;
    if (two)
        fprintf(f, "%u %u\n", a, b);
    else
        fprintf(f, "%u\n", a);
    fclose(f);
    return rename(tmp, path) == 0 ? VVERR_OK : VVERR_FAILED;
}

/* Only this machine is reached: localhost, 127.0.0.1 or its own name; no traffic goes out. */
int vv_createVSMPConnector(int *ph, VV_AGENT_CONNECTION_INFO *info)
{
    char self[256] = "";
    gethostname(self, sizeof self - 1);
    *ph = 0;
    if (strcasecmp(info->strHostName, "localhost") && strcmp(info->strHostName, "127.0.0.1")
        && strcasecmp(info->strHostName, self))
        return VVERR_CONNECT_FAILED;
    return new_handle(ph);
}

int vv_createLocalVSMPConnector(int *ph) { return new_handle(ph); }

int vv_deleteVSMPConnector(int h)
{
    if (!valid(h))
        return VVERR_NULL_HANDLE;
    pthread_mutex_lock(&lock);
    handles[h - 1] = 0;
    pthread_mutex_unlock(&lock);
    return VVERR_OK;
}

int vv_testConnection(int h) { return reachable(h) ? VVERR_OK : VVERR_CONNECT_FAILED; }

char *vv__getAgentDirectory(void) { return strdup(agent_dir()); }

int vv_getSystemInfo(int h, VV_SYSTEM_INFO *info)
{
    char path[4096];
    if (!reachable(h))
        return VVERR_CONNECT_FAILED;
    state_path("version", path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f)
        return VVERR_FAILED;
    int n = fscanf(f, "%99s", info->strAgentVersion);
    fclose(f);
    return n == 1 ? VVERR_OK : VVERR_FAILED;
}

int vv_getProcessList(int h, void (*callBack)(VV_PROCESS_INFO, void *), void *lParam)
{
    Proc p[MAXPROCS];
    if (!reachable(h))
        return VVERR_CONNECT_FAILED;
    int n = read_procs(p);
    for (int i = 0; i < n; i++) {
        VV_PROCESS_INFO info = { p[i].command, p[i].id, p[i].status, "" };
        snprintf(info.taskName, sizeof info.taskName, "%s", p[i].task);
        callBack(info, lParam);
    }
    return VVERR_OK;
}

int vv_getProgress(int h, int processId, char *message, int size)
{
    Proc p[MAXPROCS];
    if (!reachable(h))
        return VVERR_CONNECT_FAILED;
    int n = read_procs(p);
    for (int i = 0; i < n; i++)
        if (p[i].id == processId) {
            snprintf(message, size, "%s", p[i].message);
            return VVERR_OK;
        }
    return VVERR_FAILED;
}

/* A graceful stop answers 1 and leaves the process cancelled; a forced one removes it. */
int vv_stopProcess(int h, int processId, int force)
{
    Proc p[MAXPROCS];
    if (!reachable(h))
        return VVERR_CONNECT_FAILED;
    int n = read_procs(p);
    for (int i = 0; i < n; i++)
        if (p[i].id == processId) {
            if (force) {
                p[i] = p[--n];
                return write_procs(p, n);
            }
            p[i].status &= ~(ALIVE | LAUNCH);
            snprintf(p[i].message, sizeof p[i].message, "Job of %s cancelled", p[i].task);
            return write_procs(p, n) == VVERR_OK ? 1 : VVERR_FAILED;
        }
    return VVERR_FAILED;
}

int vv_setNetworkState(int h, unsigned state)
{
    if (!reachable(h))
        return VVERR_CONNECT_FAILED;
    return write_state("network", state, 0, 0);
}

int vv_getMissFailJobs(int h, unsigned *missed, unsigned *failed)
{
    char path[4096];
    if (!reachable(h))
        return VVERR_CONNECT_FAILED;
    *missed = *failed = 0;
    state_path("missfail", path, sizeof path);
    FILE *f = fopen(path, "r");
    if (f) {
        if (fscanf(f, "%u %u", missed, failed) != 2)
            *missed = *failed = 0;
        fclose(f);
    }
    return VVERR_OK;
}

int vv_doMissFailJobs(int h, int missed, int failed)
{
    if (!reachable(h))
        return VVERR_CONNECT_FAILED;
    return write_state("actions", missed, failed, 1);
}
