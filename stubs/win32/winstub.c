/* Stand-in for Windows (not part of the program): helpers shared by the C stand-ins. The state of
 * the stand-in Windows is changed through stubs/windows/winstate.py, whose path is built in. */
#include "winstub.h"
#include <fcntl.h>
#include <spawn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>

extern char **environ;

#ifndef WINSTATE_PY
#error WINSTATE_PY must name stubs/windows/winstate.py
#endif

char *winstub_utf8(const WCHAR *s, size_t count)
{
    if (s == NULL)
        return NULL;
    if (count == 0)
        while (s[count] != 0)
            count++;
    char *out = malloc(count * 3 + 1), *p = out;
    for (size_t i = 0; i < count; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = (char)c;
        else if (c < 0x800)
        {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

int winstub_state(const char *const *args)
{
    const char *argv[16] = {"python3", WINSTATE_PY};
    int n = 2;
    for (; args[n - 2] != NULL && n < 15; n++)
        argv[n] = args[n - 2];
    argv[n] = NULL;
    /* The Windows functions print nothing: the helper's output is dropped. */
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&actions, 2, "/dev/null", O_WRONLY, 0);
    pid_t pid;
    int spawned = posix_spawnp(&pid, "python3", &actions, NULL, (char *const *)argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    if (spawned != 0)
        return 1;
    int status = 0;
    if (waitpid(pid, &status, 0) < 0 || !WIFEXITED(status))
        return 1;
    return WEXITSTATUS(status);
}
