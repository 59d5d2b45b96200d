/*
 * Binds the native MP3 encoder library so a BASS channel can be encoded to MP3, written straight
 * to a file or handed to a callback delegate.
 */
using System;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models
{
    public class BassMp3_enc
    {
        public const string BassAssembly = "libbassenc_mp3.so";

        [DllImport(BassAssembly)]
        public static extern uint BASS_Encode_MP3_StartFile(uint handle, IntPtr options, uint flags, IntPtr filename);

        public static uint BASS_Encode_MP3_StartFile(uint handle, string options, uint flags, string filename)
        {
            // The options and the filename are copied into unmanaged memory for the duration of
            // the call and freed as soon as the native function returns.
            var options_ptr = Marshal.StringToHGlobalAuto(options);
            var filenames_ptr = Marshal.StringToHGlobalAuto(filename);
            var res = BASS_Encode_MP3_StartFile(handle, options_ptr, flags, filenames_ptr);
            Marshal.FreeHGlobal(options_ptr);
            Marshal.FreeHGlobal(filenames_ptr);
            return res;
        }

        [DllImport(BassAssembly)]
        public static extern uint BASS_Encode_MP3_Start(uint handle, string options, uint flags, ENCODEProcEX proc, IntPtr user);
    }
}
