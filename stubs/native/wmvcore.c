/* Stand-in for the Windows Media format SDK's WMVCore.dll: WMCreateEditor gives a metadata editor
   (IWMMetadataEditor, IWMHeaderInfo3) over a file's tags as ffprobe reads them, all as strings.
   Its vtables follow stubs/Sbe.cs. */
#include "media.h"
#include <stdlib.h>
#include <string.h>

static const GUID IID_IWMMetadataEditor = { 0x96406BD9, 0x2B2B, 0x11D3, { 0xB3, 0x6B, 0x00, 0xC0, 0x4F, 0x61, 0x08, 0xFF } };
static const GUID IID_IWMHeaderInfo3 = { 0x15CC68E3, 0x27CC, 0x4ECD, { 0xB2, 0x22, 0x3F, 0x5D, 0x02, 0xD8, 0x0B, 0xD5 } };
#define ASF_E_BUFFERTOOSMALL ((HRESULT)0xC00D07F0)

typedef struct Editor {
    const void *vtbl;
    const void *headerVtbl;
    int refs;
    Probe info;
} Editor;

#define FROM_HEADER(self) ((Editor *)((char *)(self) - offsetof(Editor, headerVtbl)))

static HRESULT QueryInterface(Editor *e, const GUID *iid, void **out)
{
    if (guid_equal(iid, &IID_IUnknown) || guid_equal(iid, &IID_IWMMetadataEditor)) *out = &e->vtbl;
    else if (guid_equal(iid, &IID_IWMHeaderInfo3)) *out = &e->headerVtbl;
    else { *out = NULL; return E_NOINTERFACE; }
    __atomic_add_fetch(&e->refs, 1, __ATOMIC_SEQ_CST);
    return S_OK;
}

static uint32_t AddRef(Editor *e) { return __atomic_add_fetch(&e->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t Release(Editor *e)
{
    int refs = __atomic_sub_fetch(&e->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) free(e);
    return refs;
}

static HRESULT Open(Editor *e, const WCHAR *path)
{
    char *file = utf8(path, 1);
    int failed = probe(file, &e->info);
    free(file);
    return failed ? E_FAIL : S_OK;
}

static HRESULT Close(Editor *e) { memset(&e->info, 0, sizeof e->info); return S_OK; }
static HRESULT Flush(Editor *e) { return S_OK; }

static HRESULT HeaderQueryInterface(void *self, const GUID *iid, void **out) { return QueryInterface(FROM_HEADER(self), iid, out); }
static uint32_t HeaderAddRef(void *self) { return AddRef(FROM_HEADER(self)); }
static uint32_t HeaderRelease(void *self) { return Release(FROM_HEADER(self)); }

static HRESULT GetAttributeCountEx(void *self, uint16_t stream, uint16_t *count)
{
    *count = stream == 0 ? FROM_HEADER(self)->info.count : 0;
    return S_OK;
}

/* Without buffers it gives the name's length in characters with its null and the value's in
   bytes; with them it fills them. */
static HRESULT GetAttributeByIndexEx(void *self, uint16_t stream, uint16_t index, WCHAR *name, uint16_t *nameLength, int *type, uint16_t *language, uint8_t *value, uint32_t *valueLength)
{
    Editor *e = FROM_HEADER(self);
    WCHAR nameText[sizeof(Tag)], valueText[sizeof(Tag)];
    if (stream != 0 || index >= e->info.count) return E_INVALIDARG;
    uint16_t nameNeeded = utf16(e->info.tags[index].name, nameText, sizeof(Tag)) + 1;
    uint32_t valueNeeded = (utf16(e->info.tags[index].value, valueText, sizeof(Tag)) + 1) * sizeof(WCHAR);
    *type = 1;
    *language = 0;
    if ((name && *nameLength < nameNeeded) || (value && *valueLength < valueNeeded)) return ASF_E_BUFFERTOOSMALL;
    if (name) memcpy(name, nameText, nameNeeded * sizeof(WCHAR));
    if (value) memcpy(value, valueText, valueNeeded);
    *nameLength = nameNeeded;
    *valueLength = valueNeeded;
    return S_OK;
}

static const void *const EditorVtbl[] = { QueryInterface, AddRef, Release, Open, Close, Flush };
static const void *const HeaderVtbl[] = { HeaderQueryInterface, HeaderAddRef, HeaderRelease, GetAttributeCountEx, GetAttributeByIndexEx };

HRESULT WMCreateEditor(void **editor)
{
    Editor *e = calloc(1, sizeof *e);
    e->vtbl = EditorVtbl;
    e->headerVtbl = HeaderVtbl;
    e->refs = 1;
    *editor = e;
    return S_OK;
}
