/*
 * Stand-in for the parts of kernel32.dll that DecoyBell calls. Under Mono a file handle is the
 * Unix file descriptor, so the file id comes from fstat (device and inode), and the file system
 * name from fstatfs: /proc answers PROC and every other file system answers NTFS, as a local disk
 * would on Windows. There are no 8.3 names, so the short path is the long one. A process handle
 * is the process id, closing a handle does nothing, and the server of a pipe is the peer of its
 * Unix socket.
 */
#define _GNU_SOURCE
#include "common.h"

#include <signal.h>
#include <sys/socket.h>
#include <sys/vfs.h>

#define PROC_SUPER_MAGIC 0x9fa0
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_CASE_PRESERVED_NAMES 0x2
#define FILE_PERSISTENT_ACLS 0x8

typedef struct
{
    uint32_t low;
    uint32_t high;
} FILETIME;

typedef struct
{
    uint32_t attributes;
    FILETIME creation_time;
    FILETIME last_access_time;
    FILETIME last_write_time;
    uint32_t volume_serial_number;
    uint32_t size_high;
    uint32_t size_low;
    uint32_t number_of_links;
    uint32_t index_high;
    uint32_t index_low;
} BY_HANDLE_FILE_INFORMATION;

/* 100-nanosecond intervals since 1601, the Windows epoch. */
static FILETIME to_filetime(struct timespec t)
{
    uint64_t ticks = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100;
    FILETIME ft = { (uint32_t)ticks, (uint32_t)(ticks >> 32) };
    return ft;
}

/* Copies ASCII text into a UTF-16 buffer; false when it does not fit. */
static int put_utf16(const char *text, uint16_t *buffer, uint32_t size)
{
    size_t n = strlen(text);
    if (buffer == NULL || size <= n)
    {
        return 0;
    }
    for (size_t i = 0; i <= n; i++)
    {
        buffer[i] = (uint8_t)text[i];
    }
    return 1;
}

BOOL GetFileInformationByHandle(intptr_t file, BY_HANDLE_FILE_INFORMATION *information)
{
    struct stat st;
    if (fstat((int)file, &st) != 0)
    {
        return fail(ERROR_INVALID_HANDLE);
    }
    memset(information, 0, sizeof *information);
    information->attributes = S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
    information->creation_time = to_filetime(st.st_ctim);
    information->last_access_time = to_filetime(st.st_atim);
    information->last_write_time = to_filetime(st.st_mtim);
    information->volume_serial_number = (uint32_t)st.st_dev;
    information->size_high = (uint32_t)((uint64_t)st.st_size >> 32);
    information->size_low = (uint32_t)st.st_size;
    information->number_of_links = (uint32_t)st.st_nlink;
    information->index_high = (uint32_t)((uint64_t)st.st_ino >> 32);
    information->index_low = (uint32_t)st.st_ino;
    errno = 0;
    return 1;
}

BOOL GetVolumeInformationByHandleW(intptr_t file, uint16_t *volumeName, uint32_t volumeNameSize,
                                   uint32_t *serialNumber, uint32_t *maximumComponentLength,
                                   uint32_t *fileSystemFlags, uint16_t *fileSystemName, uint32_t fileSystemNameSize)
{
    struct statfs fs;
    struct stat st;
    if (fstatfs((int)file, &fs) != 0 || fstat((int)file, &st) != 0)
    {
        return fail(ERROR_INVALID_HANDLE);
    }
    if ((volumeName != NULL && !put_utf16("", volumeName, volumeNameSize)) ||
        (fileSystemName != NULL && !put_utf16(fs.f_type == PROC_SUPER_MAGIC ? "PROC" : "NTFS", fileSystemName, fileSystemNameSize)))
    {
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    if (serialNumber != NULL)
    {
        *serialNumber = (uint32_t)st.st_dev;
    }
    if (maximumComponentLength != NULL)
    {
        *maximumComponentLength = 255;
    }
    if (fileSystemFlags != NULL)
    {
        *fileSystemFlags = FILE_CASE_PRESERVED_NAMES | FILE_PERSISTENT_ACLS;
    }
    errno = 0;
    return 1;
}

/* Returns the length copied without the terminator, or the buffer size needed with it. */
uint32_t GetShortPathNameW(const uint16_t *longPath, uint16_t *shortPath, uint32_t bufferLength)
{
    char path[4096];
    struct stat st;
    if (!utf16_to_utf8(longPath, path, sizeof path))
    {
        return (uint32_t)fail(ERROR_INVALID_PARAMETER);
    }
    if (stat(path, &st) != 0)
    {
        return (uint32_t)fail(win32_error_from_errno(errno));
    }
    uint32_t length = 0;
    while (longPath[length] != 0)
    {
        length++;
    }
    errno = 0;
    if (shortPath == NULL || bufferLength <= length)
    {
        return length + 1;
    }
    memcpy(shortPath, longPath, (length + 1) * sizeof(uint16_t));
    return length;
}

BOOL CloseHandle(void *handle)
{
    (void)handle;
    errno = 0;
    return 1;
}

BOOL GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *serverProcessId)
{
    struct ucred peer;
    socklen_t size = sizeof peer;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0)
    {
        return fail(ERROR_INVALID_HANDLE);
    }
    *serverProcessId = (uint32_t)peer.pid;
    errno = 0;
    return 1;
}

void *OpenProcess(uint32_t desiredAccess, BOOL inheritHandle, uint32_t processId)
{
    (void)desiredAccess;
    (void)inheritHandle;
    if (processId == 0 || (kill((pid_t)processId, 0) != 0 && errno == ESRCH))
    {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    errno = 0;
    return (void *)(intptr_t)processId;
}
