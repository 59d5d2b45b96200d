/*
 * Binds the general encoder library: starting an encoder into a file or through a callback, and
 * stopping it; the file variant marshals its path for the call.
 */
using System;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models
{
    public class Bass_enc
    {
        public const string BassAssembly = "libbassenc.so";

        [DllImport(BassAssembly)]
        public static extern uint BASS_Encode_StartCAFile(uint handle, uint ftype, uint atype, uint flags, uint bitrate, IntPtr filename);

        /// <summary>
        /// Exposed as BASS_Encode_StartFile but calls the native BASS_Encode_StartCAFile export,
        /// passing file type, audio type, flags and bitrate through unchanged and freeing the path
        /// copy afterwards.
        /// </summary>
        public static uint BASS_Encode_StartFile(uint handle, uint ftype, uint atype, uint flags, uint bitrate, string filename)
        {
            IntPtr filenames_ptr = Marshal.StringToHGlobalAuto(filename);
            uint res = BASS_Encode_StartCAFile(handle, ftype, atype, flags, bitrate, filenames_ptr);
            Marshal.FreeHGlobal(filenames_ptr);
            return res;
        }


        [DllImport(BassAssembly)]
        public static extern uint BASS_Encode_Start(uint handle, string options, uint flags, ENCODEProcEX proc, IntPtr user);

        [DllImport(BassAssembly)]
        public static extern bool BASS_Encode_Stop(uint handle);


    }
}
