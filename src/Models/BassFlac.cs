/*
 * Binds the FLAC plugin's stream creators from libbassflac.so, plus copies of the core
 * BASS_ChannelPlay and BASS_Init imports, so FLAC streams can be created and played through this
 * class.
 */
using System;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models;

public class BassFlac
{
    public delegate void BASS_FILEPROCS(int Handle, int Channel, int Data, IntPtr User);
    
    /// <summary>Assembly for the dynamic library.</summary>
    public const string BassAssembly = "libbassflac.so";

    [DllImport("libbassflac.so", EntryPoint = "BASS_FLAC_StreamCreateFileUser")]
    public static extern uint BASS_FLAC_StreamCreateFileUser(uint system, uint flags, BassFlac.BASS_FILEPROCS proc, uint user);

    [DllImport("libbassflac.so", EntryPoint = "BASS_FLAC_StreamCreateFile")]
    public static extern uint BASS_FLAC_StreamCreateFile(bool mem, string file, uint offset, uint length, uint flags);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelPlay")]
    public static extern bool BASS_ChannelPlay(uint handle, bool restart);
    
    [DllImport("libbass.so", EntryPoint = "BASS_Init")]
    public static extern uint BASS_Init(int device, uint freq, uint flags, uint win, IntPtr dsguid);
    
    /// <summary>
    /// BASS_StreamCreateFile2 calls this for FLAC files with zero offset and length and fixed
    /// flags; mem is fixed to false so file is treated as a path.
    /// </summary>
    public static uint BASS_FLAC_StreamCreateFile(string file,
        uint offset,
        uint length,
        uint flags)
    {
        return BASS_FLAC_StreamCreateFile(false, file, offset, (uint)length, flags);
    }
}
