/* Stand-in for what the code imports from Windows' kernel32.dll and Mono lacks: named events
 * shared between processes, and LoadLibrary, FreeLibrary, SetProcessShutdownParameters.
 * An event is a file in $VV_EVENT_DIR (else /tmp/vvagent/events), named after the event without
 * its Global\ or Local\ prefix (this machine has one namespace) and with '\' and '/' turned into
 * '_', holding "<state> <pulse count>"; writers and readers lock it with flock, as stubs/agent
 * does. A waiter wakes when the state is set or the count moves. */
#include <dlfcn.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 258
#define WAIT_FAILED (-1)

typedef struct { char path[4096]; int manual; } Event;

#define MAXEVENTS 256

static Event events[MAXEVENTS];
static int nevents;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static Event *get(int h)
{
    pthread_mutex_lock(&lock);
    Event *e = h > 0 && h <= nevents ? &events[h - 1] : NULL;
    pthread_mutex_unlock(&lock);
    return e;
}

/* Reads the state and count; with change set, writes them back changed: set is -1 to keep the
 * state, else the new state; pulse adds to the count. */
static int access_event(Event *e, int *state, long *count, int set, int pulse)
{
    int fd = open(e->path, O_RDWR | O_CREAT, 0666);
    char buf[64] = "";
    if (fd < 0)
        return 0;
    flock(fd, set >= 0 || pulse ? LOCK_EX : LOCK_SH);
    ssize_t n = read(fd, buf, sizeof buf - 1);
    *state = 0;
    *count = 0;
    if (n > 0)
        sscanf(buf, "%d %ld", state, count);
    if (set >= 0 || pulse) {
        if (set >= 0)
            *state = set;
        *count += pulse;
        n = snprintf(buf, sizeof buf, "%d %ld\n", *state, *count);
        if (ftruncate(fd, 0) != 0 || pwrite(fd, buf, n, 0) != n)
            n = -1;
    }
    close(fd);
    return n >= 0;
}

int CreateEvent(int attributes, int manualReset, int initialState, const char *name)
{
    static int unnamed;
    const char *dir = getenv("VV_EVENT_DIR");
    char file[512];
    struct stat st;
    if (!dir || !*dir)
        dir = "/tmp/vvagent/events";
    mkdir(dir, 0777);
    if (name && (strncmp(name, "Global\\", 7) == 0 || strncmp(name, "Local\\", 6) == 0))
        name = strchr(name, '\\') + 1;
    if (name)
        snprintf(file, sizeof file, "%s", name);
    else
        snprintf(file, sizeof file, "unnamed-%d-%d", (int)getpid(), ++unnamed);
    for (char *c = file; *c; c++)
        if (*c == '\\' || *c == '/')
            *c = '_';
    pthread_mutex_lock(&lock);
    if (nevents == MAXEVENTS) {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    Event *e = &events[nevents++];
    snprintf(e->path, sizeof e->path, "%s/%s", dir, file);
    e->manual = manualReset;
    int h = nevents;
    pthread_mutex_unlock(&lock);
    int state;
    long count;
    if (stat(e->path, &st) != 0 && !access_event(e, &state, &count, initialState ? 1 : 0, 0))
        return 0;
    return h;
}

int WaitForSingleObject(int h, int milliseconds)
{
    Event *e = get(h);
    int state;
    long first, count;
    struct timespec pause = { 0, 20 * 1000 * 1000 };
    if (!e || !access_event(e, &state, &first, -1, 0))
        return WAIT_FAILED;
    count = first;
    for (long waited = 0;; waited += 20) {
        if (state) {
            if (!e->manual)
                access_event(e, &state, &count, 0, 0);
            return WAIT_OBJECT_0;
        }
        if (count != first)
            return WAIT_OBJECT_0;
        if (milliseconds >= 0 && waited >= milliseconds)
            return WAIT_TIMEOUT;
        nanosleep(&pause, NULL);
        access_event(e, &state, &count, -1, 0);
    }
}

int ResetEvent(int h)
{
    Event *e = get(h);
    int state;
    long count;
    return e && access_event(e, &state, &count, 0, 0);
}

/* Wakes the waiters and leaves the event reset. */
int PulseEvent(int h)
{
    Event *e = get(h);
    int state;
    long count;
    return e && access_event(e, &state, &count, 0, 1);
}

intptr_t LoadLibrary(const char *name) { return (intptr_t)dlopen(name, RTLD_NOW); }

int FreeLibrary(intptr_t module) { return module == 0 || dlclose((void *)module) == 0; }

/* This machine has no shutdown order to set: the call succeeds. */
int SetProcessShutdownParameters(unsigned level, unsigned flags) { return 1; }
