/*
 * Stand-in for Windows' winmm.dll, built with gcc into libwinmm.so so that TorviTia and MidiAPIs
 * run under Mono off Windows. It never goes into a Windows build.
 *
 * MIDI ports: named by WINMM_MIDI_PORTS, separated by ';' (unset: a stock Windows machine with one
 * virtual cable; empty: no ports). Each name is one output port and one input port with the same
 * number, and what output port N receives reaches input port N when that is open and started.
 * What an output port receives, and its open, reset and close, go one line each into the file
 * named by WINMM_MIDI_LOG, when set.
 * A long message is logged and looped back at once, but its header is marked done on a thread of
 * its own once its bytes would have crossed a MIDI cable, as a device's driver does after
 * midiOutLongMsg has returned.
 * Multimedia timer: timeSetEvent runs its handler on a thread of its own.
 * As in winmm.dll, the caps functions are exported in their wide form (midiOutGetDevCapsW).
 * Structs are laid out as MidiAPI.cs declares them.
 */
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11
#define MIDIERR_UNPREPARED 64
#define TIMERR_NOCANDO 97
#define MHDR_DONE 1
#define MHDR_PREPARED 2
#define CALLBACK_TYPEMASK 0x00070000
#define CALLBACK_FUNCTION 0x00030000
#define MIM_DATA 0x3C3
#define MIM_LONGDATA 0x3C4
#define TIME_PERIODIC 1

#define DEFAULT_PORTS "Microsoft GS Wavetable Synth;Loopback MIDI"
#define MAXPORTS 32
#define MAXPNAMELEN 32
#define MAXQUEUE 16
/* The maker id, product id and driver version (1.0) of every port. */
#define PORT_MID 0x00FF
#define PORT_PID 0x0001
#define PORT_VERSION 0x0100

typedef struct
{
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    uint16_t szPname[MAXPNAMELEN];
    uint16_t wTechnology, wVoices, wNotes, wChannelMask;
    uint32_t dwSupport;
} MIDIOUTCAPS;

typedef struct
{
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    uint16_t szPname[MAXPNAMELEN];
    uint32_t dwSupport;
} MIDIINCAPS;

typedef struct
{
    unsigned char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, lpNext, reserved, dwOffset;
    uintptr_t dwReserved[8];
} MIDIHDR;

typedef void (*MIDICALLBACK)(void *handle, uint32_t msg, uintptr_t instance, uintptr_t param1, uintptr_t param2);
typedef void (*TIMECALLBACK)(uint32_t id, uint32_t msg, uintptr_t user, uintptr_t dw1, uintptr_t dw2);

struct out_port { int open; };
struct in_port
{
    int open, started;
    MIDICALLBACK callback;
    uintptr_t instance;
    struct timespec start;
    MIDIHDR *queue[MAXQUEUE];
    int queued;
};
struct timer
{
    uint32_t id, delay, periodic;
    TIMECALLBACK handler;
    uintptr_t user;
    int killed;
    struct timer *next;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct out_port out_ports[MAXPORTS];
static struct in_port in_ports[MAXPORTS];
static struct timer *timers;
static uint32_t last_timer_id;

/* Copies the UTF-8 name of port id into name; returns 0 when id is past the list. */
static int port_name(uint32_t id, char *name, size_t size)
{
    const char *p = getenv("WINMM_MIDI_PORTS");
    if (!p) p = DEFAULT_PORTS;
    if (!*p || id >= MAXPORTS) return 0;
    for (; id > 0; id--)
    {
        p = strchr(p, ';');
        if (!p) return 0;
        p++;
    }
    size_t len = strcspn(p, ";");
    if (len >= size) len = size - 1;
    memcpy(name, p, len);
    name[len] = 0;
    return 1;
}

static uint32_t port_count(void)
{
    char name[4 * MAXPNAMELEN];
    uint32_t n = 0;
    while (port_name(n, name, sizeof name)) n++;
    return n;
}

/* Fills the fields that MIDIOUTCAPS and MIDIINCAPS share; the name goes in as UTF-16. */
static uint32_t fill_caps(uint32_t id, MIDIINCAPS *caps)
{
    char name[4 * MAXPNAMELEN];
    if (!port_name(id, name, sizeof name)) return MMSYSERR_BADDEVICEID;
    caps->wMid = PORT_MID;
    caps->wPid = PORT_PID;
    caps->vDriverVersion = PORT_VERSION;
    const unsigned char *s = (const unsigned char *)name;
    int n = 0;
    while (*s && n < MAXPNAMELEN - 2)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more > 0 && (*s & 0xC0) == 0x80; more--) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            caps->szPname[n++] = 0xD800 | ((c - 0x10000) >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        caps->szPname[n++] = c;
    }
    caps->szPname[n] = 0;
    return MMSYSERR_NOERROR;
}

/* Appends "name: word" or "name: XX XX .." for port id to the WINMM_MIDI_LOG file. */
static void log_port(uint32_t id, const char *word, const unsigned char *data, uint32_t len)
{
    const char *path = getenv("WINMM_MIDI_LOG");
    char name[4 * MAXPNAMELEN];
    if (!path || !port_name(id, name, sizeof name)) return;
    pthread_mutex_lock(&lock);
    FILE *f = fopen(path, "a");
    if (f)
    {
        fprintf(f, "%s:", name);
        if (word) fprintf(f, " %s", word);
        for (uint32_t i = 0; i < len; i++) fprintf(f, " %02X", data[i]);
        fputc('\n', f);
        fclose(f);
    }
    pthread_mutex_unlock(&lock);
}

static int out_id(void *handle)
{
    struct out_port *p = handle;
    if (p < out_ports || p >= out_ports + MAXPORTS || !p->open) return -1;
    return (int)(p - out_ports);
}

static struct in_port *in_port(void *handle)
{
    struct in_port *p = handle;
    if (p < in_ports || p >= in_ports + MAXPORTS || !p->open) return NULL;
    return p;
}

static uint32_t elapsed_ms(const struct in_port *in)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)((now.tv_sec - in->start.tv_sec) * 1000 + (now.tv_nsec - in->start.tv_nsec) / 1000000);
}

/* Hands a header back to the input callback as MIM_LONGDATA. */
static void give_back(struct in_port *in, MIDIHDR *hdr, const unsigned char *data, uint32_t len)
{
    if (len > hdr->dwBufferLength) len = hdr->dwBufferLength;
    if (len) memcpy(hdr->lpData, data, len);
    hdr->dwBytesRecorded = len;
    hdr->dwFlags |= MHDR_DONE;
    if (in->callback) in->callback(in, MIM_LONGDATA, in->instance, (uintptr_t)hdr, elapsed_ms(in));
}

/* The loopback: a message sent to output port id reaches input port id when it is started. */
static void loop_back(uint32_t id, uint32_t msg, const unsigned char *data, uint32_t len)
{
    struct in_port *in = &in_ports[id];
    MIDIHDR *hdr = NULL;
    pthread_mutex_lock(&lock);
    int live = in->open && in->started;
    if (live && data && in->queued)
    {
        hdr = in->queue[0];
        memmove(in->queue, in->queue + 1, --in->queued * sizeof in->queue[0]);
    }
    pthread_mutex_unlock(&lock);
    if (hdr)
        give_back(in, hdr, data, len);
    else if (live && !data && in->callback)
        in->callback(in, MIM_DATA, in->instance, msg, elapsed_ms(in));
}

//---------------------------------
//  MIDI out
//---------------------------------

uint32_t midiOutGetNumDevs(void)
{
    return port_count();
}

uint32_t midiOutGetDevCapsW(uint32_t id, MIDIOUTCAPS *caps, uint32_t size)
{
    (void)size;
    MIDIINCAPS in = { 0 };
    uint32_t res = fill_caps(id, &in);
    if (res != MMSYSERR_NOERROR) return res;
    memset(caps, 0, sizeof *caps);
    memcpy(caps, &in, offsetof(MIDIINCAPS, dwSupport));
    return MMSYSERR_NOERROR;
}

uint32_t midiOutOpen(void **handle, uint32_t id, void *callback, uintptr_t instance, uint32_t flags)
{
    (void)callback; (void)instance; (void)flags;
    if (id >= port_count()) return MMSYSERR_BADDEVICEID;
    out_ports[id].open = 1;
    *handle = &out_ports[id];
    log_port(id, "open", NULL, 0);
    return MMSYSERR_NOERROR;
}

uint32_t midiOutReset(void *handle)
{
    int id = out_id(handle);
    if (id < 0) return MMSYSERR_INVALHANDLE;
    log_port(id, "reset", NULL, 0);
    return MMSYSERR_NOERROR;
}

uint32_t midiOutClose(void *handle)
{
    int id = out_id(handle);
    if (id < 0) return MMSYSERR_INVALHANDLE;
    out_ports[id].open = 0;
    log_port(id, "close", NULL, 0);
    return MMSYSERR_NOERROR;
}

uint32_t midiOutShortMsg(void *handle, uint32_t msg)
{
    int id = out_id(handle);
    if (id < 0) return MMSYSERR_INVALHANDLE;
    unsigned char bytes[3] = { msg & 0xFF, (msg >> 8) & 0xFF, (msg >> 16) & 0xFF };
    uint32_t len = (bytes[0] & 0xE0) == 0xC0 || bytes[0] == 0xF1 || bytes[0] == 0xF3 ? 2
                 : bytes[0] >= 0xF4 ? 1 : 3;
    log_port(id, NULL, bytes, len);
    loop_back(id, msg, NULL, 0);
    return MMSYSERR_NOERROR;
}

uint32_t midiOutPrepareHeader(void *handle, MIDIHDR *hdr, uint32_t size)
{
    (void)size;
    if (out_id(handle) < 0) return MMSYSERR_INVALHANDLE;
    hdr->dwFlags = (hdr->dwFlags | MHDR_PREPARED) & ~MHDR_DONE;
    return MMSYSERR_NOERROR;
}

/* Marks a long message's header done after 320 us a byte, the time it takes at 31250 baud. */
static void *long_msg_done(void *arg)
{
    MIDIHDR *hdr = arg;
    uint64_t ns = (uint64_t)hdr->dwBufferLength * 320000;
    struct timespec wire = { (time_t)(ns / 1000000000), (long)(ns % 1000000000) };
    nanosleep(&wire, NULL);
    __atomic_or_fetch(&hdr->dwFlags, MHDR_DONE, __ATOMIC_RELEASE);
    return NULL;
}

uint32_t midiOutLongMsg(void *handle, MIDIHDR *hdr, uint32_t size)
{
    (void)size;
    int id = out_id(handle);
    if (id < 0) return MMSYSERR_INVALHANDLE;
    if (!(hdr->dwFlags & MHDR_PREPARED)) return MIDIERR_UNPREPARED;
    log_port(id, NULL, hdr->lpData, hdr->dwBufferLength);
    loop_back(id, 0, hdr->lpData, hdr->dwBufferLength);
    pthread_t thread;
    if (pthread_create(&thread, NULL, long_msg_done, hdr) != 0) long_msg_done(hdr);
    else pthread_detach(thread);
    return MMSYSERR_NOERROR;
}

uint32_t midiOutUnprepareHeader(void *handle, MIDIHDR *hdr, uint32_t size)
{
    (void)size;
    if (out_id(handle) < 0) return MMSYSERR_INVALHANDLE;
    hdr->dwFlags &= ~(MHDR_PREPARED | MHDR_DONE);
    return MMSYSERR_NOERROR;
}

//---------------------------------
//  MIDI in
//---------------------------------

uint32_t midiInGetNumDevs(void)
{
    return port_count();
}

uint32_t midiInGetDevCapsW(uint32_t id, MIDIINCAPS *caps, uint32_t size)
{
    (void)size;
    memset(caps, 0, sizeof *caps);
    return fill_caps(id, caps);
}

uint32_t midiInOpen(void **handle, uint32_t id, MIDICALLBACK callback, uintptr_t instance, uint32_t flags)
{
    if (id >= port_count()) return MMSYSERR_BADDEVICEID;
    struct in_port *in = &in_ports[id];
    pthread_mutex_lock(&lock);
    in->callback = (flags & CALLBACK_TYPEMASK) == CALLBACK_FUNCTION ? callback : NULL;
    in->instance = instance;
    in->started = in->queued = 0;
    in->open = 1;
    pthread_mutex_unlock(&lock);
    *handle = in;
    return MMSYSERR_NOERROR;
}

uint32_t midiInStart(void *handle)
{
    struct in_port *in = in_port(handle);
    if (!in) return MMSYSERR_INVALHANDLE;
    clock_gettime(CLOCK_MONOTONIC, &in->start);
    in->started = 1;
    return MMSYSERR_NOERROR;
}

uint32_t midiInStop(void *handle)
{
    struct in_port *in = in_port(handle);
    if (!in) return MMSYSERR_INVALHANDLE;
    in->started = 0;
    return MMSYSERR_NOERROR;
}

/* Stops input and hands back every queued buffer with no data. */
uint32_t midiInReset(void *handle)
{
    struct in_port *in = in_port(handle);
    if (!in) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&lock);
    in->started = 0;
    MIDIHDR *queue[MAXQUEUE];
    int queued = in->queued;
    memcpy(queue, in->queue, sizeof queue);
    in->queued = 0;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < queued; i++) give_back(in, queue[i], NULL, 0);
    return MMSYSERR_NOERROR;
}

uint32_t midiInClose(void *handle)
{
    struct in_port *in = in_port(handle);
    if (!in) return MMSYSERR_INVALHANDLE;
    in->open = in->started = in->queued = 0;
    return MMSYSERR_NOERROR;
}

uint32_t midiInPrepareHeader(void *handle, MIDIHDR *hdr, uint32_t size)
{
    (void)size;
    if (!in_port(handle)) return MMSYSERR_INVALHANDLE;
    hdr->dwFlags = (hdr->dwFlags | MHDR_PREPARED) & ~MHDR_DONE;
    return MMSYSERR_NOERROR;
}

uint32_t midiInUnprepareHeader(void *handle, MIDIHDR *hdr, uint32_t size)
{
    (void)size;
    if (!in_port(handle)) return MMSYSERR_INVALHANDLE;
    if (!hdr) return MMSYSERR_INVALPARAM;
    hdr->dwFlags &= ~(MHDR_PREPARED | MHDR_DONE);
    return MMSYSERR_NOERROR;
}

/* Queues the header it is given; the loopback fills the first one queued. */
uint32_t midiInAddBuffer(void *handle, MIDIHDR *hdr, uint32_t size)
{
    (void)size;
    struct in_port *in = in_port(handle);
    if (!in) return MMSYSERR_INVALHANDLE;
    if (!(hdr->dwFlags & MHDR_PREPARED)) return MIDIERR_UNPREPARED;
    pthread_mutex_lock(&lock);
    uint32_t res = MMSYSERR_NOMEM;
    if (in->queued < MAXQUEUE)
    {
        hdr->dwFlags &= ~MHDR_DONE;
        hdr->dwBytesRecorded = 0;
        in->queue[in->queued++] = hdr;
        res = MMSYSERR_NOERROR;
    }
    pthread_mutex_unlock(&lock);
    return res;
}

//---------------------------------
//  multimedia timer
//---------------------------------

uint32_t timeBeginPeriod(uint32_t period)
{
    return period ? MMSYSERR_NOERROR : TIMERR_NOCANDO;
}

uint32_t timeEndPeriod(uint32_t period)
{
    return period ? MMSYSERR_NOERROR : TIMERR_NOCANDO;
}

static void *timer_thread(void *arg)
{
    struct timer *t = arg;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    while (1)
    {
        next.tv_nsec += (long)t->delay * 1000000;
        next.tv_sec += next.tv_nsec / 1000000000;
        next.tv_nsec %= 1000000000;
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        if (__atomic_load_n(&t->killed, __ATOMIC_ACQUIRE)) break;
        t->handler(t->id, 0, t->user, 0, 0);
        if (!t->periodic) break;
    }
    /* A timer that fired once, or was killed, leaves the list. */
    pthread_mutex_lock(&lock);
    for (struct timer **p = &timers; *p; p = &(*p)->next)
        if (*p == t) { *p = t->next; break; }
    pthread_mutex_unlock(&lock);
    free(t);
    return NULL;
}

uint32_t timeSetEvent(uint32_t delay, uint32_t resolution, TIMECALLBACK handler, uintptr_t user, uint32_t flags)
{
    (void)resolution;
    struct timer *t = calloc(1, sizeof *t);
    if (!t || !delay || !handler) { free(t); return 0; }
    t->delay = delay;
    t->periodic = flags & TIME_PERIODIC;
    t->handler = handler;
    t->user = user;
    pthread_mutex_lock(&lock);
    t->id = ++last_timer_id;
    t->next = timers;
    timers = t;
    pthread_t thread;
    pthread_attr_t attr;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    uint32_t id = t->id;
    if (pthread_create(&thread, &attr, timer_thread, t) != 0)
    {
        timers = t->next;
        free(t);
        id = 0;
    }
    pthread_mutex_unlock(&lock);
    pthread_attr_destroy(&attr);
    return id;
}

/* Marks the timer killed and returns at once; a callback in progress finishes on its own. */
uint32_t timeKillEvent(uint32_t id)
{
    uint32_t res = TIMERR_NOCANDO;
    pthread_mutex_lock(&lock);
    for (struct timer **p = &timers; *p; p = &(*p)->next)
        if ((*p)->id == id)
        {
            __atomic_store_n(&(*p)->killed, 1, __ATOMIC_RELEASE);
            *p = (*p)->next;
            res = MMSYSERR_NOERROR;
            break;
        }
    pthread_mutex_unlock(&lock);
    return res;
}
