/* Stand-in for the winmm.dll wave calls that NAudio's WaveOutEvent, WaveInEvent and its microphone
   list make, which Mono on Linux lacks; mapped by the <dllmap> in app.config and in
   NAudio.WinMM.dll.config. A plain stand-in: the sound card is not rebuilt. The speakers and the
   microphones are the speaker and microphone lines of the device file (devices.h); without such a
   line opening fails with MMSYSERR_BADDEVICEID, as on a machine without that device, and device -1
   (WAVE_MAPPER) is the first one. It plays nothing and records silence: a buffer written for output
   is done at once, and a buffer added for input is done at once, filled with silence. The event
   NAudio passes for CALLBACK_EVENT is a Mono wait handle, which is not signalled from here:
   WaveOutEvent takes its done buffers when its wait of DesiredLatency runs out, so playback keeps
   about real time, and WaveInEvent takes the recorded ones when StopRecording wakes it. */
#include "devices.h"
#include <pthread.h>
#include <string.h>

enum { NOERROR = 0, BADDEVICEID = 2, INVALHANDLE = 5, NOMEM = 7, INVALPARAM = 11, STILLPLAYING = 33, UNPREPARED = 34 };
enum { DONE = 1, PREPARED = 2, INQUEUE = 0x10 };
/* The kinds of line in the device file; an open device keeps a pointer to one. */
static const char speaker[] = "speaker", microphone[] = "microphone";

/* WAVEHDR. NAudio's WaveHeader is a blittable class, which Mono passes as a pointer to the object
   itself, so the flags set here are the ones NAudio reads. */
typedef struct { unsigned char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } header;
/* WAVEFORMATEX, as far as it is read. */
typedef struct { uint16_t tag, channels; uint32_t rate, bytes_per_second; uint16_t align, bits; } format;
/* WAVEINCAPS2A: NAudio declares WAVEINCAPS2 with CharSet.Auto, which Mono here marshals as Ansi,
   that is UTF-8 bytes, and binds as waveInGetDevCaps. Only the name is known; the rest stays 0. */
typedef struct { uint16_t manufacturer, product; uint32_t version; char name[32]; uint32_t formats; uint16_t channels, reserved; unsigned char guids[48]; } in_caps;

/* The open devices: the kind of each, and the byte its silence is made of. A handle is its slot + 1. */
static struct { const char *kind; unsigned char silence; } opened[64];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int count(const char *kind)
{
    char name[4096];
    int n = 0;
    while (device_line(kind, n, 0, NULL, name, sizeof name)) n++;
    return n;
}

static int open_device(const char *kind, void **handle, intptr_t id, const format *wave)
{
    int slot;
    if (id == -1) id = 0;
    if (id < 0 || id >= count(kind)) return BADDEVICEID;
    if (!handle || !wave) return INVALPARAM;
    pthread_mutex_lock(&lock);
    for (slot = 0; slot < 64 && opened[slot].kind; slot++);
    if (slot < 64) {
        opened[slot].kind = kind;
        opened[slot].silence = wave->bits == 8 ? 0x80 : 0;
    }
    pthread_mutex_unlock(&lock);
    if (slot == 64) return NOMEM;
    *handle = (void *)(intptr_t)(slot + 1);
    return NOERROR;
}

/* The slot of an open handle of kind, or -1; closing frees it. */
static int slot_of(void *handle, const char *kind, int close)
{
    intptr_t slot = (intptr_t)handle - 1;
    pthread_mutex_lock(&lock);
    if (slot < 0 || slot >= 64 || opened[slot].kind != kind) slot = -1;
    else if (close) opened[slot].kind = NULL;
    pthread_mutex_unlock(&lock);
    return (int)slot;
}

static int prepare(void *handle, const char *kind, header *h, uint32_t size, int on)
{
    if (slot_of(handle, kind, 0) < 0) return INVALHANDLE;
    if (!h || size < sizeof *h) return INVALPARAM;
    if (!on && (h->flags & INQUEUE)) return STILLPLAYING;
    h->flags = on ? h->flags | PREPARED : h->flags & ~PREPARED;
    return NOERROR;
}

/* Output: the buffer is played at once, into nothing. Input: it is recorded at once, as silence. */
static int done(void *handle, const char *kind, header *h, uint32_t size)
{
    int slot = slot_of(handle, kind, 0);
    if (slot < 0) return INVALHANDLE;
    if (!h || size < sizeof *h) return INVALPARAM;
    if (!(h->flags & PREPARED)) return UNPREPARED;
    if (kind == microphone) {
        memset(h->data, opened[slot].silence, h->length);
        h->recorded = h->length;
    }
    h->flags = (h->flags & ~INQUEUE) | DONE;
    return NOERROR;
}

int waveOutOpen(void **handle, intptr_t id, const format *wave, uintptr_t callback, uintptr_t instance, uint32_t flags) { return open_device(speaker, handle, id, wave); }
int waveOutPrepareHeader(void *handle, header *h, uint32_t size) { return prepare(handle, speaker, h, size, 1); }
int waveOutUnprepareHeader(void *handle, header *h, uint32_t size) { return prepare(handle, speaker, h, size, 0); }
int waveOutWrite(void *handle, header *h, uint32_t size) { return done(handle, speaker, h, size); }
/* Nothing is ever left in the queue to return. */
int waveOutReset(void *handle) { return slot_of(handle, speaker, 0) < 0 ? INVALHANDLE : NOERROR; }
int waveOutClose(void *handle) { return slot_of(handle, speaker, 1) < 0 ? INVALHANDLE : NOERROR; }

uint32_t waveInGetNumDevs(void) { return count(microphone); }

int waveInGetDevCaps(intptr_t id, in_caps *caps, uint32_t size)
{
    char name[4096];
    in_caps found = { 0 };
    size_t n;
    if (id == -1) id = 0;
    if (id < 0 || !device_line(microphone, (int)id, 0, NULL, name, sizeof name)) return BADDEVICEID;
    if (!caps) return INVALPARAM;
    /* A longer name is cut, as Windows cuts it, but not inside a character. */
    n = strlen(name);
    if (n >= sizeof found.name)
        for (n = sizeof found.name - 1; n && (name[n] & 0xC0) == 0x80; n--);
    memcpy(found.name, name, n);
    memcpy(caps, &found, size < sizeof found ? size : sizeof found);
    return NOERROR;
}

int waveInOpen(void **handle, intptr_t id, const format *wave, uintptr_t callback, uintptr_t instance, uint32_t flags) { return open_device(microphone, handle, id, wave); }
int waveInPrepareHeader(void *handle, header *h, uint32_t size) { return prepare(handle, microphone, h, size, 1); }
int waveInUnprepareHeader(void *handle, header *h, uint32_t size) { return prepare(handle, microphone, h, size, 0); }
int waveInAddBuffer(void *handle, header *h, uint32_t size) { return done(handle, microphone, h, size); }
/* Buffers are recorded as they are added, so starting and stopping change nothing. */
int waveInStart(void *handle) { return slot_of(handle, microphone, 0) < 0 ? INVALHANDLE : NOERROR; }
int waveInStop(void *handle) { return slot_of(handle, microphone, 0) < 0 ? INVALHANDLE : NOERROR; }
int waveInReset(void *handle) { return slot_of(handle, microphone, 0) < 0 ? INVALHANDLE : NOERROR; }
int waveInClose(void *handle) { return slot_of(handle, microphone, 1) < 0 ? INVALHANDLE : NOERROR; }
