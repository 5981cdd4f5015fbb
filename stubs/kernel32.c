/* Stand-in for kernel32's CreateProcessW and CloseHandle, which Program.cs imports from
   "kernel32.dll"; built into the program's folder as kernel32.dll.so, the first name that the
   runtime's probing tries here. Strings are UTF-16, as CharSet.Unicode marshals them. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef struct { intptr_t hProcess, hThread; int32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;

/* UTF-16 to a new UTF-8 string; NULL stays NULL. */
static char *utf8(const uint16_t *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* Splits a command line in place as Windows programs do: double quotes group and are dropped,
   blanks outside them separate, and backslashes before a quote are halved, an odd one making the
   quote literal. The first argument, the quoted exe, is replaced by app. */
static char **split(char *line, char *app)
{
    char **argv = calloc(strlen(line) / 2 + 2, sizeof *argv), *o = line, *p = line;
    int argc = 0;
    for (;;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        argv[argc++] = o;
        for (int quoted = 0; *p && (quoted || (*p != ' ' && *p != '\t')); p++) {
            size_t n = strspn(p, "\\");
            if (p[n] != '"') { *o++ = *p; continue; }
            memset(o, '\\', n / 2); o += n / 2; p += n;
            if (n % 2) *o++ = '"'; else quoted = !quoted;
        }
        int more = *p != 0;
        *o++ = 0;
        p += more;
    }
    argv[0] = app;
    return argv;
}

/* Starts app detached: the child forks the program and exits at once, so the program is not the
   caller's child, outlives it and is reaped by the system. It gets a process group of its own
   but stays in the caller's session, inherits the caller's environment and has /dev/null as its
   standard streams. */
int CreateProcessW(const uint16_t *app16, uint16_t *cmd16, void *pa, void *ta, int inherit, uint32_t flags,
                   void *env, const uint16_t *cwd16, void *si, PROCESS_INFORMATION *pi)
{
    char *app = utf8(app16), *cmd = utf8(cmd16), *cwd = utf8(cwd16), **argv = split(cmd, app);
    int fds[2], err = 0, status;
    pid_t pid = -1;
    if (pipe2(fds, O_CLOEXEC) != 0) { err = errno; goto done; }
    pid_t child = fork();
    if (child == 0) {
        /* The program alone writes to the pipe: its pid, then errno only if it can't start. */
        if (fork() == 0) {
            pid_t self = getpid();
            int null = open("/dev/null", O_RDWR);
            write(fds[1], &self, sizeof self);
            setpgid(0, 0);
            if (null < 0 || (cwd && chdir(cwd) != 0) || dup2(null, 0) < 0 || dup2(null, 1) < 0 || dup2(null, 2) < 0) err = errno;
            else { execv(app, argv); err = errno; }
            write(fds[1], &err, sizeof err);
            _exit(127);
        }
        _exit(0);
    }
    close(fds[1]);
    if (child < 0) err = errno;
    else {
        waitpid(child, &status, 0);
        if (read(fds[0], &pid, sizeof pid) != sizeof pid) err = ECHILD;
        else if (read(fds[0], &err, sizeof err) != sizeof err) err = 0;
    }
    close(fds[0]);
done:
    free(argv); free(app); free(cmd); free(cwd);
    if (err) { errno = err; return 0; }
    memset(pi, 0, sizeof *pi);
    pi->dwProcessId = pid;
    return 1;
}

int CloseHandle(intptr_t h) { return 1; }
