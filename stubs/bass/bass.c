/*
 * Stand-in for the BASS audio libraries (libbass and its plug-ins), written from this program's
 * C# declarations (src/Models/Bass*.cs); decodes and encodes through libsndfile, plays on a null
 * device in real time.  This file is libbass.so: the channel table, decoding, the null output
 * device, syncs, FFT, the encoders behind libbassenc*.so and HTTP/ICY internet streams.
 *
 * - Streams read what libsndfile reads (WAV, AIFF, FLAC, Ogg Vorbis/Opus, MP3), as 16-bit PCM or
 *   32-bit float (BASS_SAMPLE_FLOAT); lengths/positions are bytes of that data.  Not supported:
 *   memory streams (mem=TRUE), the 'length' limit of StreamCreateFile, 8-bit and mono output
 *   (BASS_SAMPLE_8BITS/MONO are dropped from the flags), position modes other than bytes.
 *   As in BASS, creating a stream needs BASS_Init first (else BASS_ERROR_INIT), and BASS_Free
 *   frees every channel.  FFT requests on a decoding channel decode (consume) the frames analysed.
 * - One output device at a time (0 "No sound" or 1 "Default"), both silent: a thread advances
 *   every playing channel through its data at its own rate, so positions move in real time.
 * - Encoders write files through libsndfile: WAV (BASS_Encode_Start with BASS_ENCODE_PCM), FLAC,
 *   MP3, Ogg Vorbis, Ogg Opus.  Option strings are ignored; where the format refuses the
 *   channel's rate (Opus, MP3 above 48 kHz) the data is linearly resampled to 48000 Hz.
 * - Internet streams: plain http:// only (HTTP/1.0 GET with Icy-MetaData: 1, no redirects, no
 *   https); the body is not decoded, only counted as playing; ICY metadata is split out.
 * - Besides the BASS entry points the C# code calls, it exports bassstub_* helpers used by the
 *   plug-in stand-ins (plugins.c, cd.c) so that they share this channel table.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <math.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <sndfile.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
typedef uint32_t DWORD;
typedef uint64_t QWORD;
typedef int BOOL;
typedef void SYNCPROC(DWORD handle, DWORD channel, DWORD data, void *user);
typedef void DOWNLOADPROC(const void *buffer, DWORD length, void *user);

enum { E_FILEOPEN = 2, E_HANDLE = 5, E_POSITION = 7, E_INIT = 8, E_START = 9, E_SSL = 10,
       E_ALREADY = 14, E_ILLTYPE = 19, E_ILLPARAM = 20, E_DEVICE = 23, E_NOPLAY = 24,
       E_CREATE = 33, E_NOTAVAIL = 37, E_DECODE = 38, E_TIMEOUT = 40, E_FILEFORM = 41, E_ENDED = 45 };
enum { F_FLOAT = 0x100, F_AUTOFREE = 0x40000, F_DECODE = 0x200000, F_STATUS = 0x800000 };
enum { SYNC_END = 2, SYNC_META = 4, SYNC_FREE = 8 };
#define RING 32768 /* mono samples kept per channel for the FFT (up to BASS_DATA_FFT32768) */
#define MAXCH 512

typedef struct Enc { DWORD h; SNDFILE *sf; int rate, f32; double phase; struct Enc *next; float last[]; } Enc;
typedef struct { DWORD h, type; SYNCPROC *proc; void *user; } Sync;
typedef struct Chan {
    DWORD h, flags, ctype, origres; int freq, chans, fb, fd; /* fb = bytes per frame */
    SNDFILE *sf; QWORD len, pos, pos0; double t0; float bitrate, vol;
    int state, ended, url; /* state: 0 stopped, 1 playing, 3 paused */
    char *file; Enc *enc; Sync sync[64]; int nsync;
    /* internet stream */
    int sock, icy, metaint, mleft, mneed, mfill, closing, dl_on, dl_done, selffree, initn;
    DOWNLOADPROC *dlproc; void *dluser; char *hdr, *init; char meta[4096], mbuf[4096];
    unsigned rpos; float ring[RING];
} Chan;

typedef struct { SYNCPROC *p; DWORD h, ch, data; void *u; } Fire;
typedef struct { Fire f[64]; int n; } Fires;

static pthread_mutex_t L = PTHREAD_MUTEX_INITIALIZER;
static Chan *tab[MAXCH];
static DWORD nexth = 0x10001;          /* channels, syncs and encoders share one handle counter */
static int inited, started, curdev, devgen;
static float gvol = 1;
static __thread int err;

#define FAIL(e, r) do { err = (e); return (r); } while (0)
#define UFAIL(e, r) do { pthread_mutex_unlock(&L); FAIL(e, r); } while (0)
#define OK(r) do { err = 0; return (r); } while (0)
#define UOK(r) do { pthread_mutex_unlock(&L); OK(r); } while (0)

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }
static Chan *find(DWORD h) { for (int i = 0; i < MAXCH; i++) if (tab[i] && tab[i]->h == h) return tab[i]; return NULL; }
static Chan *lockfind(DWORD h) { pthread_mutex_lock(&L); Chan *c = find(h); if (!c) { pthread_mutex_unlock(&L); err = E_HANDLE; } return c; }
static void anchor(Chan *c) { c->t0 = now(); c->pos0 = c->pos; }

/* Syncs are gathered under the lock and called after it is released, so SYNCPROCs may call BASS. */
static void collect(Chan *c, DWORD type, DWORD data, Fires *fl)
{
    for (int i = 0; i < c->nsync;) {
        Sync *s = &c->sync[i];
        if ((s->type & 0x1fffffff) == type) {
            if (fl->n < 64) fl->f[fl->n++] = (Fire){ s->proc, s->h, c->h, data, s->user };
            if (s->type & 0x80000000) { *s = c->sync[--c->nsync]; continue; } /* BASS_SYNC_ONETIME */
        }
        i++;
    }
}
static void fire(Fires *fl) { for (int i = 0; i < fl->n; i++) fl->f[i].p(fl->f[i].h, fl->f[i].ch, fl->f[i].data, fl->f[i].u); }

/* ---- encoders ---- */
static void encfeed(Chan *c, Enc *e, void *buf, long n, int asf)
{
    int C = c->chans;
    if (e->rate == c->freq && (asf || !e->f32)) { if (asf) sf_writef_float(e->sf, buf, n); else sf_writef_short(e->sf, buf, n); return; }
    double step = (double)c->freq / e->rate;   /* linear resampling; in[0] is the previous block's last frame */
    float *in = malloc((n + 1) * C * 4), *out = malloc(((long)(n / step) + 2) * C * 4);
    long m = 0;
    memcpy(in, e->last, C * 4);
    for (long i = 0; i < n * C; i++) in[C + i] = asf ? ((float *)buf)[i] : ((short *)buf)[i] / 32768.f;
    if (e->rate == c->freq) sf_writef_float(e->sf, in + C, n);
    else {
        for (; e->phase < n; e->phase += step, m++) {
            long i = (long)e->phase; float fr = e->phase - i;
            for (int k = 0; k < C; k++) out[m * C + k] = in[i * C + k] + (in[(i + 1) * C + k] - in[i * C + k]) * fr;
        }
        e->phase -= n;
        memcpy(e->last, in + n * C, C * 4);
        sf_writef_float(e->sf, out, m);
    }
    free(in); free(out);
}

/* kind: 0 WAV (BASS_Encode_Start), 1 FLAC, 2 MP3, 3 Ogg Vorbis, 4 Ogg Opus */
EXPORT DWORD bassstub_enc_start(DWORD h, const char *file, int kind, DWORD flags)
{
    static const int fmt[] = { SF_FORMAT_WAV, SF_FORMAT_FLAC, SF_FORMAT_MPEG | SF_FORMAT_MPEG_LAYER_III,
                               SF_FORMAT_OGG | SF_FORMAT_VORBIS, SF_FORMAT_OGG | SF_FORMAT_OPUS };
    if (kind < 0 || kind > 4 || !file) FAIL(E_ILLPARAM, 0);
    if (kind == 0 && !(flags & 64)) FAIL(E_FILEOPEN, 0);   /* only BASS_ENCODE_PCM: no command-line encoders */
    Chan *c = lockfind(h);
    if (!c) return 0;
    if (!c->sf) UFAIL(E_NOTAVAIL, 0);                      /* internet streams are not decoded */
    int isf = c->flags & F_FLOAT;
    SF_INFO si = { .samplerate = c->freq, .channels = c->chans, .format = fmt[kind] };
    if (kind < 2) si.format |= isf ? (kind ? SF_FORMAT_PCM_24 : SF_FORMAT_FLOAT) : SF_FORMAT_PCM_16;
    SNDFILE *o = sf_open(file, SFM_WRITE, &si);
    if (!o) { si.samplerate = 48000; o = sf_open(file, SFM_WRITE, &si); }
    if (!o) UFAIL(E_CREATE, 0);
    sf_command(o, SFC_SET_CLIPPING, NULL, SF_TRUE);
    Enc *e = calloc(1, sizeof *e + c->chans * sizeof(float));
    e->h = nexth++; e->sf = o; e->rate = si.samplerate; e->phase = 1;
    e->f32 = kind == 2;   /* libsndfile 1.2's MP3 writer garbles 16-bit input (its PR #1106): feed floats */
    e->next = c->enc; c->enc = e;
    UOK(e->h);
}

/* h: a channel (stops all its encoders) or an encoder handle */
EXPORT BOOL bassstub_enc_stop(DWORD h)
{
    int found = 0;
    pthread_mutex_lock(&L);
    for (int i = 0; i < MAXCH; i++)
        for (Enc **p = tab[i] ? &tab[i]->enc : NULL; p && *p;) {
            Enc *e = *p;
            if (tab[i]->h == h || e->h == h) { *p = e->next; sf_close(e->sf); free(e); found = 1; }
            else p = &e->next;
        }
    if (!found) UFAIL(E_HANDLE, 0);
    UOK(1);
}

/* ---- decoding ---- */
static DWORD ctype_of(int f)
{
    int sub = f & SF_FORMAT_SUBMASK;
    switch (f & SF_FORMAT_TYPEMASK) {
    case SF_FORMAT_WAV: case SF_FORMAT_WAVEX: case SF_FORMAT_RF64: case SF_FORMAT_W64:
        return 0x40000 | (sub == SF_FORMAT_FLOAT || sub == SF_FORMAT_DOUBLE ? 0x10003 : sub == SF_FORMAT_ULAW ? 0x10007 :
                          sub == SF_FORMAT_ALAW ? 0x10006 : sub == SF_FORMAT_IMA_ADPCM ? 0x10011 :
                          sub == SF_FORMAT_MS_ADPCM ? 0x10002 : 0x10001);   /* BASS_CTYPE_STREAM_WAV_PCM etc. */
    case SF_FORMAT_AIFF: return 0x10006;
    case SF_FORMAT_FLAC: return 0x10900;
    case SF_FORMAT_OGG: return sub == SF_FORMAT_OPUS ? 0x11200 : 0x10002;
    case SF_FORMAT_MPEG: return sub == SF_FORMAT_MPEG_LAYER_I ? 0x10003 : sub == SF_FORMAT_MPEG_LAYER_II ? 0x10004 : 0x10005;
    default: return 0x10000;
    }
}

static int origres_of(int f)
{
    switch (f & SF_FORMAT_SUBMASK) {
    case SF_FORMAT_PCM_S8: case SF_FORMAT_PCM_U8: return 8;
    case SF_FORMAT_PCM_16: return 16;
    case SF_FORMAT_PCM_24: return 24;
    case SF_FORMAT_PCM_32: return 32;
    case SF_FORMAT_FLOAT: return 0x10000 | 32;   /* BASS_ORIGRES_FLOAT */
    case SF_FORMAT_DOUBLE: return 0x10000 | 64;
    default: return 0;
    }
}

/* Opens file into c (sf, format, length); returns 0 or a BASS error code. */
static int sfopen(Chan *c, const char *file, DWORD offset)
{
    SF_INFO si = { 0 };
    struct stat st;
    int fd = open(file, O_RDONLY);
    if (fd < 0) return E_FILEOPEN;
    if (offset) lseek(fd, offset, SEEK_SET);
    SNDFILE *sf = sf_open_fd(fd, SFM_READ, &si, 0);
    if (!sf || si.channels < 1 || si.samplerate < 1) { if (sf) sf_close(sf); close(fd); return E_FILEFORM; }
    if (c->sf) { sf_close(c->sf); close(c->fd); }
    c->sf = sf; c->fd = fd; c->freq = si.samplerate; c->chans = si.channels;
    c->fb = si.channels * (c->flags & F_FLOAT ? 4 : 2);
    c->len = (QWORD)si.frames * c->fb; c->pos = 0; c->ended = 0;
    if (c->ctype != 0x10200) c->ctype = ctype_of(si.format);
    c->origres = origres_of(si.format);
    fstat(fd, &st);
    c->bitrate = si.frames > 0 ? (st.st_size - offset) * 8.0 * si.samplerate / si.frames / 1000 : 0;
    free(c->file); c->file = strdup(file);
    anchor(c);
    return 0;
}

static Chan *newchan(DWORD flags)
{
    for (int i = 0; i < MAXCH; i++)
        if (!tab[i]) {
            Chan *c = tab[i] = calloc(1, sizeof *c);
            c->h = nexth++; c->flags = flags & ~3u; c->vol = 1; c->sock = -1; c->fd = -1; c->mneed = -1;
            return c;
        }
    return NULL;
}
static void unlink_chan(Chan *c) { for (int i = 0; i < MAXCH; i++) if (tab[i] == c) tab[i] = NULL; }

/* ctype: 0 = from the file, else forced (0x10200 for CD tracks) */
EXPORT DWORD bassstub_open(const char *file, DWORD offset, DWORD flags, DWORD ctype)
{
    pthread_mutex_lock(&L);
    if (!inited) UFAIL(E_INIT, 0);
    Chan *c = newchan(flags);
    if (!c) UFAIL(1, 0);
    c->ctype = ctype;
    int e = file ? sfopen(c, file, offset) : E_FILEOPEN;
    if (e) { unlink_chan(c); free(c->file); free(c); UFAIL(e, 0); }
    UOK(c->h);
}

/* Points a CD stream at another track file (BASS_CD_StreamSetTrack). */
EXPORT BOOL bassstub_reopen(DWORD h, const char *file)
{
    Chan *c = lockfind(h);
    if (!c) return 0;
    if (c->ctype != 0x10200) UFAIL(E_HANDLE, 0);
    int e = sfopen(c, file, 0);
    if (e) UFAIL(e, 0);
    UOK(1);
}

EXPORT void bassstub_seterr(int e) { err = e; }

EXPORT DWORD BASS_StreamCreateFile(BOOL mem, const char *file, DWORD offset, DWORD length, DWORD flags)
{
    (void)length;
    if (mem) FAIL(E_NOTAVAIL, 0);
    return bassstub_open(file, offset, flags, 0);
}

/* Reads up to n frames (16-bit or float) at the channel's position; feeds the FFT ring and encoders.
 * Always decodes to float: libsndfile does not scale float files read as 16-bit. */
static long rd(Chan *c, void *buf, long n, int asf)
{
    QWORD left = c->sf && c->pos < c->len ? (c->len - c->pos) / c->fb : 0;
    long C = c->chans;
    if ((QWORD)n > left) n = left;
    if (n <= 0) return 0;
    float *f = asf ? buf : malloc(n * C * sizeof(float));
    long got = sf_readf_float(c->sf, f, n);
    if (got < 0) got = 0;
    if (got < n) c->len = c->pos + (QWORD)got * c->fb;   /* shorter than announced: end here */
    c->pos += (QWORD)got * c->fb;
    for (long i = 0; !asf && i < got * C; i++) {
        float v = f[i] * 32768;
        ((short *)buf)[i] = v >= 32767 ? 32767 : v <= -32768 ? -32768 : (short)lrintf(v);
    }
    for (long i = 0; i < got; i++) {
        float m = 0;
        for (int k = 0; k < C; k++) m += f[i * C + k];
        c->ring[c->rpos++ & (RING - 1)] = m / C;
    }
    if (!asf) free(f);
    for (Enc *e = c->enc; e; e = e->next) encfeed(c, e, buf, got, asf);
    return got;
}

/* Removes c from the table and releases its decoder/encoders (lock held).  Returns 1 when the
 * caller must free the memory (after unlocking); 0 when the download thread will do it. */
static int freech(Chan *c, Fires *fl)
{
    unlink_chan(c);
    collect(c, SYNC_FREE, 0, fl);
    while (c->enc) { Enc *e = c->enc; c->enc = e->next; sf_close(e->sf); free(e); }
    if (c->sf) { sf_close(c->sf); close(c->fd); c->sf = NULL; }
    c->closing = 1;
    if (c->sock >= 0) shutdown(c->sock, SHUT_RDWR);
    if (c->dl_on && !c->dl_done) return !(c->selffree = 1);
    return 1;
}
static void freemem(Chan *c) { if (c->sock >= 0) close(c->sock); free(c->hdr); free(c->init); free(c->file); free(c); }

/* ---- the null output device ---- */
static void *devloop(void *arg)
{
    int gen = (int)(intptr_t)arg;
    static char tmp[65536];
    for (;;) {
        Fires fl = { .n = 0 };
        Chan *dead[MAXCH];
        int nd = 0;
        pthread_mutex_lock(&L);
        if (gen != devgen) { pthread_mutex_unlock(&L); return NULL; }
        double t = now();
        for (int i = 0; started && i < MAXCH; i++) {
            Chan *c = tab[i];
            if (!c || c->state != 1 || (c->flags & F_DECODE)) continue;
            QWORD target = c->pos0 + (QWORD)((t - c->t0) * c->freq) * c->fb;
            if (!c->sf) { c->pos = target; continue; }          /* internet stream: only counted */
            for (QWORD cap = sizeof tmp / c->fb, want; c->pos < target; ) {
                want = (target - c->pos) / c->fb;
                if (!want || !rd(c, tmp, want < cap ? want : cap, c->flags & F_FLOAT)) break;
            }
            if (c->pos >= c->len) {
                c->state = 0; c->ended = 1;
                collect(c, SYNC_END, 0, &fl);
                if ((c->flags & F_AUTOFREE) && freech(c, &fl)) dead[nd++] = c;
            }
        }
        pthread_mutex_unlock(&L);
        fire(&fl);
        for (int i = 0; i < nd; i++) freemem(dead[i]);
        usleep(10000);
    }
}

EXPORT DWORD BASS_Init(int device, DWORD freq, DWORD flags, DWORD win, void *dsguid)
{
    (void)freq; (void)flags; (void)win; (void)dsguid;
    if (device == -1) device = 1;
    if (device < 0 || device > 1) FAIL(E_DEVICE, 0);
    pthread_mutex_lock(&L);
    if (inited) UFAIL(E_ALREADY, 0);
    pthread_t t;
    pthread_attr_t a;
    pthread_attr_init(&a);
    pthread_attr_setdetachstate(&a, PTHREAD_CREATE_DETACHED);
    if (pthread_create(&t, &a, devloop, (void *)(intptr_t)++devgen)) UFAIL(E_DEVICE, 0);
    inited = started = 1; curdev = device;
    UOK(1);
}

EXPORT BOOL BASS_Free(void)
{
    Fires fl = { .n = 0 };
    Chan *dead[MAXCH];
    int nd = 0;
    pthread_mutex_lock(&L);
    if (!inited) UFAIL(E_INIT, 0);
    for (int i = 0; i < MAXCH; i++) { Chan *c = tab[i]; if (c && freech(c, &fl)) dead[nd++] = c; }
    inited = started = 0; devgen++;   /* the device thread sees the new generation and ends */
    pthread_mutex_unlock(&L);
    fire(&fl);
    for (int i = 0; i < nd; i++) freemem(dead[i]);
    OK(1);
}

EXPORT BOOL BASS_Start(void)
{
    pthread_mutex_lock(&L);
    if (!inited) UFAIL(E_INIT, 0);
    if (!started) for (int i = 0; i < MAXCH; i++) if (tab[i]) anchor(tab[i]);
    started = 1;
    UOK(1);
}

EXPORT BOOL BASS_Stop(void)
{
    pthread_mutex_lock(&L);
    if (!inited) UFAIL(E_INIT, 0);
    started = 0;
    UOK(1);
}

typedef struct { const char *name, *driver; DWORD flags; } DEVINFO;
EXPORT BOOL BASS_GetDeviceInfo(DWORD device, DEVINFO *info)
{
    if (device > 1) FAIL(E_DEVICE, 0);
    info->name = device ? "Default" : "No sound";
    info->driver = device ? "default" : NULL;
    info->flags = 1 | (device ? 2 : 0) | (inited && curdev == (int)device ? 4 : 0);  /* ENABLED|DEFAULT|INIT */
    OK(1);
}

EXPORT float BASS_GetVolume(void) { if (!inited) FAIL(E_INIT, -1); OK(gvol); }
EXPORT BOOL BASS_SetVolume(float v)
{
    if (!inited) FAIL(E_INIT, 0);
    if (!(v >= 0 && v <= 1)) FAIL(E_ILLPARAM, 0);
    gvol = v;
    OK(1);
}

EXPORT int BASS_ErrorGetCode(void) { return err; }

/* ---- channels ---- */
EXPORT BOOL BASS_ChannelPlay(DWORD h, BOOL restart)
{
    Chan *c = lockfind(h);
    if (!c) return 0;
    if (c->flags & F_DECODE) UFAIL(E_DECODE, 0);
    if (!started) UFAIL(E_START, 0);
    if (c->sf && (restart || c->ended || c->pos >= c->len)) { sf_seek(c->sf, 0, SEEK_SET); c->pos = 0; c->ended = 0; }
    anchor(c);
    c->state = 1;
    UOK(1);
}

EXPORT BOOL BASS_ChannelPause(DWORD h)
{
    Chan *c = lockfind(h);
    if (!c) return 0;
    if (c->flags & F_DECODE) UFAIL(E_DECODE, 0);
    if (c->state != 1) UFAIL(c->state == 3 ? E_ALREADY : E_NOPLAY, 0);
    c->state = 3;
    UOK(1);
}

EXPORT BOOL BASS_ChannelStop(DWORD h)
{
    Fires fl = { .n = 0 };
    Chan *c = lockfind(h);
    if (!c) return 0;
    int dead = 0;
    c->state = 0;
    if (c->flags & F_DECODE) c->ended = 1;
    if (c->url) { c->closing = 1; if (c->sock >= 0) shutdown(c->sock, SHUT_RDWR); }
    if (c->flags & F_AUTOFREE) dead = freech(c, &fl);
    pthread_mutex_unlock(&L);
    fire(&fl);
    if (dead) freemem(c);
    OK(1);
}

EXPORT BOOL BASS_StreamFree(DWORD h)
{
    Fires fl = { .n = 0 };
    Chan *c = lockfind(h);
    if (!c) return 0;
    int dead = freech(c, &fl);
    pthread_mutex_unlock(&L);
    fire(&fl);
    if (dead) freemem(c);
    OK(1);
}

EXPORT DWORD BASS_ChannelIsActive(DWORD h)
{
    Chan *c = lockfind(h);
    if (!c) return 0;
    DWORD r = c->flags & F_DECODE ? !c->ended && c->pos < c->len : c->state == 1 && !started ? 3 : c->state;
    UOK(r);
}

EXPORT DWORD BASS_ChannelSetSync(DWORD h, DWORD type, DWORD param, SYNCPROC *proc, void *user)
{
    (void)param;
    Chan *c = lockfind(h);
    if (!c) return 0;
    if (!proc || c->nsync == 64) UFAIL(E_ILLPARAM, 0);
    Sync *s = &c->sync[c->nsync++];
    *s = (Sync){ nexth++, type, proc, user };
    UOK(s->h);
}

EXPORT QWORD BASS_ChannelGetLength(DWORD h, DWORD mode)
{
    Chan *c = lockfind(h);
    if (!c) return (QWORD)-1;
    if (mode != 0 || c->url) UFAIL(E_NOTAVAIL, (QWORD)-1);
    UOK(c->len);
}

EXPORT QWORD BASS_ChannelGetPosition(DWORD h, DWORD mode)
{
    Chan *c = lockfind(h);
    if (!c) return (QWORD)-1;
    if (mode != 0) UFAIL(E_NOTAVAIL, (QWORD)-1);
    UOK(c->pos);
}

EXPORT BOOL BASS_ChannelSetPosition(DWORD h, QWORD pos, DWORD mode)
{
    Chan *c = lockfind(h);
    if (!c) return 0;
    if (mode != 0 || !c->sf) UFAIL(E_NOTAVAIL, 0);
    if (pos >= c->len || sf_seek(c->sf, pos / c->fb, SEEK_SET) < 0) UFAIL(E_POSITION, 0);
    c->pos = pos / c->fb * c->fb; c->ended = 0;
    anchor(c);
    UOK(1);
}

EXPORT QWORD BASS_ChannelSeconds2Bytes(DWORD h, double secs)
{
    Chan *c = lockfind(h);
    if (!c) return (QWORD)-1;
    UOK(secs > 0 ? (QWORD)(secs * c->freq) * c->fb : 0);
}

EXPORT double BASS_ChannelBytes2Seconds(DWORD h, QWORD pos)
{
    Chan *c = lockfind(h);
    if (!c) return -1;
    UOK((double)pos / c->fb / c->freq);
}

typedef struct { DWORD freq, chans, flags, ctype, origres, plugin, sample; const char *filename; } CHANINFO;
EXPORT BOOL BASS_ChannelGetInfo(DWORD h, CHANINFO *info)
{
    Chan *c = lockfind(h);
    if (!c) return 0;
    *info = (CHANINFO){ c->freq, c->chans, c->flags, c->ctype, c->origres, 0, 0, c->file };
    UOK(1);
}

EXPORT BOOL BASS_ChannelGetAttribute(DWORD h, DWORD attrib, float *value)
{
    Chan *c = lockfind(h);
    if (!c) return 0;
    switch (attrib) {
    case 1: *value = c->freq; break;       /* BASS_ATTRIB_FREQ */
    case 2: *value = c->vol; break;        /* BASS_ATTRIB_VOL */
    case 12: *value = c->bitrate; break;   /* BASS_ATTRIB_BITRATE, kbps */
    default: UFAIL(E_ILLTYPE, 0);
    }
    UOK(1);
}

EXPORT BOOL BASS_ChannelSetAttribute(DWORD h, DWORD attrib, float value)
{
    Chan *c = lockfind(h);
    if (!c) return 0;
    if (attrib != 2) UFAIL(E_ILLTYPE, 0);
    c->vol = value;
    UOK(1);
}

EXPORT const char *BASS_ChannelGetTags(DWORD h, DWORD tags)
{
    Chan *c = lockfind(h);
    if (!c) return NULL;
    const char *r = NULL;
    if (tags == 3 || tags == 4) r = c->hdr && c->icy == (tags == 4) ? c->hdr : NULL;  /* BASS_TAG_HTTP / ICY */
    else if (tags == 5) r = c->meta[0] ? c->meta : NULL;                             /* BASS_TAG_META */
    if (!r) UFAIL(E_NOTAVAIL, NULL);
    UOK(r);
}

/* FFT magnitudes of the last n mono frames (Hann window), scaled so a full-scale sine gives ~1. */
static void fftmag(Chan *c, int n, float *out)
{
    float *re = malloc(n * 2 * sizeof(float)), *im = re + n;
    for (int i = 0; i < n; i++) {
        re[i] = c->ring[(c->rpos - n + i) & (RING - 1)] * 0.5f * (1 - cosf(2 * (float)M_PI * i / n));
        im[i] = 0;
    }
    for (int i = 1, j = 0; i < n; i++) {   /* bit-reversal permutation */
        int bit = n >> 1;
        for (; j & bit; bit >>= 1) j ^= bit;
        j ^= bit;
        if (i < j) { float t = re[i]; re[i] = re[j]; re[j] = t; }
    }
    for (int len = 2; len <= n; len <<= 1)
        for (int k = 0; k < len / 2; k++) {
            float wr = cosf(-2 * (float)M_PI * k / len), wi = sinf(-2 * (float)M_PI * k / len);
            for (int i = k; i < n; i += len) {
                int j = i + len / 2;
                float xr = re[j] * wr - im[j] * wi, xi = re[j] * wi + im[j] * wr;
                re[j] = re[i] - xr; im[j] = im[i] - xi; re[i] += xr; im[i] += xi;
            }
        }
    for (int k = 0; k < n / 2; k++) out[k] = sqrtf(re[k] * re[k] + im[k] * im[k]) * 4 / n;
    free(re);
}

EXPORT int BASS_ChannelGetData(DWORD h, void *buf, QWORD length)
{
    Fires fl = { .n = 0 };
    DWORD l = (DWORD)length;
    Chan *c = lockfind(h);
    if (!c) return -1;
    if (!c->sf) UFAIL(E_NOTAVAIL, -1);
    int dec = c->flags & F_DECODE, r;
    if (l & 0x80000000) {                               /* BASS_DATA_FFTxxx */
        int n = 256 << (l & 7);
        if (dec) {                                      /* a decoding channel decodes the frames it analyses */
            long want = n, got;
            char *tmp = malloc((size_t)n * c->fb);
            while (want > 0 && (got = rd(c, tmp, want, c->flags & F_FLOAT)) > 0) want -= got;
            free(tmp);
            if (want == n) UFAIL(E_ENDED, -1);
        }
        fftmag(c, n, buf);
        r = n * c->fb;
    } else {
        if (!dec) UFAIL(E_NOTAVAIL, -1);                /* sample data of playing channels: not kept */
        int asf = (l & 0x40000000) || (c->flags & F_FLOAT);   /* BASS_DATA_FLOAT */
        long ofb = c->chans * (asf ? 4 : 2), want = (l & 0x0fffffff) / ofb, n = 0, got;
        if (c->ended || c->pos >= c->len) { c->ended = 1; UFAIL(E_ENDED, -1); }
        while (n < want && (got = rd(c, (char *)buf + n * ofb, want - n, asf)) > 0) n += got;
        r = n * ofb;
    }
    if (dec && !c->ended && c->pos >= c->len) { c->ended = 1; collect(c, SYNC_END, 0, &fl); }
    pthread_mutex_unlock(&L);
    fire(&fl);
    OK(r);
}

/* ---- internet streams ---- */
/* Takes the ICY metadata out of a received block (audio is compacted to the front of b), keeps
 * the latest in c->meta and gathers META syncs.  Returns the audio byte count.  Lock held. */
static int icybody(Chan *c, char *b, int n, Fires *fl)
{
    int w = 0;
    for (int i = 0; i < n;) {
        if (!c->metaint || c->mleft > 0) {
            int k = c->metaint && c->mleft < n - i ? c->mleft : n - i;
            memmove(b + w, b + i, k); w += k; i += k;
            if (c->metaint) c->mleft -= k;
        } else if (c->mneed < 0) {
            c->mneed = (unsigned char)b[i++] * 16; c->mfill = 0;
            if (!c->mneed) { c->mneed = -1; c->mleft = c->metaint; }
        } else {
            int k = c->mneed - c->mfill < n - i ? c->mneed - c->mfill : n - i;
            memcpy(c->mbuf + c->mfill, b + i, k); c->mfill += k; i += k;
            if (c->mfill == c->mneed) {
                c->mbuf[c->mfill] = 0;
                strcpy(c->meta, c->mbuf);
                collect(c, SYNC_META, 0, fl);
                c->mneed = -1; c->mleft = c->metaint;
            }
        }
    }
    return w;
}

static void *download(void *arg)
{
    Chan *c = arg;
    char buf[16384];
    for (int first = 1;; first = 0) {
        int n = first ? c->initn : (int)recv(c->sock, buf, sizeof buf, 0);
        if (first) memcpy(buf, c->init, n);
        else if (n <= 0) break;
        Fires fl = { .n = 0 };
        pthread_mutex_lock(&L);
        if (c->closing) { pthread_mutex_unlock(&L); break; }
        n = icybody(c, buf, n, &fl);
        pthread_mutex_unlock(&L);
        if (n && c->dlproc) c->dlproc(buf, n, c->dluser);
        fire(&fl);
    }
    Fires fl = { .n = 0 };
    pthread_mutex_lock(&L);
    int closing = c->closing;
    pthread_mutex_unlock(&L);
    if (!closing && c->dlproc) c->dlproc(NULL, 0, c->dluser);   /* the download has ended */
    pthread_mutex_lock(&L);
    if (!c->closing) {
        c->state = 0; c->ended = 1;
        collect(c, SYNC_END, 0, &fl);
        if (c->flags & F_AUTOFREE) freech(c, &fl);
    }
    int mine = c->selffree;
    c->dl_done = 1;
    pthread_mutex_unlock(&L);
    fire(&fl);
    if (mine) freemem(c);
    return NULL;
}

static int dial(const char *host, const char *port, int *e)
{
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *ai, *p;
    int s = -1;
    *e = E_FILEOPEN;
    if (getaddrinfo(host, port, &hints, &ai)) return -1;
    for (p = ai; p; p = p->ai_next) {
        if ((s = socket(p->ai_family, SOCK_STREAM, 0)) < 0) continue;
        fcntl(s, F_SETFL, O_NONBLOCK);
        int r = connect(s, p->ai_addr, p->ai_addrlen);
        if (r < 0 && errno == EINPROGRESS) {
            struct pollfd pf = { s, POLLOUT, 0 };
            int so = 0;
            socklen_t sl = sizeof so;
            if (poll(&pf, 1, 5000) == 0) { *e = E_TIMEOUT; r = -1; }
            else r = getsockopt(s, SOL_SOCKET, SO_ERROR, &so, &sl) || so ? -1 : 0;
        }
        if (r == 0) { fcntl(s, F_SETFL, 0); break; }
        close(s); s = -1;
    }
    freeaddrinfo(ai);
    return s;
}

EXPORT DWORD BASS_StreamCreateURL(const char *url, DWORD offset, DWORD flags, DOWNLOADPROC *proc, void *user)
{
    char host[256], port[8] = "80", req[4096], hb[16385];
    const char *p, *path;
    if (!inited) FAIL(E_INIT, 0);
    if (!url) FAIL(E_FILEOPEN, 0);
    if (!strncasecmp(url, "https://", 8)) FAIL(E_SSL, 0);
    if (strncasecmp(url, "http://", 7)) FAIL(E_FILEOPEN, 0);
    p = url + 7;
    path = p + strcspn(p, "/?#");
    size_t hl = strcspn(p, ":/?#");
    if (hl >= sizeof host || hl == 0) FAIL(E_FILEOPEN, 0);
    memcpy(host, p, hl); host[hl] = 0;
    if (p[hl] == ':') snprintf(port, sizeof port, "%d", atoi(p + hl + 1));
    int e, s = dial(host, port, &e);
    if (s < 0) FAIL(e, 0);
    struct timeval tv = { 5, 0 };
    setsockopt(s, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    int rl = snprintf(req, sizeof req, "GET %s%s HTTP/1.0\r\nHost: %s%s%s\r\nUser-Agent: BASS/2.4 (JalnoVan stand-in)\r\n"
                      "Accept: */*\r\nIcy-MetaData: 1\r\n", *path == '/' ? "" : "/", path, host,
                      strcmp(port, "80") ? ":" : "", strcmp(port, "80") ? port : "");
    if (offset) rl += snprintf(req + rl, sizeof req - rl, "Range: bytes=%u-\r\n", offset);
    rl += snprintf(req + rl, sizeof req - rl, "\r\n");
    if (send(s, req, rl, MSG_NOSIGNAL) != rl) { close(s); FAIL(E_FILEOPEN, 0); }
    int got = 0, hlen = 0;
    while (got < (int)sizeof hb - 1) {   /* read the response header */
        int n = (int)recv(s, hb + got, sizeof hb - 1 - got, 0);
        if (n <= 0) { close(s); FAIL(n < 0 && (errno == EAGAIN || errno == EWOULDBLOCK) ? E_TIMEOUT : E_FILEOPEN, 0); }
        got += n;
        char *end = memmem(hb, got, "\r\n\r\n", 4), *end2 = memmem(hb, got, "\n\n", 2);
        if (end2 && (!end || end2 < end)) { hlen = end2 - hb + 2; break; }
        if (end) { hlen = end - hb + 4; break; }
    }
    const char *sp = memchr(hb, ' ', hlen);
    int code = sp ? atoi(sp + 1) : 0;
    if (!hlen || code < 200 || code > 299) { close(s); FAIL(E_FILEOPEN, 0); }
    tv.tv_sec = 0;
    setsockopt(s, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);

    char *hdr = malloc(hlen + 2), *q = hdr;   /* header lines as NUL-terminated strings, then "" */
    int metaint = 0, ogg = 0;
    float br = 0;
    for (char *line = hb; line < hb + hlen;) {
        char *nl = memchr(line, '\n', hb + hlen - line);
        int ll = (int)(nl - line);
        if (ll && line[ll - 1] == '\r') ll--;
        if (ll) {
            memcpy(q, line, ll); q[ll] = 0;
            if (!strncasecmp(q, "icy-metaint:", 12)) metaint = atoi(q + 12);
            if (!strncasecmp(q, "icy-br:", 7)) br = atof(q + 7);
            if (!strncasecmp(q, "content-type:", 13) && strcasestr(q, "ogg")) ogg = 1;
            q += ll + 1;
        }
        line = nl + 1;
    }
    *q = 0;

    pthread_mutex_lock(&L);
    Chan *c = inited ? newchan(flags) : NULL;
    if (!c) { free(hdr); close(s); UFAIL(inited ? 1 : E_INIT, 0); }
    c->url = 1; c->sock = s; c->hdr = hdr; c->icy = !strncasecmp(hb, "ICY", 3);
    c->metaint = c->mleft = metaint > 0 ? metaint : 0; c->bitrate = br;
    c->freq = 44100; c->chans = 2; c->fb = flags & F_FLOAT ? 8 : 4; c->len = (QWORD)-1;
    c->ctype = ogg ? 0x10002 : 0x10005; c->file = strdup(url);
    c->initn = got - hlen; c->init = malloc(c->initn + 1); memcpy(c->init, hb + hlen, c->initn);
    c->dlproc = proc; c->dluser = user;
    DWORD h = c->h;
    pthread_mutex_unlock(&L);
    if (proc && (flags & F_STATUS)) proc(hdr, 0, user);   /* BASS_STREAM_STATUS: the server's header */
    pthread_t t;
    pthread_attr_t a;
    pthread_attr_init(&a);
    pthread_attr_setdetachstate(&a, PTHREAD_CREATE_DETACHED);
    pthread_mutex_lock(&L);
    if (find(h) && !pthread_create(&t, &a, download, c)) c->dl_on = 1;
    pthread_mutex_unlock(&L);
    OK(h);
}
