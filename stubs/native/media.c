/* Stand-in helpers shared by the native stand-ins in stubs/native; see media.h. */
#define _GNU_SOURCE
#include "media.h"
#include <fcntl.h>
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

int guid_equal(const GUID *a, const GUID *b)
{
    return memcmp(a, b, sizeof(GUID)) == 0;
}

char *utf8(const WCHAR *text, int path)
{
    size_t n = 0, o = 0;
    if (!text) return strdup("");
    while (text[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (path && c == '\\') c = '/';
        if (c < 0x80) s[o++] = c;
        else if (c < 0x800) { s[o++] = 0xC0 | c >> 6; s[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[o++] = 0xE0 | c >> 12; s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
        else { s[o++] = 0xF0 | c >> 18; s[o++] = 0x80 | (c >> 12 & 0x3F); s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
    }
    s[o] = 0;
    return s;
}

size_t utf16(const char *text, WCHAR *out, size_t size)
{
    const unsigned char *s = (const unsigned char *)text;
    size_t o = 0;
    while (*s && o + 2 < size) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (s[0] & 0x3F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F); s += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (s[0] & 0x3F); s += 1; }
        if (c >= 0x10000) { c -= 0x10000; out[o++] = 0xD800 + (c >> 10); out[o++] = 0xDC00 + (c & 0x3FF); }
        else out[o++] = c;
    }
    out[o] = 0;
    return o;
}

WCHAR *bstr(const char *text)
{
    size_t size = strlen(text) * 2 + 1;
    uint32_t *block = malloc(sizeof(uint32_t) + size * sizeof(WCHAR));
    WCHAR *s = (WCHAR *)(block + 1);
    block[0] = (uint32_t)(utf16(text, s, size) * sizeof(WCHAR));
    return s;
}

int spawn(char *const argv[], int *out)
{
    int fds[2];
    pid_t pid;
    posix_spawn_file_actions_t actions;
    if (pipe2(fds, O_CLOEXEC) != 0) return -1;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_addopen(&actions, 0, "/dev/null", O_RDONLY, 0);
    posix_spawn_file_actions_adddup2(&actions, fds[1], 1);
    int failed = posix_spawnp(&pid, argv[0], &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    close(fds[1]);
    if (failed) { close(fds[0]); return -1; }
    *out = fds[0];
    return pid;
}

int run(char *const argv[], char *out, size_t size)
{
    int fd, status;
    size_t used = 0;
    ssize_t n;
    char spill[4096];
    pid_t pid = spawn(argv, &fd);
    if (pid < 0) return -1;
    while ((n = used + 1 < size ? read(fd, out + used, size - used - 1) : read(fd, spill, sizeof spill)) > 0)
        if (used + 1 < size) used += n;
    close(fd);
    if (size) out[used] = 0;
    if (waitpid(pid, &status, 0) != pid) return -1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

int probe(const char *path, Probe *info)
{
    char output[1 << 16], *rest;
    char *argv[] = { "ffprobe", "-v", "quiet", "-show_entries", "format=duration:format_tags", "-of", "default=nw=1", (char *)path, NULL };
    memset(info, 0, sizeof *info);
    if (run(argv, output, sizeof output) != 0) return -1;
    for (char *line = strtok_r(output, "\n", &rest); line; line = strtok_r(NULL, "\n", &rest)) {
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        if (strcmp(line, "duration") == 0) info->duration = atof(eq + 1);
        else if (strncmp(line, "TAG:", 4) == 0 && info->count < MAX_TAGS) {
            Tag *t = &info->tags[info->count++];
            snprintf(t->name, sizeof t->name, "%s", line + 4);
            snprintf(t->value, sizeof t->value, "%s", eq + 1);
        }
    }
    return 0;
}

const char *tag(const Probe *info, const char *name)
{
    for (int i = 0; i < info->count; i++)
        if (strcasecmp(info->tags[i].name, name) == 0) return info->tags[i].value;
    return "";
}
