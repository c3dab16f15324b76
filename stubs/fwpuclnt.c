/*
 * Stand-in for fwpuclnt.dll, the Windows Filtering Platform (WFP) management API, with only the
 * functions WfpFirewall calls. It keeps the engine's providers, sublayers and filters by key and
 * honours transactions: adds and deletes take effect on commit, and abort drops them. Objects are
 * kept in the file wfp.db in the stand-in state folder, so persistent objects outlive the process
 * the way a persistent block outlives a reboot. Objects added through a dynamic session are seen
 * by every process and vanish when that session's handle is closed or its process ends.
 * It records filters; it does not filter any network traffic.
 */
#include "common.h"

#include <fcntl.h>
#include <signal.h>
#include <sys/file.h>
#include <unistd.h>

#define FWPM_SESSION_FLAG_DYNAMIC 0x00000001u

#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_PROVIDER_NOT_FOUND 0x80320005u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define FWP_E_IN_USE 0x8032000Au
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
#define FWP_E_TXN_IN_PROGRESS 0x8032000Eu

/* The structures as WfpFirewall marshals them; only the fields read here matter. */
typedef struct
{
    uint16_t *name;
    uint16_t *description;
} FWPM_DISPLAY_DATA0;

typedef struct
{
    uint32_t size;
    uint8_t *data;
} FWP_BYTE_BLOB;

typedef struct
{
    GUID sessionKey;
    FWPM_DISPLAY_DATA0 displayData;
    uint32_t flags;
    uint32_t txnWaitTimeoutInMSec;
    uint32_t processId;
    void *sid;
    uint16_t *username;
    int32_t kernelMode;
} FWPM_SESSION0;

typedef struct
{
    GUID providerKey;
    FWPM_DISPLAY_DATA0 displayData;
    uint32_t flags;
    FWP_BYTE_BLOB providerData;
    uint16_t *serviceName;
} FWPM_PROVIDER0;

typedef struct
{
    GUID subLayerKey;
    FWPM_DISPLAY_DATA0 displayData;
    uint32_t flags;
    GUID *providerKey;
    FWP_BYTE_BLOB providerData;
    uint16_t weight;
} FWPM_SUBLAYER0;

typedef struct
{
    uint32_t type;
    union
    {
        uint8_t uint8;
        uint16_t uint16;
        uint32_t uint32;
        void *ptr;
    } value;
} FWP_VALUE0;

typedef struct
{
    uint32_t type;
    GUID filterType;
} FWPM_ACTION0;

typedef struct
{
    GUID filterKey;
    FWPM_DISPLAY_DATA0 displayData;
    uint32_t flags;
    GUID *providerKey;
    FWP_BYTE_BLOB providerData;
    GUID layerKey;
    GUID subLayerKey;
    FWP_VALUE0 weight;
    uint32_t numFilterConditions;
    void *filterCondition;
    FWPM_ACTION0 action;
    union
    {
        uint64_t rawContext;
        GUID providerContextKey;
    } context;
    GUID *reserved;
    uint64_t filterId;
    FWP_VALUE0 effectiveWeight;
} FWPM_FILTER0;

enum { KIND_PROVIDER = 1, KIND_SUBLAYER = 2, KIND_FILTER = 3 };

/* One stored object. owner_pid is 0 unless a dynamic session added the object. */
typedef struct
{
    int32_t kind;
    int32_t owner_pid;
    uint64_t session;
    uint32_t flags;
    uint32_t action;
    GUID key;
    GUID parent;
    GUID layer;
    GUID provider;
    uint64_t id;
} record;

typedef struct
{
    int dynamic;
    uint64_t session;
    int in_txn;
    int lock_fd;
    record *records;
    size_t count;
} engine;

static uint64_t next_session = 1;
static const GUID zero_guid;

static int same_guid(const GUID *a, const GUID *b)
{
    return memcmp(a, b, sizeof(GUID)) == 0;
}

/* Locks the store and reads it, dropping the objects of dynamic sessions whose process is gone. */
static void begin(engine *e)
{
    char path[4096];
    state_path("wfp.lock", path, sizeof path);
    e->lock_fd = open(path, O_RDWR | O_CREAT, 0600);
    flock(e->lock_fd, LOCK_EX);
    e->records = NULL;
    e->count = 0;

    state_path("wfp.db", path, sizeof path);
    FILE *f = fopen(path, "rb");
    if (f != NULL)
    {
        record r;
        while (fread(&r, sizeof r, 1, f) == 1)
        {
            if (r.owner_pid != 0 && kill(r.owner_pid, 0) != 0 && errno == ESRCH)
            {
                continue;
            }
            e->records = realloc(e->records, (e->count + 1) * sizeof(record));
            e->records[e->count++] = r;
        }
        fclose(f);
    }
    e->in_txn = 1;
}

/* Writes the store back when keep is set, then unlocks it. */
static void finish(engine *e, int keep)
{
    if (keep)
    {
        char path[4096];
        char temp[4200];
        state_path("wfp.db", path, sizeof path);
        snprintf(temp, sizeof temp, "%s.tmp", path);
        FILE *f = fopen(temp, "wb");
        if (f != NULL)
        {
            fwrite(e->records, sizeof(record), e->count, f);
            fclose(f);
            rename(temp, path);
        }
    }
    free(e->records);
    e->records = NULL;
    e->count = 0;
    flock(e->lock_fd, LOCK_UN);
    close(e->lock_fd);
    e->in_txn = 0;
}

static record *find(engine *e, int kind, const GUID *key)
{
    for (size_t i = 0; i < e->count; i++)
    {
        if (e->records[i].kind == kind && same_guid(&e->records[i].key, key))
        {
            return &e->records[i];
        }
    }
    return NULL;
}

/* True when a filter or sublayer still refers to the given sublayer or provider. */
static int referenced(engine *e, int kind, const GUID *key)
{
    for (size_t i = 0; i < e->count; i++)
    {
        record *r = &e->records[i];
        if ((kind == KIND_SUBLAYER && r->kind == KIND_FILTER && same_guid(&r->parent, key)) ||
            (kind == KIND_PROVIDER && r->kind != KIND_PROVIDER && same_guid(&r->provider, key)))
        {
            return 1;
        }
    }
    return 0;
}

static uint32_t add(engine *e, record *r)
{
    if (find(e, r->kind, &r->key) != NULL)
    {
        return FWP_E_ALREADY_EXISTS;
    }
    if (!same_guid(&r->provider, &zero_guid) && find(e, KIND_PROVIDER, &r->provider) == NULL)
    {
        return FWP_E_PROVIDER_NOT_FOUND;
    }
    if (r->kind == KIND_FILTER && !same_guid(&r->parent, &zero_guid) && find(e, KIND_SUBLAYER, &r->parent) == NULL)
    {
        return FWP_E_SUBLAYER_NOT_FOUND;
    }

    r->owner_pid = e->dynamic ? (int32_t)getpid() : 0;
    r->session = e->dynamic ? e->session : 0;
    r->id = 1;
    for (size_t i = 0; i < e->count; i++)
    {
        if (e->records[i].id >= r->id)
        {
            r->id = e->records[i].id + 1;
        }
    }
    e->records = realloc(e->records, (e->count + 1) * sizeof(record));
    e->records[e->count++] = *r;
    return 0;
}

static uint32_t delete_by_key(engine *e, int kind, const GUID *key, uint32_t not_found)
{
    record *r = find(e, kind, key);
    if (r == NULL)
    {
        return not_found;
    }
    if (referenced(e, kind, key))
    {
        return FWP_E_IN_USE;
    }
    *r = e->records[--e->count];
    return 0;
}

/*
 * Outside a transaction, each add or delete is its own transaction that keeps its change only on
 * success; inside one, the change waits for the commit.
 */
static uint32_t add_in_transaction(engine *e, record *r)
{
    int implicit = !e->in_txn;
    if (implicit)
    {
        begin(e);
    }
    uint32_t rc = add(e, r);
    if (implicit)
    {
        finish(e, rc == 0);
    }
    return rc;
}

static uint32_t delete_in_transaction(engine *e, int kind, const GUID *key, uint32_t not_found)
{
    int implicit = !e->in_txn;
    if (implicit)
    {
        begin(e);
    }
    uint32_t rc = delete_by_key(e, kind, key, not_found);
    if (implicit)
    {
        finish(e, rc == 0);
    }
    return rc;
}

uint32_t FwpmEngineOpen0(const uint16_t *serverName, uint32_t authnService, void *authIdentity,
                         const FWPM_SESSION0 *session, void **engineHandle)
{
    (void)serverName;
    (void)authnService;
    (void)authIdentity;
    engine *e = calloc(1, sizeof(engine));
    e->dynamic = session != NULL && (session->flags & FWPM_SESSION_FLAG_DYNAMIC) != 0;
    e->session = __atomic_fetch_add(&next_session, 1, __ATOMIC_SEQ_CST);
    *engineHandle = e;
    return 0;
}

/* Closing drops an open transaction and, for a dynamic session, everything it added. */
uint32_t FwpmEngineClose0(void *engineHandle)
{
    engine *e = engineHandle;
    if (e->in_txn)
    {
        finish(e, 0);
    }
    if (e->dynamic)
    {
        begin(e);
        for (size_t i = e->count; i-- > 0;)
        {
            if (e->records[i].owner_pid == getpid() && e->records[i].session == e->session)
            {
                e->records[i] = e->records[--e->count];
            }
        }
        finish(e, 1);
    }
    free(e);
    return 0;
}

uint32_t FwpmTransactionBegin0(void *engineHandle, uint32_t flags)
{
    (void)flags;
    engine *e = engineHandle;
    if (e->in_txn)
    {
        return FWP_E_TXN_IN_PROGRESS;
    }
    begin(e);
    return 0;
}

uint32_t FwpmTransactionCommit0(void *engineHandle)
{
    engine *e = engineHandle;
    if (!e->in_txn)
    {
        return FWP_E_NO_TXN_IN_PROGRESS;
    }
    finish(e, 1);
    return 0;
}

uint32_t FwpmTransactionAbort0(void *engineHandle)
{
    engine *e = engineHandle;
    if (!e->in_txn)
    {
        return FWP_E_NO_TXN_IN_PROGRESS;
    }
    finish(e, 0);
    return 0;
}

uint32_t FwpmProviderAdd0(void *engineHandle, const FWPM_PROVIDER0 *provider, void *sd)
{
    (void)sd;
    record r = { .kind = KIND_PROVIDER, .flags = provider->flags, .key = provider->providerKey };
    return add_in_transaction(engineHandle, &r);
}

uint32_t FwpmProviderDeleteByKey0(void *engineHandle, const GUID *key)
{
    return delete_in_transaction(engineHandle, KIND_PROVIDER, key, FWP_E_PROVIDER_NOT_FOUND);
}

uint32_t FwpmSubLayerAdd0(void *engineHandle, const FWPM_SUBLAYER0 *subLayer, void *sd)
{
    (void)sd;
    record r = { .kind = KIND_SUBLAYER, .flags = subLayer->flags, .key = subLayer->subLayerKey };
    if (subLayer->providerKey != NULL)
    {
        r.provider = *subLayer->providerKey;
    }
    return add_in_transaction(engineHandle, &r);
}

uint32_t FwpmSubLayerDeleteByKey0(void *engineHandle, const GUID *key)
{
    return delete_in_transaction(engineHandle, KIND_SUBLAYER, key, FWP_E_SUBLAYER_NOT_FOUND);
}

uint32_t FwpmFilterAdd0(void *engineHandle, const FWPM_FILTER0 *filter, void *sd, uint64_t *id)
{
    (void)sd;
    record r = {
        .kind = KIND_FILTER, .flags = filter->flags, .action = filter->action.type,
        .key = filter->filterKey, .parent = filter->subLayerKey, .layer = filter->layerKey
    };
    if (filter->providerKey != NULL)
    {
        r.provider = *filter->providerKey;
    }
    uint32_t rc = add_in_transaction(engineHandle, &r);
    if (rc == 0 && id != NULL)
    {
        *id = r.id;
    }
    return rc;
}

/* Returns a filter allocated here, which the caller releases with FwpmFreeMemory0. */
uint32_t FwpmFilterGetByKey0(void *engineHandle, const GUID *key, FWPM_FILTER0 **filter)
{
    engine *e = engineHandle;
    int implicit = !e->in_txn;
    if (implicit)
    {
        begin(e);
    }
    record *r = find(e, KIND_FILTER, key);
    uint32_t rc = FWP_E_FILTER_NOT_FOUND;
    *filter = NULL;
    if (r != NULL)
    {
        FWPM_FILTER0 *copy = calloc(1, sizeof(FWPM_FILTER0));
        copy->filterKey = r->key;
        copy->flags = r->flags;
        copy->layerKey = r->layer;
        copy->subLayerKey = r->parent;
        copy->action.type = r->action;
        copy->filterId = r->id;
        *filter = copy;
        rc = 0;
    }
    if (implicit)
    {
        finish(e, 0);
    }
    return rc;
}

uint32_t FwpmFilterDeleteByKey0(void *engineHandle, const GUID *key)
{
    return delete_in_transaction(engineHandle, KIND_FILTER, key, FWP_E_FILTER_NOT_FOUND);
}

void FwpmFreeMemory0(void **p)
{
    free(*p);
    *p = NULL;
}
