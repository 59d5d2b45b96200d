using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models;

/// <summary>A channel's attributes, as BASS_ChannelGetInfo fills them.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BASS_CHANNELINFO
{
    public uint freq;
    public uint chans;
    public uint flags;
    public uint ctype;
    public uint origres;
    public uint plugin;
    public uint sample;
    public IntPtr filename;
}

/// <summary>An output device's name, driver and flags.</summary>
public struct BASS_DEVICEINFO
{
    public string name;
    public string driver;
    public uint flags;
}

/// <summary>BASS_DEVICEINFO as BASS_GetDeviceInfo fills it, with UTF-8 string pointers.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BASS_DEVICEINFO_Marshal
{
    public IntPtr name;
    public IntPtr driver;
    public uint flags;
}

/// <summary>A CD drive's description, as BASS_CD_GetInfo fills it.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BASS_CD_INFO
{
    public IntPtr vendor;
    public IntPtr product;
    public IntPtr rev;
    public int letter;
    public uint rwflags;
    public int canopen;
    public int canlock;
    public uint maxspeed;
    public uint cache;
    public int cdtext;
}

/// <summary>SYNCPROC: called by BASS when a sync set with BASS_ChannelSetSync fires.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void BASSFileProc(uint handle, uint channel, uint data, IntPtr user);

/// <summary>DOWNLOADPROC: receives an internet stream's header and data as they are downloaded.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void DOWNLOADProc(IntPtr buffer, uint length, IntPtr user);

/// <summary>ENCODEPROCEX: receives encoded data with its offset in the output.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void ENCODEProcEX(uint handle, uint channel, IntPtr buffer, uint length, ulong offset, IntPtr user);

public partial class Bass
{
    /// <summary>
    /// Reads a list of NUL-terminated UTF-8 strings ended by an empty one; null for a null pointer.
    /// </summary>
    public static string[] IntPtrToArrayNullTermUtf8(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero) return null;
        var list = new List<string>();
        while (true)
        {
            var text = Marshal.PtrToStringUTF8(pointer);
            if (string.IsNullOrEmpty(text)) break;
            list.Add(text);
            pointer += System.Text.Encoding.UTF8.GetByteCount(text) + 1;
        }
        return list.ToArray();
    }

    public static ulong BASS_ChannelGetPosition(uint handle)
    {
        return BASS_ChannelGetPosition(handle, 0u);
    }

    public static ulong BASS_ChannelGetLength(uint handle)
    {
        return BASS_ChannelGetLength(handle, 0u);
    }
}
