/*
 * Creates the audio files the tests load, each in a fresh temporary folder. WriteWav writes the
 * 44-byte PCM header and the samples by hand. WriteTaggedWav builds on it, optionally encodes the
 * result to FLAC through Bass, then sets album, title and track with TagLib.
 */
using System;
using System.IO;
using JalnoVan.Linux.Models;

namespace JalnoVan.Linux.Tests
{
    /// <summary>
    /// Writes the audio files the tests use: 44.1 kHz 16-bit stereo WAVs holding a sine.
    /// </summary>
    public static class TestAudio
    {
        public static string Folder()
        {
            return Directory.CreateTempSubdirectory("jalnovan-test").FullName;
        }

        public static string WriteWav(string path, double seconds, double frequency = 440, double amplitude = 0.5)
        {
            // Each frame is 4 bytes (2 channels × 16 bits). For 10 s that is 441000 frames and
            // 1764000 data bytes, and the RIFF size is 36 more.
            int frames = (int)(seconds * 44100);
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8.ToArray());
            w.Write(36 + frames * 4);
            w.Write("WAVEfmt "u8.ToArray());
            w.Write(16);
            w.Write((short)1);
            w.Write((short)2);
            w.Write(44100);
            w.Write(44100 * 4);
            w.Write((short)4);
            w.Write((short)16);
            w.Write("data"u8.ToArray());
            w.Write(frames * 4);
            for (int i = 0; i < frames; i++)
            {
                // The amplitude scales the peak: 0.5 gives at most 16383. The same sample goes to
                // both channels.
                short s = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * frequency * i / 44100));
                w.Write(s);
                w.Write(s);
            }
            return path;
        }

        /// <summary>
        /// A tagged WAV, or FLAC when the path ends in .flac (encoded through the BASS stand-in):
        /// album, title and track number in its tag.
        /// </summary>
        public static string WriteTaggedWav(string path, double seconds, string album, string title, uint track)
        {
            if (path.EndsWith(".flac"))
            {
                Bass.BASS_Init(-1, 44100, 0, 0, IntPtr.Zero);
                // Flag 0x200000 makes a decode-only stream, so its data can be pulled through the
                // encoder without playing.
                uint stream = Bass.BASS_StreamCreateFile(WriteWav(path + ".wav", seconds), 0, 0, 0x200000);
                BassFlac_enc.BASS_Encode_FLAC_StartFile(stream, null, 0, path);
                // Reading until -1 pushes the whole file through the FLAC encoder before it is
                // stopped.
                while (Bass.GetChannelData((int)stream, new byte[65536], 65536) != -1) { }
                Bass_enc.BASS_Encode_Stop(stream);
                Bass.BASS_StreamFree(stream);
            }
            else WriteWav(path, seconds);
            // The tag is written after encoding, so both WAV and FLAC paths get it.
            using var file = TagLib.File.Create(path);
            file.Tag.Album = album;
            file.Tag.Title = title;
            file.Tag.Track = track;
            file.Save();
            return path;
        }
    }
}
