/* Stand-in for the Windows sound device (winmm.dll's waveOut calls), built as libwinmm.so for Mono.
 * No sound card: each buffer is "played" at the format's real-time byte rate on a thread of its
 * own, the bytes played are counted, and each buffer is handed back with WOM_DONE through the
 * function callback. Only the calls NAudio's WaveOut makes with a function callback. */
#include <stdint.h>
#include <stdlib.h>
#include <pthread.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define CALLBACK_TYPEMASK 0x70000
#define CALLBACK_FUNCTION 0x30000
#define WOM_DONE 0x3BD
#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 0x10
#define TIME_BYTES 4
#define MAX_QUEUED 256

#include "../mmreg.h"

typedef struct WAVEHDR {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    intptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct WAVEHDR *lpNext;
    intptr_t reserved;
} WAVEHDR;

typedef struct {
    uint32_t wType;
    uint32_t cb;
    uint32_t pad;
} MMTIME;

typedef void (*WAVECALLBACK)(intptr_t hwo, uint32_t msg, intptr_t instance, WAVEHDR *hdr, intptr_t reserved);

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    WAVECALLBACK callback;
    intptr_t instance;
    double bytesPerSecond;
    WAVEHDR *queue[MAX_QUEUED];
    int count;
    double played;          /* bytes of queue[0] played so far */
    uint32_t position;      /* bytes played since open or reset */
    int paused, closing;
} DEVICE;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* Takes the first buffer off the queue, marked done; called with the lock held */
static WAVEHDR *dequeue(DEVICE *d)
{
    WAVEHDR *h = d->queue[0];
    int i;
    for (i = 1; i < d->count; i++) d->queue[i - 1] = d->queue[i];
    d->count--;
    d->played = 0;
    h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    return h;
}

static void *play(void *arg)
{
    DEVICE *d = arg;
    double last = now();
    pthread_mutex_lock(&d->lock);
    while (!d->closing)
    {
        if (d->paused || d->count == 0)
        {
            pthread_cond_wait(&d->wake, &d->lock);
            last = now();
            continue;
        }
        pthread_mutex_unlock(&d->lock);
        struct timespec tick = { 0, 5000000 };
        nanosleep(&tick, NULL);
        pthread_mutex_lock(&d->lock);
        double t = now();
        if (d->paused || d->count == 0) continue;
        double step = (t - last) * d->bytesPerSecond;
        double left = d->queue[0]->dwBufferLength - d->played;
        last = t;
        if (step > left) step = left;
        d->played += step;
        d->position = (uint32_t)(d->position + step);
        if (d->played >= d->queue[0]->dwBufferLength)
        {
            WAVEHDR *h = dequeue(d);
            pthread_mutex_unlock(&d->lock);
            d->callback((intptr_t)d, WOM_DONE, d->instance, h, 0);
            pthread_mutex_lock(&d->lock);
        }
    }
    pthread_mutex_unlock(&d->lock);
    /* The device is freed here, so waveOutClose never waits for a callback still running */
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return NULL;
}

int waveOutOpen(intptr_t *phwo, intptr_t device, WAVEFORMATEX *format, WAVECALLBACK callback, intptr_t instance, uint32_t flags)
{
    DEVICE *d;
    if (phwo == NULL || format == NULL) return MMSYSERR_INVALPARAM;
    if ((flags & CALLBACK_TYPEMASK) != CALLBACK_FUNCTION || callback == NULL) return MMSYSERR_INVALPARAM;
    if (format->nAvgBytesPerSec == 0) return WAVERR_BADFORMAT;
    d = calloc(1, sizeof(DEVICE));
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    d->callback = callback;
    d->instance = instance;
    d->bytesPerSecond = format->nAvgBytesPerSec;
    pthread_create(&d->thread, NULL, play, d);
    pthread_detach(d->thread);
    *phwo = (intptr_t)d;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(intptr_t hwo, WAVEHDR *h, uint32_t size)
{
    if (hwo == 0) return MMSYSERR_INVALHANDLE;
    if (h == NULL || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(intptr_t hwo, WAVEHDR *h, uint32_t size)
{
    if (hwo == 0) return MMSYSERR_INVALHANDLE;
    if (h == NULL) return MMSYSERR_INVALPARAM;
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    h->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutWrite(intptr_t hwo, WAVEHDR *h, uint32_t size)
{
    DEVICE *d = (DEVICE *)hwo;
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    if (h == NULL || !(h->dwFlags & WHDR_PREPARED)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    if (d->count == MAX_QUEUED)
    {
        pthread_mutex_unlock(&d->lock);
        return MMSYSERR_INVALPARAM;
    }
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    d->queue[d->count++] = h;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

static int set_paused(intptr_t hwo, int paused)
{
    DEVICE *d = (DEVICE *)hwo;
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->paused = paused;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutPause(intptr_t hwo)
{
    return set_paused(hwo, 1);
}

int waveOutRestart(intptr_t hwo)
{
    return set_paused(hwo, 0);
}

/* Stops playing, hands every queued buffer back and sets the position to zero */
int waveOutReset(intptr_t hwo)
{
    DEVICE *d = (DEVICE *)hwo;
    WAVEHDR *done[MAX_QUEUED];
    int n = 0, i;
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    while (d->count > 0) done[n++] = dequeue(d);
    d->position = 0;
    d->paused = 0;
    pthread_mutex_unlock(&d->lock);
    for (i = 0; i < n; i++) d->callback(hwo, WOM_DONE, d->instance, done[i], 0);
    return MMSYSERR_NOERROR;
}

int waveOutGetPosition(intptr_t hwo, MMTIME *t, uint32_t size)
{
    DEVICE *d = (DEVICE *)hwo;
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    if (t == NULL || size < 8) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    t->wType = TIME_BYTES;
    t->cb = d->position;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutClose(intptr_t hwo)
{
    DEVICE *d = (DEVICE *)hwo;
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->count > 0)
    {
        pthread_mutex_unlock(&d->lock);
        return WAVERR_STILLPLAYING;
    }
    d->closing = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}
