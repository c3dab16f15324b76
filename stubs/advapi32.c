/*
 * Stand-in for the parts of advapi32.dll that DecoyBell calls: file security descriptors, the
 * process token (SeSecurityPrivilege, elevation) and the system audit policy.
 *
 * A file's owner, group and DACL are kept as one self-relative descriptor in its extended
 * attribute user.winsec.core, and its audit section (SACL) apart from them in user.winsec.sacl,
 * so they travel with the file and vanish with it. A file never given a descriptor answers one
 * derived from its Unix owner and mode: root is Administrators (group root is SYSTEM), any other
 * user or group a Unix SID (S-1-22-1-uid, S-1-22-2-gid); SYSTEM, Administrators and a non-root
 * owner get full control; group or other write gives Everyone write, and other read gives
 * Everyone read. Privileges are always granted, and a process counts as elevated when it runs as
 * root. The audit policy of each subcategory is kept in a file in the stand-in state folder.
 */
#include "common.h"

#include <sys/types.h>
#include <sys/xattr.h>
#include <unistd.h>

#define OWNER_SECURITY_INFORMATION 0x00000001u
#define GROUP_SECURITY_INFORMATION 0x00000002u
#define DACL_SECURITY_INFORMATION 0x00000004u
#define SACL_SECURITY_INFORMATION 0x00000008u
#define UNPROTECTED_DACL_SECURITY_INFORMATION 0x20000000u
#define PROTECTED_DACL_SECURITY_INFORMATION 0x80000000u

#define SE_DACL_PRESENT 0x0004
#define SE_SACL_PRESENT 0x0010
#define SE_DACL_PROTECTED 0x1000
#define SE_SACL_PROTECTED 0x2000
#define SE_SELF_RELATIVE 0x8000

#define ERROR_NO_SUCH_PRIVILEGE 1313
#define TOKEN_ELEVATION_CLASS 20
#define POLICY_AUDIT_EVENT_NONE 0x4u

#define CORE_ATTRIBUTE "user.winsec.core"
#define SACL_ATTRIBUTE "user.winsec.sacl"

/* Pointers into a self-relative descriptor; a missing part is NULL. */
typedef struct
{
    uint16_t control;
    const uint8_t *owner;
    const uint8_t *group;
    const uint8_t *sacl;
    const uint8_t *dacl;
} sd_parts;

typedef struct
{
    uint32_t low_part;
    int32_t high_part;
} LUID;

typedef struct
{
    GUID subcategory;
    uint32_t auditing_information;
    GUID category;
} AUDIT_POLICY_INFORMATION;

static uint32_t read32(const uint8_t *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static void write16(uint8_t *p, uint16_t v)
{
    p[0] = (uint8_t)v;
    p[1] = (uint8_t)(v >> 8);
}

static void write32(uint8_t *p, uint32_t v)
{
    write16(p, (uint16_t)v);
    write16(p + 2, (uint16_t)(v >> 16));
}

static size_t sid_size(const uint8_t *sid)
{
    return sid != NULL ? 8 + 4 * (size_t)sid[1] : 0;
}

static size_t acl_size(const uint8_t *acl)
{
    return acl != NULL ? (size_t)(acl[2] | acl[3] << 8) : 0;
}

static int parse_sd(const uint8_t *sd, size_t length, sd_parts *parts)
{
    memset(parts, 0, sizeof *parts);
    if (sd == NULL || length < 20 || sd[0] != 1)
    {
        return 0;
    }
    parts->control = (uint16_t)(sd[2] | sd[3] << 8);
    if (!(parts->control & SE_SELF_RELATIVE))
    {
        return 0;
    }
    uint32_t owner = read32(sd + 4), group = read32(sd + 8), sacl = read32(sd + 12), dacl = read32(sd + 16);
    if (owner >= length || group >= length || sacl >= length || dacl >= length)
    {
        return 0;
    }
    parts->owner = owner ? sd + owner : NULL;
    parts->group = group ? sd + group : NULL;
    parts->sacl = (parts->control & SE_SACL_PRESENT) && sacl ? sd + sacl : NULL;
    parts->dacl = (parts->control & SE_DACL_PRESENT) && dacl ? sd + dacl : NULL;
    return 1;
}

/* Lays the parts out as a new self-relative descriptor; only the protected bits of control count. */
static uint8_t *build_sd(const sd_parts *parts, size_t *length)
{
    const uint8_t *items[4] = { parts->owner, parts->group, parts->sacl, parts->dacl };
    size_t sizes[4] = { sid_size(parts->owner), sid_size(parts->group), acl_size(parts->sacl), acl_size(parts->dacl) };
    size_t at = 20;
    uint8_t *sd = calloc(1, 20 + sizes[0] + sizes[1] + sizes[2] + sizes[3]);
    sd[0] = 1;
    write16(sd + 2, (uint16_t)(SE_SELF_RELATIVE | (parts->control & (SE_DACL_PROTECTED | SE_SACL_PROTECTED)) |
                               (parts->sacl ? SE_SACL_PRESENT : 0) | (parts->dacl ? SE_DACL_PRESENT : 0)));
    for (int i = 0; i < 4; i++)
    {
        if (items[i] != NULL)
        {
            write32(sd + 4 + 4 * i, (uint32_t)at);
            memcpy(sd + at, items[i], sizes[i]);
            at += sizes[i];
        }
    }
    *length = at;
    return sd;
}

static size_t make_sid(uint8_t *sid, uint8_t authority, uint8_t count, uint32_t first, uint32_t second)
{
    memset(sid, 0, 16);
    sid[0] = 1;
    sid[1] = count;
    sid[7] = authority;
    write32(sid + 8, first);
    write32(sid + 12, second);
    return sid_size(sid);
}

static size_t add_allow_ace(uint8_t *acl, size_t at, uint32_t mask, const uint8_t *sid)
{
    size_t size = 8 + sid_size(sid);
    acl[at] = 0;
    acl[at + 1] = 0;
    write16(acl + at + 2, (uint16_t)size);
    write32(acl + at + 4, mask);
    memcpy(acl + at + 8, sid, sid_size(sid));
    acl[4]++;
    return at + size;
}

/* The owner, group and DACL a file has before anyone sets them, derived from its Unix owner and mode. */
static uint8_t *default_core(const struct stat *st, size_t *length)
{
    uint8_t owner[16], group[16], system[16], administrators[16], everyone[16], acl[256] = { 2 };
    if (st->st_uid == 0)
    {
        make_sid(owner, 5, 2, 32, 544);
    }
    else
    {
        make_sid(owner, 22, 2, 1, st->st_uid);
    }
    if (st->st_gid == 0)
    {
        make_sid(group, 5, 1, 18, 0);
    }
    else
    {
        make_sid(group, 22, 2, 2, st->st_gid);
    }
    make_sid(system, 5, 1, 18, 0);
    make_sid(administrators, 5, 2, 32, 544);
    make_sid(everyone, 1, 1, 0, 0);

    size_t at = add_allow_ace(acl, 8, 0x1F01FF, system);
    at = add_allow_ace(acl, at, 0x1F01FF, administrators);
    if (st->st_uid != 0)
    {
        at = add_allow_ace(acl, at, 0x1F01FF, owner);
    }
    uint32_t everyone_mask = 0;
    if (st->st_mode & S_IROTH)
    {
        everyone_mask |= 0x1200A9;
    }
    if (st->st_mode & (S_IWGRP | S_IWOTH))
    {
        /* Modify; on a folder also deleting what others put in it. */
        everyone_mask |= 0x1301BF | (S_ISDIR(st->st_mode) ? 0x40 : 0);
    }
    if (everyone_mask != 0)
    {
        at = add_allow_ace(acl, at, everyone_mask, everyone);
    }
    write16(acl + 2, (uint16_t)at);

    sd_parts parts = { 0, owner, group, NULL, acl };
    return build_sd(&parts, length);
}

static uint8_t *read_attribute(const char *path, const char *name, size_t *length)
{
    ssize_t size = getxattr(path, name, NULL, 0);
    if (size <= 0)
    {
        return NULL;
    }
    uint8_t *value = malloc((size_t)size);
    size = getxattr(path, name, value, (size_t)size);
    if (size <= 0)
    {
        free(value);
        return NULL;
    }
    *length = (size_t)size;
    return value;
}

/* The stored owner, group and DACL, or the defaults for a file that has none stored. */
static uint8_t *load_core(const char *path, const struct stat *st, size_t *length)
{
    uint8_t *core = read_attribute(path, CORE_ATTRIBUTE, length);
    return core != NULL ? core : default_core(st, length);
}

static int to_path(const uint16_t *name, char *path, size_t size, struct stat *st)
{
    if (!utf16_to_utf8(name, path, size))
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (stat(path, st) != 0)
    {
        errno = win32_error_from_errno(errno);
        return 0;
    }
    return 1;
}

BOOL GetFileSecurityW(const uint16_t *name, uint32_t information, uint8_t *descriptor, uint32_t length, uint32_t *needed)
{
    char path[4096];
    struct stat st;
    if (!to_path(name, path, sizeof path, &st))
    {
        return 0;
    }

    size_t core_length = 0, sacl_length = 0, result_length;
    uint8_t *core = load_core(path, &st, &core_length);
    uint8_t *sacl = read_attribute(path, SACL_ATTRIBUTE, &sacl_length);
    sd_parts core_parts, sacl_parts, result = { 0 };
    parse_sd(core, core_length, &core_parts);
    parse_sd(sacl, sacl_length, &sacl_parts);
    if (information & OWNER_SECURITY_INFORMATION)
    {
        result.owner = core_parts.owner;
    }
    if (information & GROUP_SECURITY_INFORMATION)
    {
        result.group = core_parts.group;
    }
    if (information & DACL_SECURITY_INFORMATION)
    {
        result.dacl = core_parts.dacl;
        result.control |= core_parts.control & SE_DACL_PROTECTED;
    }
    if (information & SACL_SECURITY_INFORMATION)
    {
        result.sacl = sacl_parts.sacl;
        result.control |= sacl_parts.control & SE_SACL_PROTECTED;
    }

    uint8_t *sd = build_sd(&result, &result_length);
    *needed = (uint32_t)result_length;
    int fits = descriptor != NULL && length >= result_length;
    if (fits)
    {
        memcpy(descriptor, sd, result_length);
    }
    free(sd);
    free(core);
    free(sacl);
    if (!fits)
    {
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    errno = 0;
    return 1;
}

/* Changes only the parts named by information; the rest of the given descriptor is ignored. */
BOOL SetFileSecurityW(const uint16_t *name, uint32_t information, const uint8_t *descriptor)
{
    char path[4096];
    struct stat st;
    sd_parts given;
    if (!to_path(name, path, sizeof path, &st))
    {
        return 0;
    }
    if (!parse_sd(descriptor, 65536, &given))
    {
        return fail(ERROR_INVALID_SECURITY_DESCR);
    }

    if (information & (OWNER_SECURITY_INFORMATION | GROUP_SECURITY_INFORMATION | DACL_SECURITY_INFORMATION))
    {
        size_t core_length = 0, length;
        uint8_t *core = load_core(path, &st, &core_length);
        sd_parts parts;
        parse_sd(core, core_length, &parts);
        if (information & OWNER_SECURITY_INFORMATION)
        {
            parts.owner = given.owner;
        }
        if (information & GROUP_SECURITY_INFORMATION)
        {
            parts.group = given.group;
        }
        if (information & DACL_SECURITY_INFORMATION)
        {
            int protect = (information & PROTECTED_DACL_SECURITY_INFORMATION) ||
                          ((given.control & SE_DACL_PROTECTED) && !(information & UNPROTECTED_DACL_SECURITY_INFORMATION));
            parts.dacl = given.dacl;
            parts.control = (uint16_t)((parts.control & ~SE_DACL_PROTECTED) | (protect ? SE_DACL_PROTECTED : 0));
        }
        uint8_t *sd = build_sd(&parts, &length);
        int rc = setxattr(path, CORE_ATTRIBUTE, sd, length, 0);
        free(sd);
        free(core);
        if (rc != 0)
        {
            return fail(win32_error_from_errno(errno));
        }
    }

    if (information & SACL_SECURITY_INFORMATION)
    {
        if (given.sacl != NULL)
        {
            size_t length;
            sd_parts parts = { (uint16_t)(given.control & SE_SACL_PROTECTED), NULL, NULL, given.sacl, NULL };
            uint8_t *sd = build_sd(&parts, &length);
            int rc = setxattr(path, SACL_ATTRIBUTE, sd, length, 0);
            free(sd);
            if (rc != 0)
            {
                return fail(win32_error_from_errno(errno));
            }
        }
        else if (removexattr(path, SACL_ATTRIBUTE) != 0 && errno != ENODATA)
        {
            return fail(win32_error_from_errno(errno));
        }
    }
    errno = 0;
    return 1;
}

/* A token handle is the id of its process; -1 stands for the calling process. */
BOOL OpenProcessToken(void *process, uint32_t desiredAccess, void **token)
{
    (void)desiredAccess;
    *token = process == (void *)-1 ? (void *)(intptr_t)getpid() : process;
    errno = 0;
    return 1;
}

BOOL LookupPrivilegeValueW(const uint16_t *systemName, const uint16_t *name, LUID *luid)
{
    (void)systemName;
    char text[64];
    if (!utf16_to_utf8(name, text, sizeof text) || strcmp(text, "SeSecurityPrivilege") != 0)
    {
        return fail(ERROR_NO_SUCH_PRIVILEGE);
    }
    luid->low_part = 8;
    luid->high_part = 0;
    errno = 0;
    return 1;
}

/* Every privilege counts as held, so enabling one always succeeds completely. */
BOOL AdjustTokenPrivileges(void *token, BOOL disableAll, void *newState, uint32_t bufferLength, void *previousState, uint32_t *returnLength)
{
    (void)token;
    (void)disableAll;
    (void)newState;
    (void)bufferLength;
    (void)previousState;
    (void)returnLength;
    errno = 0;
    return 1;
}

/* Answers TokenElevation only: elevated when the process's effective user is root. */
BOOL GetTokenInformation(void *token, int32_t informationClass, uint32_t *information, uint32_t length, uint32_t *returnLength)
{
    char path[64], line[256];
    unsigned real_uid, effective_uid = 1;
    if (informationClass != TOKEN_ELEVATION_CLASS)
    {
        return fail(ERROR_INVALID_PARAMETER);
    }
    *returnLength = sizeof(uint32_t);
    if (length < sizeof(uint32_t))
    {
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    snprintf(path, sizeof path, "/proc/%ld/status", (long)(intptr_t)token);
    FILE *f = fopen(path, "r");
    if (f == NULL)
    {
        return fail(ERROR_INVALID_HANDLE);
    }
    while (fgets(line, sizeof line, f) != NULL)
    {
        if (sscanf(line, "Uid: %u %u", &real_uid, &effective_uid) == 2)
        {
            break;
        }
    }
    fclose(f);
    *information = effective_uid == 0;
    errno = 0;
    return 1;
}

static void policy_path(const GUID *g, char *path, size_t size)
{
    char name[64];
    snprintf(name, sizeof name, "auditpol-%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x",
             g->data1, g->data2, g->data3, g->data4[0], g->data4[1], g->data4[2], g->data4[3],
             g->data4[4], g->data4[5], g->data4[6], g->data4[7]);
    state_path(name, path, size);
}

/* Returns one entry per subcategory, allocated here and released with AuditFree. */
uint8_t AuditQuerySystemPolicy(const GUID *subcategories, uint32_t count, AUDIT_POLICY_INFORMATION **policy)
{
    *policy = calloc(count, sizeof(AUDIT_POLICY_INFORMATION));
    for (uint32_t i = 0; i < count; i++)
    {
        char path[4096];
        unsigned value = 0;
        policy_path(&subcategories[i], path, sizeof path);
        FILE *f = fopen(path, "r");
        if (f != NULL)
        {
            if (fscanf(f, "%u", &value) != 1)
            {
                value = 0;
            }
            fclose(f);
        }
        (*policy)[i].subcategory = subcategories[i];
        (*policy)[i].auditing_information = value;
    }
    errno = 0;
    return 1;
}

/* Zero leaves a subcategory unchanged and NONE clears it; otherwise success and failure are set as given. */
uint8_t AuditSetSystemPolicy(const AUDIT_POLICY_INFORMATION *policy, uint32_t count)
{
    for (uint32_t i = 0; i < count; i++)
    {
        uint32_t value = policy[i].auditing_information;
        if (value == 0)
        {
            continue;
        }
        char path[4096];
        policy_path(&policy[i].subcategory, path, sizeof path);
        FILE *f = fopen(path, "w");
        if (f == NULL)
        {
            return (uint8_t)fail(ERROR_ACCESS_DENIED);
        }
        fprintf(f, "%u\n", (value & POLICY_AUDIT_EVENT_NONE) ? 0 : value & 3);
        fclose(f);
    }
    errno = 0;
    return 1;
}

void AuditFree(void *buffer)
{
    free(buffer);
}
