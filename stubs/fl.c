/* Stand-in for the agent's task-data library fl.dll (VTaskDataProxy in TORTEVIO's Common.cs), which
 * these machines lack. Task data is a set of tokens (number to string, number, password or bool)
 * with a build version and a file version, kept in a .vvc text file:
 *     VVC <build version> <file version>
 *     <token> <s|n|p|b> <value, with \\ and \n escaped>
 * Relative file names resolve in the agent's directory ($VV_AGENT_DIR), without regard to case.
 * Strings go back to the caller as VARIANT BSTRs. A file is read under a shared lock (flock) and
 * saved under an exclusive one, as stubs/agent writes it, so that a reader sees all of the old
 * content or all of the new. */
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>
#include "stub.h"

typedef struct { int token; char type; char *value; } Token;
typedef struct { int used; char build[100]; int fileVersion; Token *tokens; int count; } Proxy;

static Proxy *proxies;
static int nproxies;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static Proxy *get(int h)
{
    return h > 0 && h <= nproxies && proxies[h - 1].used ? &proxies[h - 1] : NULL;
}

static void clear(Proxy *p)
{
    for (int i = 0; i < p->count; i++)
        free(p->tokens[i].value);
    free(p->tokens);
    p->tokens = NULL;
    p->count = 0;
}

static Token *find(Proxy *p, int token)
{
    for (int i = 0; i < p->count; i++)
        if (p->tokens[i].token == token)
            return &p->tokens[i];
    return NULL;
}

static void set(Proxy *p, int token, char type, const char *value)
{
    Token *t = find(p, token);
    if (!t) {
        p->tokens = realloc(p->tokens, (p->count + 1) * sizeof(Token));
        t = &p->tokens[p->count++];
        t->token = token;
        t->value = NULL;
    }
    free(t->value);
    t->type = type;
    t->value = strdup(value ? value : "");
}

static int parse(Proxy *p, FILE *f)
{
    char line[65536];
    clear(p);
    p->build[0] = 0;
    p->fileVersion = 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        int token, n = 0;
        char type;
        if (strncmp(line, "VVC ", 4) == 0) {
            sscanf(line + 4, "%99s %d", p->build, &p->fileVersion);
            if (strcmp(p->build, "-") == 0)
                p->build[0] = 0;
        } else if (sscanf(line, "%d %c %n", &token, &type, &n) == 2 && n > 0) {
            char *v = line + n, *o = v;
            for (; *v; v++, o++)
                *o = *v == '\\' && v[1] ? (*++v == 'n' ? '\n' : *v) : *v;
            *o = 0;
            set(p, token, type, line + n);
        }
    }
    return VVERR_OK;
}

/* Reads a whole file through mmap, which, unlike read(2), raises no inotify access event. */
static char *read_file(const char *name, size_t *size)
{
    char path[4096];
    struct stat st;
    resolve(agent_dir(), name, path, sizeof path);
    int fd = open(path, O_RDONLY);
    if (fd < 0)
        return NULL;
    char *text = NULL;
    if (flock(fd, LOCK_SH) == 0 && fstat(fd, &st) == 0 && (text = calloc(st.st_size + 1, 1)) != NULL && st.st_size > 0) {
        void *m = mmap(NULL, st.st_size, PROT_READ, MAP_PRIVATE, fd, 0);
        if (m != MAP_FAILED) {
            memcpy(text, m, st.st_size);
            munmap(m, st.st_size);
        }
    }
    close(fd);
    *size = text ? st.st_size : 0;
    return text;
}

/* Opens a file to be written whole: the exclusive lock comes before the old content goes. */
static FILE *write_file(const char *name)
{
    char path[4096];
    resolve(agent_dir(), name, path, sizeof path);
    int fd = open(path, O_WRONLY | O_CREAT, 0666);
    if (fd < 0)
        return NULL;
    if (flock(fd, LOCK_EX) != 0 || ftruncate(fd, 0) != 0) {
        close(fd);
        return NULL;
    }
    return fdopen(fd, "w");
}

static int load(int h, const char *name)
{
    size_t size;
    Proxy *p = get(h);
    if (!p)
        return VVERR_NULL_HANDLE;
    char *text = read_file(name, &size);
    if (!text)
        return VVERR_FILE_NOT_EXISTS;
    FILE *f = fmemopen(text, size + 1, "r");
    int r = parse(p, f);
    fclose(f);
    free(text);
    return r;
}

static int save(int h, const char *name)
{
    Proxy *p = get(h);
    if (!p)
        return VVERR_NULL_HANDLE;
    FILE *f = write_file(name);
    if (!f)
        return VVERR_FAILED;
    fprintf(f, "VVC %s %d\n", p->build[0] ? p->build : "-", p->fileVersion);
    for (int i = 0; i < p->count; i++) {
        fprintf(f, "%d %c ", p->tokens[i].token, p->tokens[i].type);
        for (const char *v = p->tokens[i].value; *v; v++)
            fputs(*v == '\n' ? "\\n" : *v == '\\' ? "\\\\" : (char[]){*v, 0}, f);
        fputc('\n', f);
    }
    return fclose(f) == 0 ? VVERR_OK : VVERR_FAILED;
}

/* Puts a UTF-8 text into a VARIANT as a malloc'd BSTR (vt 8 at offset 0, the pointer at 8). */
static void to_bstr(const char *s, void *variant)
{
    size_t n = strlen(s), k = 0;
    uint32_t *b = malloc(4 + 2 * (n + 1) + 2);
    uint16_t *w = (uint16_t *)(b + 1);
    for (const unsigned char *u = (const unsigned char *)s; *u;) {
        uint32_t c = *u++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*u & 0xC0) == 0x80)
            c = c << 6 | (*u++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            w[k++] = 0xD800 | c >> 10;
            c = 0xDC00 | (c & 0x3FF);
        }
        w[k++] = c;
    }
    w[k] = 0;
    *b = k * 2;
    memset(variant, 0, 16);
    *(uint16_t *)variant = 8;
    *(uint16_t **)((char *)variant + 8) = w;
}

#define LOCKED(expr) do { pthread_mutex_lock(&lock); int r_ = (expr); pthread_mutex_unlock(&lock); return r_; } while (0)

static int create(int *ph)
{
    int i = 0;
    while (i < nproxies && proxies[i].used)
        i++;
    if (i == nproxies)
        proxies = realloc(proxies, ++nproxies * sizeof(Proxy));
    memset(&proxies[i], 0, sizeof(Proxy));
    proxies[i].used = 1;
    *ph = i + 1;
    return VVERR_OK;
}

int vv_createTaskDataProxy(int *ph) { LOCKED(create(ph)); }

static int destroy(int h)
{
    Proxy *p = get(h);
    if (!p)
        return VVERR_NULL_HANDLE;
    clear(p);
    p->used = 0;
    return VVERR_OK;
}

int vv_deleteTaskDataProxy(int h) { LOCKED(destroy(h)); }

int vv_loadTaskData(int h, int hVSMP, const char *name)
{
    if (hVSMP == 0)
        return VVERR_CONNECT_FAILED;
    LOCKED(load(h, name));
}

int vv_loadTaskDataLocally(int h, const char *name) { LOCKED(load(h, name)); }

int vv_saveTaskData(int h, int hVSMP, const char *name)
{
    if (hVSMP == 0)
        return VVERR_CONNECT_FAILED;
    LOCKED(save(h, name));
}

int vv_saveTaskDataLocally(int h, const char *name) { LOCKED(save(h, name)); }

int vv_loadTaskDataContent(int h, int hVSMP, const char *name, void *content)
{
    size_t size;
    if (hVSMP == 0)
        return VVERR_CONNECT_FAILED;
    char *text = read_file(name, &size);
    if (!text)
        return VVERR_FILE_NOT_EXISTS;
    to_bstr(text, content);
    free(text);
    return VVERR_OK;
}

int vv_saveTaskDataFromContent(int h, int hVSMP, const char *name, const char *content)
{
    if (hVSMP == 0)
        return VVERR_CONNECT_FAILED;
    FILE *f = write_file(name);
    if (!f)
        return VVERR_FAILED;
    fputs(content, f);
    return fclose(f) == 0 ? VVERR_OK : VVERR_FAILED;
}

static int setter(int h, int token, char type, const char *value)
{
    Proxy *p = get(h);
    if (!p)
        return VVERR_NULL_HANDLE;
    set(p, token, type, value);
    return VVERR_OK;
}

int vv_setString(int h, int token, const char *s) { LOCKED(setter(h, token, 's', s)); }
int vv_setPassword(int h, int token, const char *s) { LOCKED(setter(h, token, 'p', s)); }

int vv_setNumeric(int h, int token, int n)
{
    char s[16];
    snprintf(s, sizeof s, "%d", n);
    LOCKED(setter(h, token, 'n', s));
}

int vv_setBool(int h, int token, int n) { LOCKED(setter(h, token, 'b', n ? "1" : "0")); }

/* A token of another type than those asked for counts as missing. */
static int getter(int h, int token, const char *types, void *variant, int *n)
{
    Proxy *p = get(h);
    if (!p)
        return VVERR_NULL_HANDLE;
    Token *t = find(p, token);
    if (!t || !strchr(types, t->type))
        return VVERR_FAILED;
    if (variant)
        to_bstr(t->value, variant);
    else
        *n = atoi(t->value);
    return VVERR_OK;
}

int vv_getString(int h, int token, void *v) { LOCKED(getter(h, token, "s", v, NULL)); }
int vv_getPassword(int h, int token, void *v) { LOCKED(getter(h, token, "p", v, NULL)); }
int vv_getNumeric(int h, int token, int *n) { LOCKED(getter(h, token, "nb", NULL, n)); }
int vv_getBool(int h, int token, int *n) { LOCKED(getter(h, token, "bn", NULL, n)); }

static int del(int h, int token)
{
    Proxy *p = get(h);
    if (!p)
        return VVERR_NULL_HANDLE;
    Token *t = find(p, token);
    if (!t)
        return VVERR_FAILED;
    free(t->value);
    *t = p->tokens[--p->count];
    return VVERR_OK;
}

int vv_deleteToken(int h, int token) { LOCKED(del(h, token)); }

static int version(int h, char *build, int *fileVersion)
{
    Proxy *p = get(h);
    if (!p)
        return VVERR_NULL_HANDLE;
    if (build)
        snprintf(build, 100, "%s", p->build);
    else
        *fileVersion = p->fileVersion;
    return VVERR_OK;
}

int vv_getBuildVersion(int h, char *build) { LOCKED(version(h, build, NULL)); }
int vv_getFileVersion(int h, int *v) { LOCKED(version(h, NULL, v)); }

static int create_data(int h, const char *build, int fileVersion)
{
    Proxy *p = get(h);
    if (!p)
        return VVERR_NULL_HANDLE;
    clear(p);
    snprintf(p->build, sizeof p->build, "%s", build ? build : "");
    p->fileVersion = fileVersion;
    return VVERR_OK;
}

int vv_createRawTaskData(int h, const char *build, int vvcVersion) { LOCKED(create_data(h, build, vvcVersion)); }

/* New task data carries the agent's version, read from the stand-in agent's state. */
int vv_createTaskData(int h, int hVSMP)
{
    char path[4096], build[100] = "";
    if (hVSMP == 0)
        return VVERR_CONNECT_FAILED;
    snprintf(path, sizeof path, "%s/.vsmp/version", agent_dir());
    FILE *f = fopen(path, "r");
    if (f) {
        if (fscanf(f, "%99s", build) != 1)
            build[0] = 0;
        fclose(f);
    }
    LOCKED(create_data(h, build, 1));
}

/* A task name must do as a file name and must not be the global file's. */
int vv_isValidTaskName(const char *name, int *valid)
{
    *valid = name && *name && !strpbrk(name, "\\/:*?\"<>|") && strcmp(name, ".") && strcmp(name, "..")
        && strcasecmp(name, "Global") && strcasecmp(name, "Global.vvc");
    return VVERR_OK;
}
