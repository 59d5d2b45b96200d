/*
 * Stand-in for the BASS audio libraries (libbass and its plug-ins), written from this program's
 * C# declarations; decodes and encodes through libsndfile, plays on a null device in real time.
 * This file is libbasscd.so.  The CD drive is a folder: with BASS_STUB_CD_DIR set, drive 0 holds
 * a disc whose audio tracks are that folder's *.wav files (44.1 kHz 16-bit stereo) in strcmp
 * order; without it no drive answers.  Tracks are laid out from frame 150 (2 s lead-in), each
 * taking ceil(data bytes / 2352) frames, where data bytes = the WAV's 16-bit sample bytes
 * (= GetTrackLength).  The CDDB "server" is the folder BASS_STUB_CDDB_DIR in freedb layout
 * <category>/<discid>; queries and reads answer from it.  Track streams are libbass.so channels.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <sndfile.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
typedef uint32_t DWORD;
typedef int BOOL;
DWORD bassstub_open(const char *file, DWORD offset, DWORD flags, DWORD ctype);
BOOL bassstub_reopen(DWORD handle, const char *file);
void bassstub_seterr(int e);

enum { E_NOCD = 12, E_CDTRACK = 13, E_DEVICE = 23, E_NONET = 32, E_NOTAVAIL = 37 };
#define FAIL(e, r) do { bassstub_seterr(e); return (r); } while (0)
#define OK(r) do { bassstub_seterr(0); return (r); } while (0)

/* per calling thread: the disc as last read, and BASS_CD_GetID's answer (valid until the next call) */
static __thread struct { int n; char path[99][1024]; DWORD len[99]; } D;
static __thread char *ret;

static int wav(const struct dirent *d) { size_t l = strlen(d->d_name); return l > 4 && !strcmp(d->d_name + l - 4, ".wav"); }
static int bycmp(const struct dirent **a, const struct dirent **b) { return strcmp((*a)->d_name, (*b)->d_name); }

/* Reads the "disc" of drive into D: the number of tracks, or -1 (error set) for no such drive. */
static int disc(DWORD drive)
{
    const char *dir = getenv("BASS_STUB_CD_DIR");
    struct dirent **ents;
    if (!dir || drive != 0) FAIL(E_DEVICE, -1);
    int n = scandir(dir, &ents, wav, bycmp);
    D.n = 0;
    for (int i = 0; i < n; i++) {
        SF_INFO si = { 0 };
        SNDFILE *sf;
        if (D.n < 99 && snprintf(D.path[D.n], sizeof D.path[0], "%s/%s", dir, ents[i]->d_name) < (int)sizeof D.path[0]
            && (sf = sf_open(D.path[D.n], SFM_READ, &si))) {
            D.len[D.n++] = (DWORD)(si.frames * si.channels * 2);
            sf_close(sf);
        }
        free(ents[i]);
    }
    if (n >= 0) free(ents);
    return D.n;
}

EXPORT BOOL BASS_CD_GetInfo(DWORD drive, void *info)
{
    struct { const char *vendor, *product, *rev; int letter; DWORD rwflags; BOOL canopen, canlock;
             DWORD maxspeed, cache; BOOL cdtext; } *ci = info;
    if (disc(drive) < 0) return 0;
    *ci = (typeof(*ci)){ "JalnoVan stand-in", "WAV folder drive", "1.0", -1, 0x1000003 /* READCDR|CDRW|CDDA */,
                         0, 0, 7056, 0, 0 };
    OK(1);
}

EXPORT BOOL BASS_CD_IsReady(DWORD drive)
{
    int n = disc(drive);
    if (n < 0) return 0;
    if (n == 0) FAIL(E_NOCD, 0);
    OK(1);
}

EXPORT DWORD BASS_CD_GetTracks(DWORD drive)
{
    int n = disc(drive);
    if (n < 0) return (DWORD)-1;
    if (n == 0) FAIL(E_NOCD, (DWORD)-1);
    OK(n);
}

static int track_ok(DWORD drive, DWORD track)
{
    int n = disc(drive);
    if (n < 0) return 0;
    if (n == 0) FAIL(E_NOCD, 0);
    if (track >= (DWORD)n) FAIL(E_CDTRACK, 0);
    return 1;
}

EXPORT DWORD BASS_CD_GetTrackLength(DWORD drive, DWORD track)
{
    if (!track_ok(drive, track)) return (DWORD)-1;
    OK(D.len[track]);
}

EXPORT DWORD BASS_CD_GetTrackPregap(DWORD drive, DWORD track)
{
    if (!track_ok(drive, track)) return (DWORD)-1;
    OK(0);
}

EXPORT BOOL BASS_CD_Release(DWORD drive)
{
    if (disc(drive) < 0) return 0;
    OK(1);
}

EXPORT DWORD BASS_CD_StreamCreate(DWORD drive, DWORD track, DWORD flags)
{
    if (!track_ok(drive, track)) return 0;
    return bassstub_open(D.path[track], 0, flags, 0x10200);   /* BASS_CTYPE_STREAM_CD */
}

EXPORT BOOL BASS_CD_StreamSetTrack(DWORD handle, DWORD track)
{
    if (!track_ok(0, track)) return 0;
    return bassstub_reopen(handle, D.path[track]);
}

/* freedb disc id of the disc in D */
static DWORD cddb_id(void)
{
    DWORD off = 150, first = 150, sum = 0;
    for (int i = 0; i < D.n; i++) {
        for (DWORD s = off / 75; s; s /= 10) sum += s % 10;
        off += (D.len[i] + 2351) / 2352;
    }
    return (sum % 0xff) << 24 | (off / 75 - first / 75) << 8 | D.n;
}

static char *slurp(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *s = NULL;
    size_t n = 0;
    if (!f) return NULL;
    FILE *m = open_memstream(&s, &n);
    for (int c; (c = getc(f)) != EOF;) putc(c, m);
    fclose(m); fclose(f);
    return s;
}

/* The entries matching id: exact ones (file named id) if any, else inexact ones (same length and
 * track count, i.e. same low 24 bits).  Returns the count; *exact tells which; cat/ids filled. */
static int matches(const char *id, char cats[][256], char ids[][9], int max, int *exact)
{
    const char *dir = getenv("BASS_STUB_CDDB_DIR");
    struct dirent **cs, **es;
    int n = 0, nc = dir ? scandir(dir, &cs, NULL, bycmp) : -1;
    for (*exact = 1; *exact >= 0 && !n; --*exact)
        for (int i = 0; i < nc; i++) {
            char p[4096];
            if (cs[i]->d_name[0] == '.') continue;
            snprintf(p, sizeof p, "%s/%s", dir, cs[i]->d_name);
            int ne = scandir(p, &es, NULL, bycmp);
            for (int j = 0; j < ne; j++) {
                const char *e = es[j]->d_name;
                if (n < max && strlen(e) == 8 && strspn(e, "0123456789abcdef") == 8 &&
                    (*exact ? !strcmp(e, id) : strcmp(e, id) && !strcmp(e + 2, id + 2))) {
                    snprintf(cats[n], 256, "%s", cs[i]->d_name);
                    strcpy(ids[n++], e);
                }
                free(es[j]);
            }
            if (ne >= 0) free(es);
        }
    ++*exact;
    for (int i = 0; i < nc; i++) free(cs[i]);
    if (nc >= 0) free(cs);
    return n;
}

EXPORT const char *BASS_CD_GetID(DWORD drive, DWORD id)
{
    char discid[9], cats[100][256], ids[100][9], path[4096];
    size_t len = 0;
    int n = disc(drive), exact;
    if (n < 0) return NULL;
    if (n == 0) FAIL(E_NOCD, NULL);
    free(ret); ret = NULL;
    snprintf(discid, sizeof discid, "%08x", cddb_id());
    if (id == 2) { ret = strdup(discid); OK(ret); }                       /* BASS_CDID_CDDB */
    if (id < 0x200 || id >= 0x2ff) FAIL(E_NOTAVAIL, NULL);
    if (!getenv("BASS_STUB_CDDB_DIR")) FAIL(E_NONET, NULL);               /* no CDDB "server" */
    int m = matches(discid, cats, ids, 100, &exact);
    FILE *o = open_memstream(&ret, &len);
    if (id == 0x200 && m) {                                               /* BASS_CDID_CDDB_QUERY */
        fprintf(o, "%s\r\n", exact ? "210 Found exact matches, list follows (until terminating `.')"
                                   : "211 Found inexact matches, list follows (until terminating `.')");
        for (int i = 0; i < m; i++) {
            snprintf(path, sizeof path, "%s/%s/%s", getenv("BASS_STUB_CDDB_DIR"), cats[i], ids[i]);
            char *t = slurp(path), *p = t;
            fprintf(o, "%s %s ", cats[i], ids[i]);
            for (; p && (p = strstr(p, "DTITLE=")); p += 7)                 /* all DTITLE= lines, joined */
                if (p == t || p[-1] == '\n') fprintf(o, "%.*s", (int)strcspn(p + 7, "\r\n"), p + 7);
            fprintf(o, "\r\n");
            free(t);
        }
        fprintf(o, ".\r\n");
    } else if (id > 0x200 && (int)(id - 0x201) < m) {                     /* BASS_CDID_CDDB_READ + n */
        snprintf(path, sizeof path, "%s/%s/%s", getenv("BASS_STUB_CDDB_DIR"), cats[id - 0x201], ids[id - 0x201]);
        char *t = slurp(path);
        for (char *p = t; p && *p; p++)                                   /* the entry, with CRLF line ends */
            if (*p == '\n') fputs("\r\n", o);
            else if (*p != '\r') putc(*p, o);
        if (t && *t && t[strlen(t) - 1] != '\n') fputs("\r\n", o);
        free(t);
    } else m = 0;
    fclose(o);
    if (!m) { free(ret); ret = NULL; FAIL(E_NOTAVAIL, NULL); }
    OK(ret);
}
