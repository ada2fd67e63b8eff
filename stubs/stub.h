/* Stand-in helpers shared by the native stand-ins (libfl, libLibVsmp): where the stand-in agent
 * keeps its directory, and file names that resolve without regard to case, as on Windows. */
#ifndef STUB_H
#define STUB_H
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define VVERR_OK 0
#define VVERR_FAILED (-2)
#define VVERR_CONNECT_FAILED ((int)0x80000001u)
#define VVERR_NULL_HANDLE ((int)0x80000019u)
#define VVERR_FILE_NOT_EXISTS ((int)0x80000022u)

/* The agent's directory: $VV_AGENT_DIR, else /tmp/vvagent/data. */
static inline const char *agent_dir(void)
{
    const char *d = getenv("VV_AGENT_DIR");
    return d && *d ? d : "/tmp/vvagent/data";
}

/* Joins dir and name into out; where dir holds an entry that matches name in another case, that
 * entry's spelling is used. A name that starts with '/' stands as it is. */
static inline void resolve(const char *dir, const char *name, char *out, size_t size)
{
    char d[4096];
    const char *slash = name[0] == '/' ? strrchr(name, '/') : NULL;
    if (slash) {
        snprintf(d, sizeof d, "%.*s", (int)(slash - name), name);
        name = slash + 1;
    } else
        snprintf(d, sizeof d, "%s", dir);
    snprintf(out, size, "%s/%s", d, name);
    DIR *dp = opendir(d[0] ? d : "/");
    if (!dp)
        return;
    struct dirent *e;
    while ((e = readdir(dp)) != NULL)
        if (strcasecmp(e->d_name, name) == 0) {
            snprintf(out, size, "%s/%s", d, e->d_name);
            break;
        }
    closedir(dp);
}
#endif
