/*
 * Stand-in for the Windows host, for running the engine on Linux.
 *
 * Not Windows: the few kernel32, user32 and advapi32 calls that the engine makes on every run,
 * answered plainly so that the engine's own code runs. The test project builds this file into its
 * output folder as kernel32.dll.so, user32.dll.so and advapi32.dll.so, which is where .NET looks
 * for DllImport("kernel32.dll") and the others on Linux. What it is given it keeps in memory, and
 * it does nothing else.
 *
 * The CD drive is a device too: CreateFile on a drive (\\.\D:) opens the disc image named by the
 * environment variable CUEPLAYER_CD_IMAGE — raw 2352-byte CD-DA sectors, the first at LBA 0 — and
 * DeviceIoControl answers the table-of-contents and raw-read requests from it. The track list sits
 * beside the image in <image>.toc, one line a track ("3 1200": track 3 starts at LBA 1200) and a
 * last line "leadout <LBA>". The handle is the image's own file descriptor.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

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

/* kernel32: the CD drive, from a disc image. */
static char image_toc[4096];

intptr_t CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security,
                     uint32_t creation, uint32_t flags, void *template_file)
{
    (void)access; (void)share; (void)security; (void)creation; (void)flags; (void)template_file;
    /* Only a drive: \\.\X: */
    size_t n = wlen(name);
    const char *image = getenv("CUEPLAYER_CD_IMAGE");
    if (n != 6 || name[0] != '\\' || name[1] != '\\' || name[2] != '.' || name[3] != '\\' || name[5] != ':' || !image)
    {
        errno = 2; /* ERROR_FILE_NOT_FOUND */
        return -1;
    }
    snprintf(image_toc, sizeof image_toc, "%s.toc", image);
    int fd = open(image, O_RDONLY);
    if (fd < 0) errno = 21; /* ERROR_NOT_READY: no disc */
    return fd;
}

BOOL CloseHandle(intptr_t handle) { return close((int)handle) == 0; }

#define IOCTL_CDROM_READ_TOC 0x00024000u
#define IOCTL_CDROM_RAW_READ 0x0002403Eu

static void msf(uint8_t *at, int lba)
{
    int frames = lba + 150;
    at[0] = 0;
    at[1] = (uint8_t)(frames / 4500);
    at[2] = (uint8_t)(frames / 75 % 60);
    at[3] = (uint8_t)(frames % 75);
}

BOOL DeviceIoControl(intptr_t handle, uint32_t code, void *in, int32_t in_size,
                     void *out, int32_t out_size, int32_t *returned, void *overlapped)
{
    (void)overlapped;
    *returned = 0;
    if (code == IOCTL_CDROM_READ_TOC)
    {
        FILE *f = fopen(image_toc, "r");
        if (!f) { errno = 21; return 0; }
        uint8_t *b = out;
        int count = 0, first = 0, last = 0, number, lba;
        char word[16];
        while (fscanf(f, "%15s %d", word, &lba) == 2)
        {
            int at = 4 + count * 8;
            if (at + 8 > out_size) break;
            number = strcmp(word, "leadout") == 0 ? 0xAA : atoi(word);
            if (number != 0xAA) { if (!first) first = number; last = number; }
            b[at] = 0;
            b[at + 1] = 0x10; /* ADR 1, audio */
            b[at + 2] = (uint8_t)number;
            b[at + 3] = 0;
            msf(b + at + 4, lba);
            count++;
        }
        fclose(f);
        int length = 2 + count * 8;
        b[0] = (uint8_t)(length >> 8);
        b[1] = (uint8_t)length;
        b[2] = (uint8_t)first;
        b[3] = (uint8_t)last;
        *returned = length + 2;
        return 1;
    }
    if (code == IOCTL_CDROM_RAW_READ && in_size >= 16)
    {
        int64_t offset;
        uint32_t sectors;
        memcpy(&offset, in, 8);
        memcpy(&sectors, (uint8_t *)in + 8, 4);
        int64_t want = (int64_t)sectors * 2352;
        if (want > out_size) want = out_size;
        ssize_t got = pread((int)handle, out, (size_t)want, offset / 2048 * 2352);
        if (got < 0) { errno = 23; return 0; } /* ERROR_CRC */
        *returned = (int32_t)got;
        return 1;
    }
    errno = 1; /* ERROR_INVALID_FUNCTION */
    return 0;
}

intptr_t CreateFile(const WCHAR *name, uint32_t access, uint32_t share, void *security,
                    uint32_t creation, uint32_t flags, void *template_file)
{
    return CreateFileW(name, access, share, security, creation, flags, template_file);
}
