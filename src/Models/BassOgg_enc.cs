/*
 * Binds the native Ogg encoder library so a BASS channel can be encoded into an Ogg file,
 * marshalling the string arguments for the native call.
 */
using System;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models
{
    public class BassOgg_enc
    {
        public const string BassAssembly = "libbassenc_ogg.so";

        [DllImport(BassAssembly)]
        public static extern uint BASS_Encode_OGG_StartFile(uint handle, IntPtr options, uint flags, IntPtr filename);

        public static uint BASS_Encode_OGG_StartFile(uint handle, string options, uint flags, string filename)
        {
            var options_ptr = Marshal.StringToHGlobalAuto(filename);
            var filenames_ptr = Marshal.StringToHGlobalAuto(options);
            // The variable names are crossed, but the options text still reaches the second
            // argument and the filename the fourth.
            var res = BASS_Encode_OGG_StartFile(handle, filenames_ptr, flags, options_ptr);
            Marshal.FreeHGlobal(options_ptr);
            Marshal.FreeHGlobal(filenames_ptr);
            return res;
        }
    }
}
