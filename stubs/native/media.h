/* Stand-in helpers shared by the native stand-ins in stubs/native (they take the place of
   Windows' COM components): COM basics, BSTRs laid out as Mono allocates and frees them, UTF-16
   text, and running ffmpeg and ffprobe, which do the media work. */
#ifndef MEDIA_H
#define MEDIA_H

#include <stdint.h>
#include <stddef.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_FAIL ((HRESULT)0x80004005)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)

extern const GUID IID_IUnknown;
int guid_equal(const GUID *a, const GUID *b);

/* UTF-16 to a malloc'd UTF-8 string; for a path, '\' becomes '/'. */
char *utf8(const WCHAR *text, int path);
/* UTF-8 to a BSTR, which Mono reads and frees. */
WCHAR *bstr(const char *text);
/* UTF-8 to UTF-16 with its null, into out (at most size characters); gives the characters. */
size_t utf16(const char *text, WCHAR *out, size_t size);

/* Runs a program to its end, its standard output into out; gives its exit status, or -1. */
int run(char *const argv[], char *out, size_t size);
/* Starts a program with its standard output on a pipe; gives its pid, the pipe in *out. */
int spawn(char *const argv[], int *out);

#define MAX_TAGS 64
typedef struct { char name[128]; char value[1024]; } Tag;
typedef struct { double duration; int count; Tag tags[MAX_TAGS]; } Probe;
/* Reads a file's duration in seconds and its tags with ffprobe; gives 0 when it could. */
int probe(const char *path, Probe *info);
const char *tag(const Probe *info, const char *name);

#endif
