using System;
using System.IO;
using System.Text;

namespace JalnoVan.Linux.Models
{
    /// <summary>
    /// The PCM format fields of a WAVE "fmt " chunk.
    /// </summary>
    public struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
    }

    /// <summary>
    /// The RIFF/WAVE header of a PCM file up to its "data" chunk, which the caller writes after it.
    /// </summary>
    public class WavePCMFormat
    {
        public WAVEFORMATEX format;

        public WavePCMFormat(ushort channels, uint sampleRate, ushort bitsPerSample)
        {
            format.wFormatTag = 1;
            format.nChannels = channels;
            format.nSamplesPerSec = sampleRate;
            format.wBitsPerSample = bitsPerSample;
            format.nBlockAlign = (ushort)(channels * bitsPerSample / 8);
            format.nAvgBytesPerSec = sampleRate * format.nBlockAlign;
        }

        public int GetHeaderSize()
        {
            return 36;
        }

        /// <summary>
        /// "RIFF", the RIFF size, "WAVE" and a 16-byte "fmt " chunk. The data length is not known
        /// here, so the RIFF size says the file runs to its end.
        /// </summary>
        public byte[] ToBytesArray()
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
            bw.Write(uint.MaxValue);
            bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            bw.Write(16);
            bw.Write(format.wFormatTag);
            bw.Write(format.nChannels);
            bw.Write(format.nSamplesPerSec);
            bw.Write(format.nAvgBytesPerSec);
            bw.Write(format.nBlockAlign);
            bw.Write(format.wBitsPerSample);
            return ms.ToArray();
        }
    }
}
