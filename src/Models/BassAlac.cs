/*
 * Binds the ALAC plugin's stream creators from libbassalac.so, plus copies of the core
 * BASS_ChannelPlay and BASS_Init imports, so ALAC streams can be created and played through this
 * class.
 */
using System;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models;

public class BassAlac
{
    public delegate void BASS_FILEPROCS(int Handle, int Channel, int Data, IntPtr User);
    
    /// <summary>Assembly for the dynamic library.</summary>
    public const string BassAssembly = "libbassalac.so";

    [DllImport("libbassalac.so", EntryPoint = "BASS_ALAC_StreamCreateFileUser")]
    public static extern uint BASS_ALAC_StreamCreateFileUser(uint system, uint flags, BassAlac.BASS_FILEPROCS proc, uint user);

    [DllImport("libbassalac.so", EntryPoint = "BASS_ALAC_StreamCreateFile")]
    public static extern uint BASS_ALAC_StreamCreateFile(bool mem, string file, uint offset, uint length, uint flags);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelPlay")]
    public static extern bool BASS_ChannelPlay(uint handle, bool restart);
    
    [DllImport("libbass.so", EntryPoint = "BASS_Init")]
    public static extern uint BASS_Init(int device, uint freq, uint flags, uint win, IntPtr dsguid);

    /// <summary>
    /// Fixes mem to false so file is read as a path; BASS_StreamCreateFile2 calls this for files
    /// whose extension is ALAC, and a returned 0 means failure.
    /// </summary>
    public static uint BASS_ALAC_StreamCreateFile(string file,
        uint offset,
        uint length,
        uint flags)
    {
        return BASS_ALAC_StreamCreateFile(false, file, offset, (uint)length, flags);
    }
}
