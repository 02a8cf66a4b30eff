/*
 * Stand-in for the Windows host, for running the engine on Linux.
 *
 * Not Windows: the few kernel32, user32 and advapi32 calls that the engine makes on every run,
 * answered plainly so that the engine's own code runs. The test project builds this file into its
 * output folder as kernel32.dll.so, user32.dll.so and advapi32.dll.so, which is where .NET looks
 * for DllImport("kernel32.dll") and the others on Linux. What it is given it keeps in memory, and
 * it does nothing else.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;

/* kernel32: the power request the player makes while music plays. */
static uint32_t execution_state;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = execution_state;
    execution_state = flags;
    return previous;
}

/* user32: the warning sound a failed pad makes. */
BOOL MessageBeep(uint32_t type) { (void)type; return 1; }

/* advapi32: the credential store that keeps the account token. */
typedef struct
{
    uint32_t low, high;
} FILETIME;

typedef struct
{
    int32_t Flags, Type;
    WCHAR *TargetName, *Comment;
    FILETIME LastWritten;
    int32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    int32_t Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIAL;

typedef struct Stored
{
    WCHAR *target;
    int32_t type, size;
    uint8_t *blob;
    struct Stored *next;
} Stored;

static Stored *stored;

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

static int wsame(const WCHAR *a, const WCHAR *b)
{
    size_t n = wlen(a);
    return n == wlen(b) && memcmp(a, b, n * sizeof(WCHAR)) == 0;
}

static Stored **find(const WCHAR *target, int32_t type)
{
    Stored **at = &stored;
    while (*at && !((*at)->type == type && wsame((*at)->target, target))) at = &(*at)->next;
    return at;
}

BOOL CredDeleteW(const WCHAR *target, int32_t type, int32_t flags)
{
    (void)flags;
    Stored **at = find(target, type), *gone = *at;
    if (!gone) return 0;
    *at = gone->next;
    free(gone->target);
    free(gone->blob);
    free(gone);
    return 1;
}

BOOL CredWriteW(const CREDENTIAL *credential, int32_t flags)
{
    if (!credential || !credential->TargetName || credential->CredentialBlobSize < 0) return 0;
    CredDeleteW(credential->TargetName, credential->Type, flags);
    Stored *s = calloc(1, sizeof *s);
    size_t n = (wlen(credential->TargetName) + 1) * sizeof(WCHAR);
    s->target = malloc(n);
    memcpy(s->target, credential->TargetName, n);
    s->type = credential->Type;
    s->size = credential->CredentialBlobSize;
    s->blob = malloc(s->size ? (size_t)s->size : 1);
    if (s->size) memcpy(s->blob, credential->CredentialBlob, (size_t)s->size);
    s->next = stored;
    stored = s;
    return 1;
}

BOOL CredReadW(const WCHAR *target, int32_t type, int32_t flags, CREDENTIAL **credential)
{
    (void)flags;
    Stored *s = *find(target, type);
    if (!s) return 0;
    /* One block: the record, then a copy of the secret. */
    CREDENTIAL *c = calloc(1, sizeof *c + (size_t)s->size);
    c->Type = s->type;
    c->CredentialBlobSize = s->size;
    c->CredentialBlob = (uint8_t *)(c + 1);
    memcpy(c->CredentialBlob, s->blob, (size_t)s->size);
    *credential = c;
    return 1;
}

void CredFree(void *buffer) { free(buffer); }

/* The same calls under the names without the wide-character suffix. */
BOOL CredWrite(const CREDENTIAL *c, int32_t f) { return CredWriteW(c, f); }
BOOL CredRead(const WCHAR *t, int32_t ty, int32_t f, CREDENTIAL **c) { return CredReadW(t, ty, f, c); }
BOOL CredDelete(const WCHAR *t, int32_t ty, int32_t f) { return CredDeleteW(t, ty, f); }
