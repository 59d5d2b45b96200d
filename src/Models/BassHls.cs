/*
 * Binds the HLS plugin's two stream creators: one opens a local file or memory block with 64-bit
 * offset and length, and the other opens a URL and can report downloaded data through a
 * DOWNLOADProc callback.
 */
using System;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models;

public class BassHls
{
    /// <summary>Assembly for the dynamic library.</summary>
    public const string BassAssembly = "libbasshls.so";

    [DllImport("libbasshls.so", EntryPoint = "BASS_HLS_StreamCreateFile")]
    public static extern uint BASS_HLS_StreamCreateFile(bool mem, string file, ulong offset, ulong length, uint flags);
    
    [DllImport("libbasshls.so", EntryPoint = "BASS_HLS_StreamCreateURL")]
    public static extern uint BASS_HLS_StreamCreateURL(string url, ulong flags, DOWNLOADProc proc, IntPtr user);
}
