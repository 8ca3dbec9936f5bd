/* Stand-in for the third-party dvr2wmv converter (CCDvr2WMVClass, answering ICDvr2WMV): reads a
   file's duration and tags with ffprobe and converts it to WMV (wmv2 and wmav2 in ASF) with
   ffmpeg in the background. Its vtable follows stubs/Dvr2Wmv.cs. */
#define _GNU_SOURCE
#include "media.h"
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

static const GUID IID_ICDvr2WMV = { 0x3B6D1C5E, 0x6A1F, 0x4C1B, { 0x9D, 0x7E, 0x2C, 0x4F, 0x8A, 0x0B, 0x9E, 0x11 } };

typedef struct Converter {
    const void *vtbl;
    int refs;
    char *source, *dest, *profile;
    int compatibility;
    uint32_t trace;
    Probe info;
    pid_t pid;
    int output, started;
    pthread_t reader;
    int64_t position;
    int finished;
} Converter;

/* Follows ffmpeg's progress lines to the end of the conversion. */
static void *read_progress(void *arg)
{
    Converter *c = arg;
    char buffer[4096], *line;
    size_t used = 0;
    ssize_t n;
    int status;
    while ((n = read(c->output, buffer + used, sizeof buffer - used - 1)) > 0) {
        used += n;
        buffer[used] = 0;
        char *end;
        while ((end = strchr(buffer, '\n'))) {
            *end = 0;
            line = buffer;
            if (strncmp(line, "out_time_us=", 12) == 0 && line[12] != 'N')
                __atomic_store_n(&c->position, atoll(line + 12) * 10, __ATOMIC_SEQ_CST);
            used -= end + 1 - buffer;
            memmove(buffer, end + 1, used + 1);
        }
        if (used == sizeof buffer - 1) used = 0;
    }
    close(c->output);
    waitpid(c->pid, &status, 0);
    __atomic_store_n(&c->finished, 1, __ATOMIC_SEQ_CST);
    return NULL;
}

/* The bitrate of the first stream of the profile whose major type holds the given tag. */
static char *profile_bitrate(const char *profile, const char *majortype, char *out)
{
    const char *stream = profile;
    out[0] = 0;
    while (profile && (stream = strstr(stream, "<streamconfig"))) {
        const char *end = strchr(stream, '>'), *type = strstr(stream, "majortype=\""), *rate = strstr(stream, "bitrate=\"");
        if (end && type && rate && type < end && rate < end && strncasecmp(type + 11 + 1, majortype, 8) == 0) {
            sscanf(rate + 9, "%31[0-9]", out);
            break;
        }
        stream++;
    }
    return out[0] ? out : NULL;
}

static HRESULT StopConversion(Converter *c)
{
    if (!c->started) return S_OK;
    if (!__atomic_load_n(&c->finished, __ATOMIC_SEQ_CST)) kill(c->pid, SIGTERM);
    pthread_join(c->reader, NULL);
    c->started = 0;
    return S_OK;
}

static HRESULT Dispose(Converter *c)
{
    StopConversion(c);
    free(c->source);
    free(c->dest);
    free(c->profile);
    int refs = c->refs;
    const void *vtbl = c->vtbl;
    memset(c, 0, sizeof *c);
    c->vtbl = vtbl;
    c->refs = refs;
    return S_OK;
}

static HRESULT Initialize(Converter *c) { return Dispose(c); }

static HRESULT QueryInterface(Converter *c, const GUID *iid, void **out)
{
    if (!guid_equal(iid, &IID_IUnknown) && !guid_equal(iid, &IID_ICDvr2WMV)) { *out = NULL; return E_NOINTERFACE; }
    __atomic_add_fetch(&c->refs, 1, __ATOMIC_SEQ_CST);
    *out = c;
    return S_OK;
}

static uint32_t AddRef(Converter *c) { return __atomic_add_fetch(&c->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t Release(Converter *c)
{
    int refs = __atomic_sub_fetch(&c->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) { Dispose(c); free(c); }
    return refs;
}

static HRESULT put_SourceFile(Converter *c, const WCHAR *path)
{
    free(c->source);
    c->source = utf8(path, 1);
    return probe(c->source, &c->info) == 0 ? S_OK : E_FAIL;
}

static HRESULT put_DestFile(Converter *c, const WCHAR *path) { free(c->dest); c->dest = utf8(path, 1); return S_OK; }

static HRESULT put_Profile(Converter *c, const WCHAR *path)
{
    free(c->profile);
    c->profile = NULL;
    char *file = utf8(path, 1);
    FILE *f = fopen(file, "r");
    free(file);
    if (!f) return S_OK;
    c->profile = calloc(1, 65536);
    fread(c->profile, 1, 65535, f);
    fclose(f);
    return S_OK;
}

static HRESULT put_CompatibilityMode(Converter *c, int value) { c->compatibility = value; return S_OK; }
static HRESULT put_TraceLevel(Converter *c, uint32_t value) { c->trace = value; return S_OK; }
static HRESULT get_Duration(Converter *c, int64_t *value) { *value = (int64_t)(c->info.duration * 10000000.0); return S_OK; }
static HRESULT get_CurrentPosition(Converter *c, int64_t *value) { *value = __atomic_load_n(&c->position, __ATOMIC_SEQ_CST); return S_OK; }
static HRESULT get_IsFinished(Converter *c, int *value) { *value = __atomic_load_n(&c->finished, __ATOMIC_SEQ_CST); return S_OK; }
static HRESULT get_TwoPass(Converter *c, int *value) { *value = 0; return S_OK; }
static HRESULT get_Title(Converter *c, WCHAR **value) { *value = bstr(tag(&c->info, "title")); return S_OK; }
static HRESULT get_Genre(Converter *c, WCHAR **value) { *value = bstr(tag(&c->info, "genre")); return S_OK; }
static HRESULT get_SubTitle(Converter *c, WCHAR **value) { *value = bstr(tag(&c->info, "WM/SubTitle")); return S_OK; }
static HRESULT get_SubTitleDescription(Converter *c, WCHAR **value) { *value = bstr(tag(&c->info, "WM/SubTitleDescription")); return S_OK; }

static HRESULT StartConversion(Converter *c)
{
    char video[32], audio[32];
    char *argv[24] = { "ffmpeg", "-nostdin", "-y", "-v", "error", "-nostats", "-progress", "pipe:1", "-i", c->source, "-c:v", "wmv2", "-c:a", "wmav2" };
    int n = 14;
    if (!c->source || !c->dest) return E_INVALIDARG;
    StopConversion(c);
    if (profile_bitrate(c->profile, "73646976", video)) { argv[n++] = "-b:v"; argv[n++] = video; }
    if (profile_bitrate(c->profile, "73647561", audio)) { argv[n++] = "-b:a"; argv[n++] = audio; }
    argv[n++] = "-f";
    argv[n++] = "asf";
    argv[n++] = c->dest;
    argv[n] = NULL;
    c->position = 0;
    c->finished = 0;
    if ((c->pid = spawn(argv, &c->output)) < 0) return E_FAIL;
    pthread_create(&c->reader, NULL, read_progress, c);
    c->started = 1;
    return S_OK;
}

static const void *const ConverterVtbl[] = {
    QueryInterface, AddRef, Release, Initialize, Dispose, put_SourceFile, put_DestFile, put_Profile,
    put_CompatibilityMode, put_TraceLevel, get_Duration, get_CurrentPosition, get_IsFinished, get_TwoPass,
    get_Title, get_Genre, get_SubTitle, get_SubTitleDescription, StartConversion, StopConversion
};

void *create_converter(void)
{
    Converter *c = calloc(1, sizeof *c);
    c->vtbl = ConverterVtbl;
    c->refs = 1;
    return c;
}
