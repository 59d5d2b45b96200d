using System;
using System.IO;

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
                short s = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * frequency * i / 44100));
                w.Write(s);
                w.Write(s);
            }
            return path;
        }

        /// <summary>
        /// A tagged WAV: album, title and track number in its ID3v2 tag.
        /// </summary>
        public static string WriteTaggedWav(string path, double seconds, string album, string title, uint track)
        {
            WriteWav(path, seconds);
            using var file = TagLib.File.Create(path);
            file.Tag.Album = album;
            file.Tag.Title = title;
            file.Tag.Track = track;
            file.Save();
            return path;
        }
    }
}
