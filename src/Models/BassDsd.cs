/*
 * Binds the DSD plugin's stream creators from libbassdsd.so, whose file variant takes an extra
 * freq argument, plus copies of the core BASS_ChannelPlay and BASS_Init imports.
 */
using System;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models;

public class BassDsd
{
    public delegate void BASSFileproc(int Handle, int Channel, int Data, IntPtr User);

    /// <summary>Assembly for the dynamic library.</summary>
    public const string BassAssembly = "libbassdsd.so";

    [DllImport("libbassdsd.so", EntryPoint = "BASS_DSD_StreamCreateFileUser")]
    public static extern uint BASS_DSD_StreamCreateFileUser(uint system, uint flags, uint proc, uint user);

    [DllImport("libbassdsd.so", EntryPoint = "BASS_DSD_StreamCreateFile")]
    public static extern uint BASS_DSD_StreamCreateFile(bool mem, string file, uint offset, uint length, uint flags, uint freq);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelPlay")]
    public static extern bool BASS_ChannelPlay(uint handle, bool restart);
    
    [DllImport("libbass.so", EntryPoint = "BASS_Init")]
    public static extern uint BASS_Init(int device, uint freq, uint flags, uint win, IntPtr dsguid);
    
    /// <summary>
    /// Fixes mem to false and forwards freq; BASS_StreamCreateFile2 calls it for DFF and DSF files,
    /// either with the DoP flag and the caller's offset and length or with every argument zero.
    /// </summary>
    public static uint BASS_DSD_StreamCreateFile(string file,
        uint offset,
        uint length,
        uint flags,
        uint freq)
    {
        return BASS_DSD_StreamCreateFile(false, file, offset, (uint)length, flags, freq);
    }
}
