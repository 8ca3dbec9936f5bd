/* Stand-in for ole32.dll's CoCreateInstance, which Mono calls to create a COM object: it creates
   the stand-ins of this folder by their class ids. */
#include "media.h"

void *create_converter(void);
void *create_composer(void);

static const GUID CLSID_CCDvr2WMVClass = { 0x3B6D1C5E, 0x6A1F, 0x4C1B, { 0x9D, 0x7E, 0x2C, 0x4F, 0x8A, 0x0B, 0x9E, 0x12 } };
static const GUID CLSID_StreamBufferComposeRecording = { 0xD682C4BA, 0xA90A, 0x42FE, { 0xB9, 0xE1, 0x03, 0x10, 0x98, 0x49, 0xC4, 0x23 } };

typedef struct { const struct { HRESULT (*QueryInterface)(void *, const GUID *, void **); uint32_t (*AddRef)(void *); uint32_t (*Release)(void *); } *vtbl; } Unknown;

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    Unknown *object;
    *out = NULL;
    if (guid_equal(clsid, &CLSID_CCDvr2WMVClass)) object = create_converter();
    else if (guid_equal(clsid, &CLSID_StreamBufferComposeRecording)) object = create_composer();
    else return (HRESULT)0x80040154; /* REGDB_E_CLASSNOTREG */
    HRESULT result = object->vtbl->QueryInterface(object, iid, out);
    object->vtbl->Release(object);
    return result;
}
