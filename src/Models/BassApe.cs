/*
 * Binds the APE plugin's stream creators from libbassape.so, plus copies of the core
 * BASS_ChannelPlay and BASS_Init imports, so APE streams can be created and played through this
 * class.
 */
using System;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models;

public class BassApe
{
    public delegate void BASS_FILEPROCS(int Handle, int Channel, int Data, IntPtr User);
    
    /// <summary>Assembly for the dynamic library.</summary>
    public const string BassAssembly = "libbassape.so";

    [DllImport("libbassape.so", EntryPoint = "BASS_APE_StreamCreateFileUser")]
    public static extern uint BASS_APE_StreamCreateFileUser(uint system, uint flags, BassApe.BASS_FILEPROCS proc, uint user);

    [DllImport("libbassape.so", EntryPoint = "BASS_APE_StreamCreateFile")]
    public static extern uint BASS_APE_StreamCreateFile(bool mem, string file, uint offset, uint length, uint flags);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelPlay")]
    public static extern bool BASS_ChannelPlay(uint handle, bool restart);
    
    [DllImport("libbass.so", EntryPoint = "BASS_Init")]
    public static extern uint BASS_Init(int device, uint freq, uint flags, uint win, IntPtr dsguid);
    
    /// <summary>
    /// BASS_StreamCreateFile2 reaches this for APE files, passing zero offset and length to open
    /// the whole file; mem is fixed to false so file is read as a path.
    /// </summary>
    public static uint BASS_APE_StreamCreateFile(string file,
        uint offset,
        uint length,
        uint flags)
    {
        return BASS_APE_StreamCreateFile(false, file, offset, (uint)length, flags);
    }
}
