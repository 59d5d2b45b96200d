/*
 * Stand-in for the BASS audio libraries (libbass and its plug-ins), written from this program's
 * C# declarations; decodes and encodes through libsndfile, plays on a null device in real time.
 * This file is each small plug-in library, built once per library with one -D (see Makefile):
 *   -DPLUGIN=BASS_xxx_StreamCreateFile  decoder plug-ins: libbass.so opens whatever libsndfile reads
 *   -DDSD                               libbassdsd.so (extra freq argument; DSD itself is not read)
 *   -DENCODER=BASS_Encode_xxx_StartFile -DKIND=n  libbassenc_flac/mp3/ogg/opus.so; their option
 *                                       strings ("-0 --bps=768", "-b 720", ...) are ignored
 *   -DBASSENC                           libbassenc.so: BASS_Encode_Start (BASS_ENCODE_PCM: a WAV
 *                                       file; the ENCODEPROC is not used) and BASS_Encode_Stop
 * Each library exports only the entry points the C# code calls from it; the channels live in
 * libbass.so's table.
 */
#include <stdint.h>
typedef uint32_t DWORD;
#define EXPORT __attribute__((visibility("default")))
DWORD BASS_StreamCreateFile(int mem, const char *file, DWORD offset, DWORD length, DWORD flags);
DWORD bassstub_enc_start(DWORD handle, const char *file, int kind, DWORD flags);
int bassstub_enc_stop(DWORD handle);

#ifdef PLUGIN
EXPORT DWORD PLUGIN(int mem, const char *file, DWORD offset, DWORD length, DWORD flags)
{
    return BASS_StreamCreateFile(mem, file, offset, length, flags);
}
#endif
#ifdef DSD
EXPORT DWORD BASS_DSD_StreamCreateFile(int mem, const char *file, DWORD offset, DWORD length, DWORD flags, DWORD freq)
{
    (void)freq;
    return BASS_StreamCreateFile(mem, file, offset, length, flags & ~0x400u);   /* drop BASS_DSD_DOP */
}
#endif
#ifdef ENCODER
EXPORT DWORD ENCODER(DWORD handle, const char *options, DWORD flags, const char *filename)
{
    (void)options;
    return bassstub_enc_start(handle, filename, KIND, flags);
}
#endif
#ifdef BASSENC
EXPORT DWORD BASS_Encode_Start(DWORD handle, const char *cmdline, DWORD flags, void *proc, void *user)
{
    (void)proc; (void)user;
    return bassstub_enc_start(handle, cmdline, 0, flags);
}
EXPORT int BASS_Encode_Stop(DWORD handle) { return bassstub_enc_stop(handle); }
#endif
