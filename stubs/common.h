/*
 * Shared by the Windows stand-in libraries in stubs/: the GUID layout, the Win32 error codes they
 * answer with, the state folder that outlives a process (DECOYBELL_STUB_STATE, by default
 * /var/lib/decoybell-stubs), and conversion of the UTF-16 strings that the C# declarations pass.
 * Win32 errors are handed back through errno, which is where Mono reads the last error of a
 * P/Invoke declared with SetLastError.
 */
#ifndef DECOYBELL_STUB_COMMON_H
#define DECOYBELL_STUB_COMMON_H

#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef int32_t BOOL;

typedef struct
{
    uint32_t data1;
    uint16_t data2;
    uint16_t data3;
    uint8_t data4[8];
} GUID;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_SECURITY_DESCR 1338

/* Returns FALSE with the given Win32 error as the last error. */
static inline BOOL fail(int error)
{
    errno = error;
    return 0;
}

/* Maps the errno of a failed file call to the Win32 error Windows would give. */
static inline int win32_error_from_errno(int unix_error)
{
    switch (unix_error)
    {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES:
    case EPERM: return ERROR_ACCESS_DENIED;
    case ENOTSUP: return ERROR_NOT_SUPPORTED;
    default: return ERROR_INVALID_PARAMETER;
    }
}

/* Converts a NUL-terminated UTF-16 string to UTF-8; returns 0 when it does not fit. */
static inline int utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
            in++;
        }
        if (n + 5 > size)
        {
            return 0;
        }
        if (c < 0x80)
        {
            out[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = '\0';
    return 1;
}

/* Writes the path of a file in the state folder, creating the folder when it is missing. */
static inline void state_path(const char *name, char *out, size_t size)
{
    const char *dir = getenv("DECOYBELL_STUB_STATE");
    if (dir == NULL || *dir == '\0')
    {
        dir = "/var/lib/decoybell-stubs";
    }
    mkdir(dir, 0700);
    snprintf(out, size, "%s/%s", dir, name);
}

#endif
