/* Stands in for the Windows APIs the add-in P/Invokes, for Mono on Linux (mapped by the dllmaps in
 * LoginToCalmeRel.dll.config):
 *   advapi32  CredWriteW, CredReadW, CredEnumerateW, CredDeleteW, CredFree (Credential Manager);
 *   kernel32  CreateWaitableTimerW, SetWaitableTimer, CancelWaitableTimer, SetThreadExecutionState;
 *   user32    SendMessage (CB_GETITEMHEIGHT/CB_SETITEMHEIGHT), GetSysColorBrush.
 * Credentials are kept in ~/.win32-standin/credentials. Failures set errno, which Mono reports
 * through Marshal.GetLastWin32Error for SetLastError=true imports. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168
#define ERROR_NO_SUCH_LOGON_SESSION 1312 /* no credential store to write to */
#define CRED_MAX_CREDENTIAL_BLOB_SIZE 2560

typedef uint16_t wchar16;

/* CREDENTIALW as declared by the caller (LayoutKind.Sequential, 64-bit pointers). */
typedef struct {
    uint32_t Flags, Type;
    wchar16 *TargetName, *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    wchar16 *TargetAlias, *UserName;
} CREDENTIALW;

/* One stored credential; the file holds the header then target, user name and blob. */
typedef struct {
    uint64_t written;
    uint32_t type, persist, ntarget, nuser, nblob, unused;
} rec_head;

typedef struct {
    rec_head h;
    wchar16 *target, *user;
    uint8_t *blob;
} rec;

static pthread_mutex_t cred_lock = PTHREAD_MUTEX_INITIALIZER;

static int fail(int error) { errno = error; return 0; }

static uint32_t wlen(const wchar16 *s) { uint32_t n = 0; if (s) while (s[n]) n++; return n; }

static wchar16 lower(wchar16 c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }

/* Target names compare without regard to case, as Credential Manager's do. */
static int wmatch(const wchar16 *a, uint32_t na, const wchar16 *b, uint32_t nb, int prefix)
{
    if (prefix ? na < nb : na != nb) return 0;
    for (uint32_t i = 0; i < nb; i++) if (lower(a[i]) != lower(b[i])) return 0;
    return 1;
}

static void store_path(char *path, size_t size, const char *suffix)
{
    const char *home = getenv("HOME");
    snprintf(path, size, "%s/.win32-standin%s", home ? home : ".", suffix);
}

static void free_recs(rec *r, int n)
{
    for (int i = 0; i < n; i++) { free(r[i].target); free(r[i].user); free(r[i].blob); }
    free(r);
}

static int load(rec **out)
{
    char path[4096];
    store_path(path, sizeof path, "/credentials");
    rec *r = NULL;
    int n = 0;
    FILE *f = fopen(path, "rb");
    rec_head h;
    while (f && fread(&h, sizeof h, 1, f) == 1) {
        r = realloc(r, (n + 1) * sizeof *r);
        r[n].h = h;
        r[n].target = calloc(h.ntarget + 1, 2);
        r[n].user = calloc(h.nuser + 1, 2);
        r[n].blob = malloc(h.nblob + 1);
        if (fread(r[n].target, 2, h.ntarget, f) != h.ntarget || fread(r[n].user, 2, h.nuser, f) != h.nuser
            || fread(r[n].blob, 1, h.nblob, f) != h.nblob) { n++; free_recs(r, n); fclose(f); *out = NULL; return 0; }
        n++;
    }
    if (f) fclose(f);
    *out = r;
    return n;
}

/* Writes to a temporary file and renames it over the store, so a reader never sees half a file.
 * Returns 0 when the store cannot be written. */
static int save(rec *r, int n)
{
    char dir[4096], path[4096], tmp[4200];
    store_path(dir, sizeof dir, "");
    store_path(path, sizeof path, "/credentials");
    snprintf(tmp, sizeof tmp, "%s.%d", path, (int)getpid());
    mkdir(dir, 0700);
    FILE *f = fopen(tmp, "wb");
    if (!f) return 0;
    for (int i = 0; i < n; i++) {
        fwrite(&r[i].h, sizeof r[i].h, 1, f);
        fwrite(r[i].target, 2, r[i].h.ntarget, f);
        fwrite(r[i].user, 2, r[i].h.nuser, f);
        fwrite(r[i].blob, 1, r[i].h.nblob, f);
    }
    int ok = fclose(f) == 0 && chmod(tmp, 0600) == 0 && rename(tmp, path) == 0;
    if (!ok) unlink(tmp);
    return ok;
}

static int find(rec *r, int n, const wchar16 *target, uint32_t type)
{
    for (int i = 0; i < n; i++)
        if (r[i].h.type == type && wmatch(r[i].target, r[i].h.ntarget, target, wlen(target), 0)) return i;
    return -1;
}

/* Size of one credential laid out as a CREDENTIALW followed by its strings and blob. */
static size_t packed_size(const rec *r)
{
    return sizeof(CREDENTIALW) + 2 * (r->h.ntarget + 1) + 2 * (r->h.nuser + 1) + r->h.nblob;
}

static CREDENTIALW *pack(const rec *r, char *at)
{
    CREDENTIALW *c = (CREDENTIALW *)at;
    memset(c, 0, sizeof *c);
    at += sizeof *c;
    c->Type = r->h.type;
    c->Persist = r->h.persist;
    c->LastWrittenLow = (uint32_t)r->h.written;
    c->LastWrittenHigh = (uint32_t)(r->h.written >> 32);
    c->TargetName = (wchar16 *)at; memcpy(at, r->target, 2 * (r->h.ntarget + 1)); at += 2 * (r->h.ntarget + 1);
    c->UserName = (wchar16 *)at; memcpy(at, r->user, 2 * (r->h.nuser + 1)); at += 2 * (r->h.nuser + 1);
    c->CredentialBlobSize = r->h.nblob;
    c->CredentialBlob = r->h.nblob ? (uint8_t *)at : NULL;
    memcpy(at, r->blob, r->h.nblob);
    return c;
}

/* CredWrite replaces a credential with the same target and type, or adds one. */
int CredWriteW(const CREDENTIALW *cred, uint32_t flags)
{
    (void)flags;
    if (!cred || !cred->TargetName || cred->CredentialBlobSize > CRED_MAX_CREDENTIAL_BLOB_SIZE)
        return fail(ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&cred_lock);
    rec *r;
    int n = load(&r);
    int i = find(r, n, cred->TargetName, cred->Type);
    if (i < 0) { r = realloc(r, (n + 1) * sizeof *r); i = n++; }
    else { free(r[i].target); free(r[i].user); free(r[i].blob); }
    /* LastWritten is a FILETIME: 100 ns intervals since 1601-01-01. */
    r[i].h = (rec_head){ .written = ((uint64_t)time(NULL) + 11644473600ULL) * 10000000ULL, .type = cred->Type,
        .persist = cred->Persist, .ntarget = wlen(cred->TargetName), .nuser = wlen(cred->UserName),
        .nblob = cred->CredentialBlobSize };
    r[i].target = calloc(r[i].h.ntarget + 1, 2);
    memcpy(r[i].target, cred->TargetName, 2 * r[i].h.ntarget);
    r[i].user = calloc(r[i].h.nuser + 1, 2);
    if (cred->UserName) memcpy(r[i].user, cred->UserName, 2 * r[i].h.nuser);
    r[i].blob = malloc(r[i].h.nblob + 1);
    if (r[i].h.nblob) memcpy(r[i].blob, cred->CredentialBlob, r[i].h.nblob);
    int saved = save(r, n);
    free_recs(r, n);
    pthread_mutex_unlock(&cred_lock);
    return saved ? 1 : fail(ERROR_NO_SUCH_LOGON_SESSION);
}

/* Returns one block holding the CREDENTIALW and its data, released by CredFree. */
int CredReadW(const wchar16 *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    (void)flags;
    *credential = NULL;
    if (!target) return fail(ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&cred_lock);
    rec *r;
    int n = load(&r);
    int i = find(r, n, target, type);
    if (i >= 0) *credential = pack(&r[i], malloc(packed_size(&r[i])));
    free_recs(r, n);
    pthread_mutex_unlock(&cred_lock);
    return i >= 0 ? 1 : fail(ERROR_NOT_FOUND);
}

/* A filter names one target or, ending in '*', every target starting with what precedes it;
 * no filter lists all. The block holds the pointer array, then each credential. */
int CredEnumerateW(const wchar16 *filter, uint32_t flags, uint32_t *count, CREDENTIALW ***credentials)
{
    (void)flags;
    *count = 0;
    *credentials = NULL;
    uint32_t nf = wlen(filter);
    int prefix = filter == NULL || (nf > 0 && filter[nf - 1] == '*');
    if (prefix && nf > 0) nf--;
    pthread_mutex_lock(&cred_lock);
    rec *r;
    int n = load(&r), m = 0;
    size_t size = 0;
    char *keep = calloc(n + 1, 1);
    for (int i = 0; i < n; i++)
        if (wmatch(r[i].target, r[i].h.ntarget, filter, nf, prefix)) { keep[i] = 1; m++; size += packed_size(&r[i]); }
    if (m > 0) {
        CREDENTIALW **list = malloc(m * sizeof *list + size);
        char *at = (char *)(list + m);
        for (int i = 0, k = 0; i < n; i++)
            if (keep[i]) { list[k++] = pack(&r[i], at); at += packed_size(&r[i]); }
        *count = m;
        *credentials = list;
    }
    free(keep);
    free_recs(r, n);
    pthread_mutex_unlock(&cred_lock);
    return m > 0 ? 1 : fail(ERROR_NOT_FOUND);
}

int CredDeleteW(const wchar16 *target, uint32_t type, uint32_t flags)
{
    (void)flags;
    if (!target) return fail(ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&cred_lock);
    rec *r;
    int n = load(&r);
    int i = find(r, n, target, type);
    int saved = 0;
    if (i >= 0) {
        rec gone = r[i];
        r[i] = r[n - 1];
        r[n - 1] = gone;
        saved = save(r, n - 1);
    }
    free_recs(r, n);
    pthread_mutex_unlock(&cred_lock);
    return saved ? 1 : fail(i < 0 ? ERROR_NOT_FOUND : ERROR_NO_SUCH_LOGON_SESSION);
}

void CredFree(void *buffer) { free(buffer); }

/* A waitable timer records when it is due; nothing here can wake a sleeping machine. The handle
 * points at the record, whose first eight bytes stay zero: the caller holds it in a SafeWaitHandle,
 * which Mono releases through its own handle table, and Mono treats an entry whose type and
 * reference count are zero as not its own and leaves it alone. The record is therefore never
 * freed. */
typedef struct {
    uint32_t reserved_type, reserved_ref;
    int64_t due;
    int32_t period;
    int32_t armed, resume, manual_reset;
} waitable_timer;

void *CreateWaitableTimerW(void *attributes, int manual_reset, const wchar16 *name)
{
    (void)attributes; (void)name;
    waitable_timer *t = calloc(1, sizeof *t);
    t->manual_reset = manual_reset;
    return t;
}

/* A positive due time is an absolute UTC FILETIME, a negative one a delay in 100 ns units from
 * now; either is recorded as an absolute FILETIME. */
int SetWaitableTimer(waitable_timer *t, const int64_t *due, int32_t period, void *routine, void *arg, int resume)
{
    (void)routine; (void)arg;
    if (!t || t == (void *)-1) return fail(ERROR_INVALID_HANDLE);
    if (!due || period < 0) return fail(ERROR_INVALID_PARAMETER);
    t->due = *due >= 0 ? *due : ((int64_t)time(NULL) + 11644473600LL) * 10000000LL - *due;
    t->period = period;
    t->resume = resume;
    t->armed = 1;
    return 1;
}

int CancelWaitableTimer(waitable_timer *t)
{
    if (!t || t == (void *)-1) return fail(ERROR_INVALID_HANDLE);
    t->armed = 0;
    return 1;
}

/* The execution state belongs to the calling thread. ES_CONTINUOUS keeps the given flags until
 * the next continuous call; without it the call only resets the idle timers, which are not kept
 * here. The previous state is returned; a thread starts at ES_CONTINUOUS. */
#define ES_CONTINUOUS 0x80000000u
static __thread uint32_t execution_state = ES_CONTINUOUS;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = execution_state;
    if (flags & ES_CONTINUOUS) execution_state = flags;
    return previous;
}

/* Combo box selection-field and item heights, stored per window and index. A height never set
 * reads as 15, the selection field of a combo box in the default 8.25 pt font at 96 DPI. */
#define CB_ERR (-1)
#define CB_SETITEMHEIGHT 0x0153
#define CB_GETITEMHEIGHT 0x0154
typedef struct item_height { void *hwnd; intptr_t index, height; struct item_height *next; } item_height;
static item_height *heights;
static pthread_mutex_t heights_lock = PTHREAD_MUTEX_INITIALIZER;

intptr_t SendMessage(void *hwnd, int32_t msg, intptr_t wparam, intptr_t lparam)
{
    if (msg != CB_GETITEMHEIGHT && msg != CB_SETITEMHEIGHT) return 0;
    if (msg == CB_SETITEMHEIGHT && (lparam <= 0 || lparam > 255)) return CB_ERR;
    pthread_mutex_lock(&heights_lock);
    item_height *h = heights;
    while (h && (h->hwnd != hwnd || h->index != wparam)) h = h->next;
    intptr_t result = h ? h->height : 15;
    if (msg == CB_SETITEMHEIGHT) {
        if (!h) { h = calloc(1, sizeof *h); h->hwnd = hwnd; h->index = wparam; h->next = heights; heights = h; }
        h->height = lparam;
        result = 0;
    }
    pthread_mutex_unlock(&heights_lock);
    return result;
}

/* One brush per system colour index (COLOR_SCROLLBAR 0 .. COLOR_MENUBAR 30); the handle is the
 * address of its entry, and an index outside that range has no brush. */
static int32_t sys_color_brushes[31];

void *GetSysColorBrush(int32_t index)
{
    if (index < 0 || index > 30) return NULL;
    sys_color_brushes[index] = index;
    return &sys_color_brushes[index];
}
