/*
 * Binds two mixer functions: creating a mixer stream with a frequency, channel count and flags,
 * and adding an existing channel to it.
 */
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models
{
    public class Bass_Mix
    {
        public const string BassAssembly = "libbassmix.so";

        [DllImport(BassAssembly)]
        public static extern uint BASS_Mixer_StreamCreate(uint freq, uint chans, uint flags);

        [DllImport(BassAssembly)]
        public static extern bool BASS_Mixer_StreamAddChannel(uint handle, uint channel, uint flags);
    }
}
