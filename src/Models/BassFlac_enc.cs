/*
 * Binds the native FLAC encoder library so a BASS channel can be encoded to FLAC, either into a
 * file or through a callback delegate.
 */
using System;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models
{
    public class BassFlac_enc
    {
        public const string BassAssembly = "libbassenc_flac.so";

        [DllImport(BassAssembly)]
        public static extern uint BASS_Encode_FLAC_StartFile(uint handle, IntPtr options, uint flags, IntPtr filename);

        public static uint BASS_Encode_FLAC_StartFile(uint handle, string options, uint flags, string filename)
        {
            var options_ptr = Marshal.StringToHGlobalAuto(options);
            var filenames_ptr = Marshal.StringToHGlobalAuto(filename);
            var res = BASS_Encode_FLAC_StartFile(handle, options_ptr, flags, filenames_ptr);
            // Both unmanaged copies are released right after the native call returns, so the
            // pointers are valid only during it; the handle it returned is passed back unchanged.
            Marshal.FreeHGlobal(options_ptr);
            Marshal.FreeHGlobal(filenames_ptr);
            return res;
        }

        [DllImport(BassAssembly)]
        public static extern uint BASS_Encode_FLAC_Start(uint handle, string options, uint flags, ENCODEProcEX proc, IntPtr user);
    }
}
