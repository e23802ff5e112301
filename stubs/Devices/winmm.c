/* Stand-in for the winmm.dll wave calls that NAudio's WaveOutEvent, WaveInEvent and its microphone
   list make, which Mono on Linux lacks; mapped by the <dllmap> in stubs/app.config,
   written as NAudio.WinMM.dll.config. A plain stand-in: the sound card is not rebuilt. The speakers and the
   microphones are the speaker and microphone lines of the device file (devices.h); without such a
   line opening fails with MMSYSERR_BADDEVICEID, as on a machine without that device, and device -1
   (WAVE_MAPPER) is the first one. It plays nothing and records silence: a buffer written for output
   is done at once, and a buffer added for input is done at once, filled with silence. The event
   NAudio passes for CALLBACK_EVENT is a Mono wait handle, which is not signalled from here:
   WaveOutEvent takes its done buffers when its wait of DesiredLatency runs out, so playback keeps
   about real time, and WaveInEvent takes the recorded ones when StopRecording wakes it. */
#include "devices.h"
#include <stdlib.h>
#include <string.h>

enum { NOERROR = 0, BADDEVICEID = 2, NOMEM = 7 };
enum { DONE = 1, PREPARED = 2, INQUEUE = 0x10 };

/* WAVEHDR. NAudio's WaveHeader is a blittable class, which Mono passes as a pointer to the object
   itself, so the flags set here are the ones NAudio reads. */
typedef struct { unsigned char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } header;
/* WAVEFORMATEX, as far as it is read. */
typedef struct { uint16_t tag, channels; uint32_t rate, bytes_per_second; uint16_t align, bits; } format;
/* WAVEINCAPS2A: NAudio declares WAVEINCAPS2 with CharSet.Auto, which Mono here marshals as Ansi,
   that is UTF-8 bytes, and binds as waveInGetDevCaps. Only the name is known; the rest stays 0. */
typedef struct { uint16_t manufacturer, product; uint32_t version; char name[32]; uint32_t formats; uint16_t channels, reserved; unsigned char guids[48]; } in_caps;
/* An open device: the byte its silence is made of. */
typedef struct { unsigned char silence; } device;

static int count(const char *kind)
{
    char name[4096];
    int n = 0;
    while (device_line(kind, n, 0, NULL, name, sizeof name)) n++;
    return n;
}

static int open_device(const char *kind, device **handle, intptr_t id, const format *wave)
{
    if (id == -1) id = 0;
    if (id < 0 || id >= count(kind)) return BADDEVICEID;
    if (!(*handle = malloc(sizeof(device)))) return NOMEM;
    (*handle)->silence = wave->bits == 8 ? 0x80 : 0;
    return NOERROR;
}

static int prepare(header *h, int on)
{
    h->flags = on ? h->flags | PREPARED : h->flags & ~PREPARED;
    return NOERROR;
}

/* Output: the buffer is played at once, into nothing. Input (a device given): it is recorded at
   once, as silence. */
static int done(device *input, header *h)
{
    if (input) {
        memset(h->data, input->silence, h->length);
        h->recorded = h->length;
    }
    h->flags = (h->flags & ~INQUEUE) | DONE;
    return NOERROR;
}

static int close_device(device *handle)
{
    free(handle);
    return NOERROR;
}

int waveOutOpen(device **handle, intptr_t id, const format *wave, uintptr_t callback, uintptr_t instance, uint32_t flags) { return open_device("speaker", handle, id, wave); }
int waveOutPrepareHeader(device *handle, header *h, uint32_t size) { return prepare(h, 1); }
int waveOutUnprepareHeader(device *handle, header *h, uint32_t size) { return prepare(h, 0); }
int waveOutWrite(device *handle, header *h, uint32_t size) { return done(NULL, h); }
/* Nothing is ever left in the queue to return. */
int waveOutReset(device *handle) { return NOERROR; }
int waveOutClose(device *handle) { return close_device(handle); }

uint32_t waveInGetNumDevs(void) { return count("microphone"); }

int waveInGetDevCaps(intptr_t id, in_caps *caps, uint32_t size)
{
    char name[4096];
    in_caps found = { 0 };
    size_t n;
    if (id == -1) id = 0;
    if (id < 0 || !device_line("microphone", (int)id, 0, NULL, name, sizeof name)) return BADDEVICEID;
    /* A longer name is cut, as Windows cuts it, but not inside a character. */
    n = strlen(name);
    if (n >= sizeof found.name)
        for (n = sizeof found.name - 1; n && (name[n] & 0xC0) == 0x80; n--);
    memcpy(found.name, name, n);
    memcpy(caps, &found, size < sizeof found ? size : sizeof found);
    return NOERROR;
}

int waveInOpen(device **handle, intptr_t id, const format *wave, uintptr_t callback, uintptr_t instance, uint32_t flags) { return open_device("microphone", handle, id, wave); }
int waveInPrepareHeader(device *handle, header *h, uint32_t size) { return prepare(h, 1); }
int waveInUnprepareHeader(device *handle, header *h, uint32_t size) { return prepare(h, 0); }
int waveInAddBuffer(device *handle, header *h, uint32_t size) { return done(handle, h); }
/* Buffers are recorded as they are added, so starting, stopping and resetting change nothing. */
int waveInStart(device *handle) { return NOERROR; }
int waveInStop(device *handle) { return NOERROR; }
int waveInReset(device *handle) { return NOERROR; }
int waveInClose(device *handle) { return close_device(handle); }
