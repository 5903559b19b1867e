/* Stand-in for Windows' process names. Mono names another managed process after its runtime, as
   /proc/PID/exe is mono, where Windows names it after its .exe. Preloaded (LD_PRELOAD), this
   answers a readlink of another process's /proc/PID/exe that points at mono with the .exe that
   the process runs, so that GetProcessesByName finds the launcher and MyHarmony by name. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

ssize_t readlink(const char *path, char *buf, size_t size)
{
    static ssize_t (*real_readlink)(const char *, char *, size_t);
    char cmdline[4096], *arg, *name;
    int pid;
    size_t length;
    ssize_t n;
    FILE *file;

    if (!real_readlink)
        real_readlink = (ssize_t (*)(const char *, char *, size_t))dlsym(RTLD_NEXT, "readlink");
    n = real_readlink(path, buf, size);
    if (n <= 0 || sscanf(path, "/proc/%d/exe", &pid) != 1 || pid == getpid()
            || !memmem(buf, n, "/mono", 5))
        return n;
    snprintf(cmdline, sizeof cmdline, "/proc/%d/cmdline", pid);
    if (!(file = fopen(cmdline, "r")))
        return n;
    length = fread(cmdline, 1, sizeof cmdline - 1, file);
    fclose(file);
    cmdline[length] = '\0';
    for (arg = cmdline; arg < cmdline + length; arg += strlen(arg) + 1) {
        name = strrchr(arg, '/') ? strrchr(arg, '/') + 1 : arg;
        name = strrchr(name, '\\') ? strrchr(name, '\\') + 1 : name;
        if (strlen(name) > 4 && !strcasecmp(name + strlen(name) - 4, ".exe")) {
            /* Mono reads the answer up to its end, so the end is marked. */
            if (strlen(name) >= size)
                return n;
            strcpy(buf, name);
            return strlen(name);
        }
    }
    return n;
}
