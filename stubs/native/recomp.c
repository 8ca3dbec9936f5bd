/* Stand-in for Windows' stream buffer recording composer (CLSID_StreamBufferComposeRecording,
   answering IStreamBufferRecComp and IStreamBufferRecordingAttribute): each append copies a span
   of a source with ffmpeg into a part file beside the target; Close joins the parts into the
   target with the string attributes as its metadata. Its vtables follow
   DCutCore/src/IStreamBufferRecComp.cs and stubs/Sbe.cs. */
#include "media.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static const GUID IID_IStreamBufferRecComp = { 0x9E259A9B, 0x8815, 0x42AE, { 0xB0, 0x9F, 0x22, 0x19, 0x70, 0xB1, 0x54, 0xFD } };
static const GUID IID_IStreamBufferRecordingAttribute = { 0x16CA4E03, 0xFE69, 0x4705, { 0xBD, 0x41, 0x5B, 0x7D, 0xFC, 0x0C, 0x95, 0xF3 } };

typedef struct Composer {
    const void *vtbl;
    const void *attributeVtbl;
    int refs;
    char *target;
    int parts;
    double length;
    int seconds;
    int count;
    Tag tags[MAX_TAGS];
} Composer;

#define FROM_ATTRIBUTE(self) ((Composer *)((char *)(self) - offsetof(Composer, attributeVtbl)))

static char *part_name(Composer *c, int index, char *out, size_t size)
{
    snprintf(out, size, "%s.part%d", c->target, index);
    return out;
}

static HRESULT Cancel(Composer *c)
{
    char part[4096];
    for (int i = 0; i < c->parts; i++) unlink(part_name(c, i, part, sizeof part));
    c->parts = 0;
    c->length = 0;
    __atomic_store_n(&c->seconds, 0, __ATOMIC_SEQ_CST);
    c->count = 0;
    return S_OK;
}

static HRESULT QueryInterface(Composer *c, const GUID *iid, void **out)
{
    if (guid_equal(iid, &IID_IUnknown) || guid_equal(iid, &IID_IStreamBufferRecComp)) *out = &c->vtbl;
    else if (guid_equal(iid, &IID_IStreamBufferRecordingAttribute)) *out = &c->attributeVtbl;
    else { *out = NULL; return E_NOINTERFACE; }
    __atomic_add_fetch(&c->refs, 1, __ATOMIC_SEQ_CST);
    return S_OK;
}

static uint32_t AddRef(Composer *c) { return __atomic_add_fetch(&c->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t Release(Composer *c)
{
    int refs = __atomic_sub_fetch(&c->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) { Cancel(c); free(c->target); free(c); }
    return refs;
}

static HRESULT Initialize(Composer *c, const WCHAR *target, const WCHAR *templateFile)
{
    Cancel(c);
    free(c->target);
    c->target = utf8(target, 1);
    return S_OK;
}

/* Copies the source, or its span from start to stop seconds, into the next part. */
static HRESULT append_part(Composer *c, const WCHAR *source, const char *start, const char *stop)
{
    char part[4096];
    Probe info;
    char *file = utf8(source, 1);
    char *argv[] = { "ffmpeg", "-nostdin", "-y", "-v", "error", "-i", file, "-ss", (char *)start, "-to", (char *)stop, "-map", "0", "-c", "copy", "-f", "asf", part_name(c, c->parts, part, sizeof part), NULL };
    if (!start) memmove(argv + 7, argv + 11, 8 * sizeof(char *));
    int status = c->target ? run(argv, NULL, 0) : -1;
    free(file);
    if (status != 0 || probe(part, &info) != 0) { unlink(part); return E_FAIL; }
    c->parts++;
    c->length += info.duration;
    __atomic_store_n(&c->seconds, (int)c->length, __ATOMIC_SEQ_CST);
    return S_OK;
}

static HRESULT Append(Composer *c, const WCHAR *source)
{
    return append_part(c, source, NULL, NULL);
}

static HRESULT AppendEx(Composer *c, const WCHAR *source, int64_t start, int64_t stop)
{
    char from[32], to[32];
    snprintf(from, sizeof from, "%.3f", start / 10000000.0);
    snprintf(to, sizeof to, "%.3f", stop / 10000000.0);
    return append_part(c, source, from, to);
}

static HRESULT GetCurrentLength(Composer *c, int32_t *seconds)
{
    *seconds = __atomic_load_n(&c->seconds, __ATOMIC_SEQ_CST);
    return S_OK;
}

static HRESULT Close(Composer *c)
{
    char list[4096], part[4096];
    if (!c->target || c->parts == 0) return E_FAIL;
    snprintf(list, sizeof list, "%s.parts", c->target);
    FILE *f = fopen(list, "w");
    if (!f) return E_FAIL;
    for (int i = 0; i < c->parts; i++) {
        const char *name = strrchr(part_name(c, i, part, sizeof part), '/');
        fprintf(f, "file '%s'\n", name ? name + 1 : part);
    }
    fclose(f);
    char *argv[16 + 2 * MAX_TAGS] = { "ffmpeg", "-nostdin", "-y", "-v", "error", "-f", "concat", "-safe", "0", "-i", list, "-map", "0", "-c", "copy", "-map_metadata", "-1" };
    char metadata[MAX_TAGS][sizeof(Tag) + 2];
    int n = 17;
    for (int i = 0; i < c->count; i++) {
        snprintf(metadata[i], sizeof metadata[i], "%s=%s", c->tags[i].name, c->tags[i].value);
        argv[n++] = "-metadata";
        argv[n++] = metadata[i];
    }
    argv[n++] = "-f";
    argv[n++] = "asf";
    argv[n++] = c->target;
    argv[n] = NULL;
    int status = run(argv, NULL, 0);
    unlink(list);
    Cancel(c);
    return status == 0 ? S_OK : E_FAIL;
}

static HRESULT AttributeQueryInterface(void *self, const GUID *iid, void **out) { return QueryInterface(FROM_ATTRIBUTE(self), iid, out); }
static uint32_t AttributeAddRef(void *self) { return AddRef(FROM_ATTRIBUTE(self)); }
static uint32_t AttributeRelease(void *self) { return Release(FROM_ATTRIBUTE(self)); }

/* Keeps a string attribute (UTF-16 with its null) for the target's metadata. */
static HRESULT SetAttribute(void *self, uint32_t reserved, const WCHAR *name, int type, const uint8_t *value, uint16_t length)
{
    Composer *c = FROM_ATTRIBUTE(self);
    if (type != 1) return S_OK;
    WCHAR *text = calloc(length / 2 + 1, sizeof(WCHAR));
    memcpy(text, value, length / 2 * sizeof(WCHAR));
    char *key = utf8(name, 0), *data = utf8(text, 0);
    int i = 0;
    while (i < c->count && strcmp(c->tags[i].name, key) != 0) i++;
    if (i < MAX_TAGS) {
        snprintf(c->tags[i].name, sizeof c->tags[i].name, "%s", key);
        snprintf(c->tags[i].value, sizeof c->tags[i].value, "%s", data);
        if (i == c->count) c->count++;
    }
    free(text);
    free(key);
    free(data);
    return S_OK;
}

static const void *const ComposerVtbl[] = { QueryInterface, AddRef, Release, Initialize, Append, AppendEx, GetCurrentLength, Close, Cancel };
static const void *const AttributeVtbl[] = { AttributeQueryInterface, AttributeAddRef, AttributeRelease, SetAttribute };

void *create_composer(void)
{
    Composer *c = calloc(1, sizeof *c);
    c->vtbl = ComposerVtbl;
    c->attributeVtbl = AttributeVtbl;
    c->refs = 1;
    return c;
}
