/* Stand-in for Windows' winmm.dll audio device, used under Mono on Linux: the project's own code,
 * written from its callers. Capture device 0 "Stub Microphone" delivers the 16-bit mono PCM WAV named
 * by WINMM_STUB_INPUT in real time at the file's own rate (silence at 16000 Hz without it) from a read
 * position shared by the whole process, then silence. Render device 0 "Stub Speaker" writes what is
 * played, paced in real time, to WINMM_STUB_OUTPUT/play-NNNN.wav (nothing is written without it).
 * No callbacks: callers poll WAVEHDR.dwFlags, so headers and data must stay in unmanaged memory.
 * Build: gcc -shared -fPIC -O2 -o libwinmm.so winmm.c -lpthread */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
enum { MMSYSERR_NOERROR = 0, MMSYSERR_ERROR = 1, MMSYSERR_BADDEVICEID = 2, MMSYSERR_INVALHANDLE = 5, MMSYSERR_NOMEM = 7,
       MMSYSERR_NOTSUPPORTED = 8, MMSYSERR_INVALPARAM = 11, WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 16, WAVE_FORMAT_QUERY = 1, CALLBACK_TYPEMASK = 0x70000, DRVM_MAPPER_PREFERRED_GET = 0x2015 };
#define WAVE_MAPPER 0xFFFFFFFFu

typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec; uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
typedef struct wavehdr { char *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser; uint32_t dwFlags, dwLoops;
                         struct wavehdr *lpNext; uintptr_t reserved; } WAVEHDR;   /* 48 bytes */
typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; uint16_t szPname[32]; uint32_t dwFormats; uint16_t wChannels, wReserved1; } WAVEINCAPSW;
typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; uint16_t szPname[32]; uint32_t dwFormats; uint16_t wChannels, wReserved1; uint32_t dwSupport; } WAVEOUTCAPSW;

/* ---- capture source: the input file, loaded again only when WINMM_STUB_INPUT names another file,
 * with one read position for the process ---- */

static struct { char *path; unsigned char *file; int ok; uint32_t rate; char *data; uint64_t len, pos; pthread_mutex_t mu; }
    in = { NULL, NULL, 0, 16000, NULL, 0, 0, PTHREAD_MUTEX_INITIALIZER };

static uint32_t get_le(const unsigned char *p, int n) { uint32_t v = 0; while (n--) v = v << 8 | p[n]; return v; }
static void put_le(unsigned char *p, uint32_t v, int n) { while (n--) *p++ = (unsigned char)v, v >>= 8; }

static const char *parse_wav(unsigned char *f, size_t size)   /* sets in.rate/data/len; returns an error or NULL */
{
    int fmt = 0;
    if (size < 12 || memcmp(f, "RIFF", 4) || memcmp(f + 8, "WAVE", 4)) return "not a RIFF/WAVE file";
    for (size_t at = 12; at + 8 <= size; ) {
        size_t n = get_le(f + at + 4, 4), body = at + 8;
        if (!memcmp(f + at, "fmt ", 4)) {
            if (n < 16 || n > size - body) return "bad fmt chunk";
            uint32_t tag = get_le(f + body, 2);
            if (tag == 0xFFFE && n >= 40) tag = get_le(f + body + 24, 2);   /* WAVE_FORMAT_EXTENSIBLE subformat */
            if (tag != 1 || get_le(f + body + 2, 2) != 1 || get_le(f + body + 14, 2) != 16) return "not 16-bit mono PCM";
            if (!(in.rate = get_le(f + body + 4, 4))) return "sample rate 0";
            fmt = 1;
        } else if (!memcmp(f + at, "data", 4)) {
            if (!fmt) return "data chunk before fmt chunk";
            if (n > size - body) n = size - body;   /* streamed files may leave the size unset */
            in.data = (char *)f + body; in.len = n & ~(size_t)1;
            return NULL;
        }
        at = body + n + (n & 1);
    }
    return fmt ? "no data chunk" : "no fmt chunk";
}

static void load_input(void)
{
    const char *path = getenv("WINMM_STUB_INPUT"), *err = "cannot read file";
    unsigned char *f = NULL;
    long size = -1;
    if (!path) path = "";
    pthread_mutex_lock(&in.mu);
    if (in.path && !strcmp(in.path, path)) { pthread_mutex_unlock(&in.mu); return; }
    free(in.path); free(in.file);
    in.path = strdup(path); in.file = NULL; in.data = NULL; in.len = in.pos = 0; in.rate = 16000;
    if (!*path) { in.ok = 1; pthread_mutex_unlock(&in.mu); return; }
    FILE *fp = fopen(path, "rb");
    if (fp && !fseek(fp, 0, SEEK_END) && (size = ftell(fp)) >= 0 && !fseek(fp, 0, SEEK_SET)
        && (f = malloc(size + 1)) && fread(f, 1, size, fp) == (size_t)size)
        err = parse_wav(f, size);
    if (fp) fclose(fp);
    if (err) { fprintf(stderr, "winmm stub: WINMM_STUB_INPUT %s: %s; no capture device\n", path, err); free(f); f = NULL; in.data = NULL; in.len = 0; in.rate = 16000; }
    in.file = f; in.ok = !err;
    pthread_mutex_unlock(&in.mu);
}

static void take_input(char *dst, uint32_t n)   /* next n bytes of the file, zeros past its end */
{
    pthread_mutex_lock(&in.mu);
    uint64_t left = in.pos < in.len ? in.len - in.pos : 0, k = n < left ? n : left;
    if (k) memcpy(dst, in.data + in.pos, k);
    memset(dst + k, 0, n - k);
    in.pos += n;
    pthread_mutex_unlock(&in.mu);
}

/* ---- open handles: one worker thread each fills (capture) or plays (render) the queued buffers ---- */

typedef struct dev {
    struct dev *next;              /* list of open handles */
    int render, running, quit;     /* running: capture started; render always runs */
    pthread_mutex_t mu;
    pthread_cond_t cv;
    pthread_t thread;
    WAVEHDR *head, *tail;          /* queued buffers, linked through lpNext */
    uint32_t pos, block, bps;      /* bytes done in head; bytes per frame; bytes per second */
    struct timespec t0;            /* clock start; paced = bytes delivered or played since t0 */
    uint64_t paced, written;       /* written = data bytes in the output file */
    int fd;                        /* output file or -1 */
} Dev;

static Dev *live;
static pthread_mutex_t live_mu = PTHREAD_MUTEX_INITIALIZER;

static Dev *find(void *h, int render, int take)   /* take: also remove it from the list */
{
    pthread_mutex_lock(&live_mu);
    Dev **p = &live;
    while (*p && (*p != h || (*p)->render != render)) p = &(*p)->next;
    Dev *d = *p;
    if (d && take) *p = d->next;
    pthread_mutex_unlock(&live_mu);
    return d;
}

static struct timespec now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t; }
static int before(struct timespec a, struct timespec b) { return a.tv_sec < b.tv_sec || (a.tv_sec == b.tv_sec && a.tv_nsec < b.tv_nsec); }
static struct timespec later(struct timespec t, uint64_t bytes, uint32_t bps)
{
    uint64_t ns = t.tv_nsec + bytes % bps * 1000000000ull / bps;
    t.tv_sec += bytes / bps + ns / 1000000000ull;
    t.tv_nsec = ns % 1000000000ull;
    return t;
}

static void set_flags(WAVEHDR *w, uint32_t flags) { __atomic_store_n(&w->dwFlags, flags, __ATOMIC_RELEASE); }

static void finish(Dev *d, WAVEHDR *w, uint32_t bytes)   /* under d->mu */
{
    if (!d->render) w->dwBytesRecorded = bytes;
    w->lpNext = NULL;
    set_flags(w, (w->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE);   /* release: the fields above are visible first */
}

static void flush(Dev *d)   /* under d->mu: every queued buffer done, the head one with what it has so far */
{
    for (WAVEHDR *w = d->head, *next; w; w = next) { next = w->lpNext; finish(d, w, w == d->head ? d->pos : 0); }
    d->head = d->tail = NULL;
    d->pos = 0;
}

static void emit(Dev *d, const char *p, uint32_t n)   /* append played bytes; keep the header sizes current */
{
    unsigned char b[4];
    if (d->fd < 0) return;
    if (pwrite(d->fd, p, n, 44 + d->written) == (ssize_t)n) d->written += n;
    put_le(b, 36 + d->written, 4); (void)!pwrite(d->fd, b, 4, 4);
    put_le(b, d->written, 4); (void)!pwrite(d->fd, b, 4, 40);
}

static void *worker(void *arg)
{
    Dev *d = arg;
    uint32_t chunk = d->bps / 50 / d->block * d->block;   /* 20 ms */
    if (!chunk) chunk = d->block;
    pthread_mutex_lock(&d->mu);
    while (!d->quit) {
        WAVEHDR *w = d->head;
        if (!w || !d->running) { pthread_cond_wait(&d->cv, &d->mu); continue; }
        uint32_t len = w->dwBufferLength / d->block * d->block, n = len - d->pos;
        if (n > chunk) n = chunk;
        if (n) {
            struct timespec due = later(d->t0, d->paced + n, d->bps);
            if (before(now(), due)) { pthread_cond_timedwait(&d->cv, &d->mu, &due); continue; }
            if (d->render) emit(d, w->lpData + d->pos, n); else take_input(w->lpData + d->pos, n);
            d->pos += n;
            d->paced += n;
        }
        if (d->pos == len) {
            if (!(d->head = w->lpNext)) d->tail = NULL;
            d->pos = 0;
            finish(d, w, len);
        }
    }
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

static int create_output(Dev *d, const WAVEFORMATEX *f)
{
    const char *dir = getenv("WINMM_STUB_OUTPUT");
    char path[4096];
    unsigned char h[44] = "RIFF\0\0\0\0WAVEfmt \20\0\0\0\1\0";
    if (!dir || !*dir) return 0;
    for (int i = 1; i <= 9999 && d->fd < 0; i++) {
        snprintf(path, sizeof path, "%s/play-%04d.wav", dir, i);
        if ((d->fd = open(path, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, 0644)) < 0 && errno != EEXIST) break;
    }
    if (d->fd < 0) { fprintf(stderr, "winmm stub: no play-NNNN.wav in WINMM_STUB_OUTPUT %s: %s\n", dir, strerror(errno)); return -1; }
    put_le(h + 22, f->nChannels, 2);
    put_le(h + 24, f->nSamplesPerSec, 4);
    put_le(h + 28, d->bps, 4);
    put_le(h + 32, d->block, 2);
    put_le(h + 34, 16, 2);
    memcpy(h + 36, "data", 4);
    if (write(d->fd, h, 44) != 44) { close(d->fd); return -1; }
    return 0;
}

static uint32_t dev_open(void **ph, const WAVEFORMATEX *f, uint32_t flags, int render)
{
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    if (flags & CALLBACK_TYPEMASK) return MMSYSERR_NOTSUPPORTED;   /* only CALLBACK_NULL: callers poll */
    if (!ph) return MMSYSERR_INVALPARAM;
    Dev *d = calloc(1, sizeof *d);
    pthread_condattr_t ca;
    if (!d) return MMSYSERR_NOMEM;
    d->render = d->running = render;
    d->block = 2 * f->nChannels;
    d->bps = f->nSamplesPerSec * d->block;
    d->fd = -1;
    d->t0 = now();
    if (render && create_output(d, f)) { free(d); return MMSYSERR_ERROR; }
    pthread_mutex_init(&d->mu, NULL);
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cv, &ca);
    pthread_condattr_destroy(&ca);
    if (pthread_create(&d->thread, NULL, worker, d)) {
        if (d->fd >= 0) close(d->fd);
        pthread_cond_destroy(&d->cv); pthread_mutex_destroy(&d->mu); free(d);
        return MMSYSERR_NOMEM;
    }
    pthread_mutex_lock(&live_mu);
    d->next = live; live = d;
    pthread_mutex_unlock(&live_mu);
    *ph = d;
    return MMSYSERR_NOERROR;
}

static uint32_t dev_close(void *h, int render)
{
    Dev *d = find(h, render, 1);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    d->quit = 1;
    flush(d);
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    pthread_join(d->thread, NULL);
    if (d->fd >= 0) close(d->fd);   /* header sizes are already final */
    pthread_cond_destroy(&d->cv); pthread_mutex_destroy(&d->mu); free(d);
    return MMSYSERR_NOERROR;
}

static uint32_t dev_run(void *h, int render, int op)   /* op: 0 reset, 1 start, 2 stop */
{
    Dev *d = find(h, render, 0);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    if (op == 0) flush(d);
    if (!render && d->running != (op == 1)) { d->running = op == 1; d->t0 = now(); d->paced = 0; }
    if (render) { d->t0 = now(); d->paced = 0; }
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

static uint32_t dev_header(void *h, WAVEHDR *w, uint32_t size, int render, int op)   /* op: 0 prepare, 1 unprepare, 2 queue */
{
    Dev *d = find(h, render, 0);
    uint32_t r = MMSYSERR_NOERROR;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!w || size < sizeof *w || (op == 2 && !w->lpData)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->mu);
    uint32_t flags = w->dwFlags;
    if (flags & WHDR_INQUEUE) r = WAVERR_STILLPLAYING;
    else if (op == 0) set_flags(w, (flags | WHDR_PREPARED) & ~WHDR_DONE);
    else if (op == 1) set_flags(w, flags & ~WHDR_PREPARED);
    else if (!(flags & WHDR_PREPARED)) r = WAVERR_UNPREPARED;
    else {
        if (render && !d->head && before(later(d->t0, d->paced, d->bps), now())) { d->t0 = now(); d->paced = 0; }   /* after an underrun */
        if (!render) w->dwBytesRecorded = 0;
        w->lpNext = NULL;
        set_flags(w, (flags & ~WHDR_DONE) | WHDR_INQUEUE);
        if (d->tail) d->tail->lpNext = w; else d->head = w;
        d->tail = w;
        pthread_cond_signal(&d->cv);
    }
    pthread_mutex_unlock(&d->mu);
    return r;
}

/* ---- exported winmm API ---- */

static int is_device(uintptr_t id) { return id == 0 || id == (uintptr_t)-1 || id == WAVE_MAPPER; }
static void set_name(uint16_t *dst, const char *s) { while ((*dst++ = (unsigned char)*s++)); }

static uint32_t mapper_message(void *h, uint32_t msg, uintptr_t dw1, uintptr_t dw2)
{
    if ((h != (void *)(intptr_t)-1 && h != (void *)(uintptr_t)WAVE_MAPPER) || msg != DRVM_MAPPER_PREFERRED_GET) return MMSYSERR_NOTSUPPORTED;
    if (!dw1 || !dw2) return MMSYSERR_INVALPARAM;
    *(uint32_t *)dw1 = 0;   /* preferred device id */
    *(uint32_t *)dw2 = 0;   /* status flags */
    return MMSYSERR_NOERROR;
}

EXPORT uint32_t waveInGetNumDevs(void) { load_input(); return in.ok ? 1 : 0; }
EXPORT uint32_t waveOutGetNumDevs(void) { return 1; }

EXPORT uint32_t waveInGetDevCapsW(uintptr_t id, WAVEINCAPSW *caps, uint32_t size)
{
    static const uint32_t rates[] = { 11025, 22050, 44100, 48000, 96000 };
    WAVEINCAPSW c = { .vDriverVersion = 0x100, .wChannels = 1 };
    load_input();
    if (!is_device(id) || !in.ok) return MMSYSERR_BADDEVICEID;
    if (!caps) return MMSYSERR_INVALPARAM;
    for (int i = 0; i < 5; i++) if (in.rate == rates[i]) c.dwFormats = 4u << 4 * i;   /* WAVE_FORMAT_xM16 */
    set_name(c.szPname, "Stub Microphone");
    memcpy(caps, &c, size < sizeof c ? size : sizeof c);
    return MMSYSERR_NOERROR;
}

EXPORT uint32_t waveOutGetDevCapsW(uintptr_t id, WAVEOUTCAPSW *caps, uint32_t size)
{
    WAVEOUTCAPSW c = { .vDriverVersion = 0x100, .dwFormats = 0xCCCCC, .wChannels = 2 };   /* all xM16, xS16 */
    if (!is_device(id)) return MMSYSERR_BADDEVICEID;
    if (!caps) return MMSYSERR_INVALPARAM;
    set_name(c.szPname, "Stub Speaker");
    memcpy(caps, &c, size < sizeof c ? size : sizeof c);
    return MMSYSERR_NOERROR;
}

EXPORT uint32_t waveInOpen(void **h, uint32_t id, const WAVEFORMATEX *f, uintptr_t cb, uintptr_t inst, uint32_t flags)
{
    (void)cb; (void)inst;
    load_input();
    if ((id != 0 && id != WAVE_MAPPER) || !in.ok) return MMSYSERR_BADDEVICEID;
    if (!f) return MMSYSERR_INVALPARAM;
    if (f->wFormatTag != 1 || f->nChannels != 1 || f->wBitsPerSample != 16 || f->nSamplesPerSec != in.rate) return WAVERR_BADFORMAT;
    return dev_open(h, f, flags, 0);
}

EXPORT uint32_t waveInPrepareHeader(void *h, WAVEHDR *w, uint32_t size) { return dev_header(h, w, size, 0, 0); }
EXPORT uint32_t waveInUnprepareHeader(void *h, WAVEHDR *w, uint32_t size) { return dev_header(h, w, size, 0, 1); }
EXPORT uint32_t waveInAddBuffer(void *h, WAVEHDR *w, uint32_t size) { return dev_header(h, w, size, 0, 2); }
EXPORT uint32_t waveInReset(void *h) { return dev_run(h, 0, 0); }
EXPORT uint32_t waveInStart(void *h) { return dev_run(h, 0, 1); }
EXPORT uint32_t waveInStop(void *h) { return dev_run(h, 0, 2); }
EXPORT uint32_t waveInClose(void *h) { return dev_close(h, 0); }
EXPORT uint32_t waveInMessage(void *h, uint32_t msg, uintptr_t dw1, uintptr_t dw2) { return mapper_message(h, msg, dw1, dw2); }

EXPORT uint32_t waveOutOpen(void **h, uint32_t id, const WAVEFORMATEX *f, uintptr_t cb, uintptr_t inst, uint32_t flags)
{
    (void)cb; (void)inst;
    if (id != 0 && id != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
    if (!f) return MMSYSERR_INVALPARAM;
    if (f->wFormatTag != 1 || (f->nChannels != 1 && f->nChannels != 2) || f->wBitsPerSample != 16
        || !f->nSamplesPerSec || f->nSamplesPerSec > 384000) return WAVERR_BADFORMAT;
    return dev_open(h, f, flags, 1);
}

EXPORT uint32_t waveOutPrepareHeader(void *h, WAVEHDR *w, uint32_t size) { return dev_header(h, w, size, 1, 0); }
EXPORT uint32_t waveOutUnprepareHeader(void *h, WAVEHDR *w, uint32_t size) { return dev_header(h, w, size, 1, 1); }
EXPORT uint32_t waveOutWrite(void *h, WAVEHDR *w, uint32_t size) { return dev_header(h, w, size, 1, 2); }
EXPORT uint32_t waveOutReset(void *h) { return dev_run(h, 1, 0); }
EXPORT uint32_t waveOutClose(void *h) { return dev_close(h, 1); }
EXPORT uint32_t waveOutMessage(void *h, uint32_t msg, uintptr_t dw1, uintptr_t dw2) { return mapper_message(h, msg, dw1, dw2); }
