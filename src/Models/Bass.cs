/*
 * Binds functions of the core BASS audio library in libbass.so and wraps the ones that exchange
 * unmanaged memory: each wrapper allocates a native buffer, calls the import, copies the result
 * into managed values and frees the buffer before returning. BASS_StreamCreateFile2 routes a path
 * to one of the plugin classes by its extension and returns the stream handle. The channel
 * functions then take that handle as their handle argument. The two device methods walk device
 * indices upward from zero until the native query stops succeeding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace JalnoVan.Linux.Models;

/// <summary>The main BASS class, containing functions to initialize &amp; configure BASS.</summary>
public partial class Bass
{
    /// <summary>Assembly for the dynamic library.</summary>
    public const string BassAssembly = "libbass.so";
    
    /// <summary>
    /// Callback type for BASS_StreamCreateFileUser; a delegate passed to native code must stay
    /// referenced on the managed side while the stream can call it, or the garbage collector may
    /// reclaim it.
    /// </summary>
    public delegate void BASS_FILEPROCS(int Handle, int Channel, int Data, IntPtr User);
    
    [DllImport("libbass.so", EntryPoint = "BASS_StreamCreateFileUser", CharSet = CharSet.Auto)]
    public static extern uint BASS_StreamCreateFileUser(uint system, uint flags, Bass.BASS_FILEPROCS proc, uint user);
    
    [DllImport("libbass.so", EntryPoint = "BASS_StreamCreateURL")]
    public static extern uint BASS_StreamCreateURL(string url, uint offset, uint flags, DOWNLOADProc proc, IntPtr user);

    /// <summary>
    /// With mem false, file is read as a path; the four-argument overload below fixes that and is
    /// the fallback in BASS_StreamCreateFile2.
    /// </summary>
    [DllImport("libbass.so", EntryPoint = "BASS_StreamCreateFile")]
    public static extern uint BASS_StreamCreateFile(bool mem, string file, uint offset, uint length, uint flags);

    [DllImport("libbass.so", EntryPoint = "BASS_ChannelPlay")]
    public static extern bool BASS_ChannelPlay(uint handle, bool restart);

    [DllImport("libbass.so", EntryPoint = "BASS_GetVolume")]
    public static extern float BASS_GetVolume();
    
    [DllImport("libbass.so", EntryPoint = "BASS_SetVolume")]
    public static extern bool BASS_SetVolume(float volume);
    
    /// <summary>
    /// Returns nonzero on success; on zero, BASS_ErrorGetCode gives the reason.
    /// </summary>
    [DllImport("libbass.so", EntryPoint = "BASS_Init")]
    public static extern uint BASS_Init(int device, uint freq, uint flags, uint win, IntPtr dsguid);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ErrorGetCode")]
    public static extern int BASS_ErrorGetCode();
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelSetSync")]
    public static extern uint BASS_ChannelSetSync(uint handle, uint type, uint param, BASSFileProc proc, IntPtr user);
    
    
    /// <summary>
    /// Copies value into an unmanaged ANSI buffer and passes its address to the IntPtr import
    /// further down, which is picked by argument type; the buffer is freed as soon as that call
    /// returns, so the pointer is only valid during it.
    /// </summary>
    public static bool BASS_SetConfigPtr(uint option, string value)
    {
        IntPtr pBuffer = Marshal.StringToHGlobalAnsi(value);
        var flag = BASS_SetConfigPtr(option, pBuffer);
        Marshal.FreeHGlobal(pBuffer);
        return flag;
    }
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelStop")]
    public static extern bool BASS_ChannelStop(uint handle);
    
    [DllImport("libbass.so", EntryPoint = "BASS_Start")]
    public static extern bool BASS_Start();

    [DllImport("libbass.so", EntryPoint = "BASS_Stop")]
    public static extern bool BASS_Stop();
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelPause")]
    public static extern bool BASS_ChannelPause(uint handle);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelSeconds2Bytes")]
    public static extern ulong BASS_ChannelSeconds2Bytes(uint handle, double pos);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelGetPosition")]
    public static extern ulong BASS_ChannelGetPosition(uint handle, uint mode);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelSetPosition")]
    public static extern bool BASS_ChannelSetPosition(uint handle, ulong pos, uint mode);

    [DllImport("libbass.so", EntryPoint = "BASS_ChannelGetInfo")]
    public static extern bool BASS_ChannelGetInfo(uint handler, IntPtr info);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelGetLength")]
    public static extern ulong BASS_ChannelGetLength(uint handle, uint mode);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelBytes2Seconds")]
    public static extern double BASS_ChannelBytes2Seconds(uint handle, ulong pos);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelGetTags")]
    public static extern IntPtr BASS_ChannelGetTags(uint handle, uint tags);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelSetAttribute")]
    public static extern bool BASS_ChannelSetAttribute(uint handle, uint attrib, float value);
    
    /// <summary>
    /// The filled struct holds name and driver as native string pointers, which GetDeviceNames and
    /// GetDevices decode as UTF-8.
    /// </summary>
    [DllImport("libbass.so", EntryPoint = "BASS_GetDeviceInfo")]
    public static extern bool BASS_GetDeviceInfo(uint device,out BASS_DEVICEINFO_Marshal info);
    
    [DllImport("libbass.so", EntryPoint = "BASS_Free")]
    public static extern bool BASS_Free();

    [DllImport("libbass.so", EntryPoint = "BASS_ChannelGetData")]
    public static extern int BASS_ChannelGetData(uint handle, IntPtr buffer, ulong length);

    [DllImport("libbass.so", EntryPoint = "BASS_ChannelIsActive")]
    public static extern uint BASS_ChannelIsActive(uint handle);
    
    [DllImport("libbass.so", EntryPoint = "BASS_StreamFree")]
    public static extern bool BASS_StreamFree(uint handle);
    
    [DllImport("libbass.so", EntryPoint = "BASS_SetConfigPtr")]
    public static extern bool BASS_SetConfigPtr(uint option, IntPtr value);
    
    [DllImport("libbass.so", EntryPoint = "BASS_ChannelGetAttribute")]
    public static extern bool BASS_ChannelGetAttribute(uint handle, uint attrib, IntPtr value);
    
    /// <summary>
    /// Sizes an unmanaged block to BASS_CHANNELINFO, lets the native call fill it, copies it into a
    /// managed struct and frees the block before returning.
    /// </summary>
    public static BASS_CHANNELINFO BASS_ChannelGetInfo(uint handle)
    {
        IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(new BASS_CHANNELINFO()));
        BASS_ChannelGetInfo(handle, ptr);
        BASS_CHANNELINFO info = (BASS_CHANNELINFO)Marshal.PtrToStructure(ptr, typeof(BASS_CHANNELINFO));
        Marshal.FreeHGlobal(ptr);
        return info;
    }
    
    public static uint BASS_StreamCreateFile(string file,
        uint offset,
        uint length,
        uint flags)
    {
        return BASS_StreamCreateFile(false, file, offset, (uint)length, flags);
    }
    
    public static string[] BASS_ChannelGetTagsID3V2(uint handle)
    {
        return IntPtrToArrayNullTermUtf8(BASS_ChannelGetTags(handle, 1));
    }
    
    /// <summary>
    /// The extension is the last '.'-separated piece of the text after the last backslash,
    /// upper-cased: D:\a\Song.dsf gives DSF, and /music/song.flac, having no backslash, gives FLAC
    /// from the whole path.
    /// </summary>
    public static uint BASS_StreamCreateFile2(string path, uint offset, uint length, uint flags, bool isDoP)
    {
        var splitStrArr = path.Split('\\');
        var name = splitStrArr.Last();
        var nameArr = name.Split('.');
        var ext = nameArr.Last().ToUpper();
        uint stream = 0;
        // Only the DoP branch passes the caller's offset and length, with the flag named in its
        // comment; every other branch opens the file from position zero.
        if (ext is "DFF" or "DSF")
        {
            if (isDoP)
            {
                stream = BassDsd.BASS_DSD_StreamCreateFile(path, offset, length, 0x500 /* BASS_DSD_DOP */, 0);
            }
            else
            {
                stream = BassDsd.BASS_DSD_StreamCreateFile(path, 0, 0, 0, 0);
            }
        }
        else if (ext == "TTA")
        {
            stream = BassTta.BASS_TTA_StreamCreateFile(path, 0, 0, 0);
        }
        else if (ext == "WV")
        {
            stream = BassWv.BASS_WV_StreamCreateFile(path, 0, 0, 0);
        }
        else if (ext == "FLAC")
        {
            stream = BassFlac.BASS_FLAC_StreamCreateFile(path, 0, 0, 0x100);
        }
        else if (ext == "APE")
        {
            stream = BassApe.BASS_APE_StreamCreateFile(path, 0, 0, 0x100);
        }
        else if (ext == "OPUS")
        {
            stream = BassOpus.BASS_OPUS_StreamCreateFile(path, 0, 0, 0x100);
        }
        else if (ext == "MPC")
        {
            stream = BassMpc.BASS_MPC_StreamCreateFile(path, 0, 0, 0x100);
        }
        else if (ext == "ALAC")
        {
            stream = BassAlac.BASS_ALAC_StreamCreateFile(path, 0, 0, 0x100);
        }
        else
        {
            // Extensions not listed above, and names without a dot, go to the core library's own
            // file stream creator.
            stream = BASS_StreamCreateFile(path, 0, 0, 0x100);
        }

        // A result of 0 means the chosen creator failed; BASS_ErrorGetCode then gives the cause.
        return stream;
    }
    
    /// <summary>
    /// Reads one float through a four-byte unmanaged buffer, since the import writes the attribute
    /// value to a pointer; Marshal.SizeOf&lt;float&gt;(0) yields the size of a float.
    /// </summary>
    public static float BASS_ChannelGetAttribute(uint handle, uint attrib)
    {
        var value = Marshal.AllocHGlobal(Marshal.SizeOf<float>(0));
        BASS_ChannelGetAttribute(handle, attrib, value);
        var result = new float[1];
        Marshal.Copy(value,result,0,1);
        Marshal.FreeHGlobal(value);

        return result[0];
    }
    
    /// <summary>
    /// Probes indices 0, 1, 2 and so on, stopping when BASS_GetDeviceInfo returns false: with three
    /// devices, the call for index 3 fails and three names are returned.
    /// </summary>
    public static List<string> GetDeviceNames()
    {
        var deviceNames = new List<string>();
        var devices = new List<BASS_DEVICEINFO>();
        var i = 0;
        while (true)
        {
            try
            {
                var r = BASS_GetDeviceInfo((uint)i, out BASS_DEVICEINFO_Marshal device);
                if (r == false) break;
                deviceNames.Add(Marshal.PtrToStringUTF8(device.name));
                var deviceInfo = new BASS_DEVICEINFO();
                deviceInfo.name = Marshal.PtrToStringUTF8(device.name);
                deviceInfo.driver = Marshal.PtrToStringUTF8(device.driver);
                deviceInfo.flags = device.flags;
                var str = deviceInfo.flags.ToString("X");
                // Either flag bit only triggers the console message; the device is kept in both
                // cases.
                if ((deviceInfo.flags & 0x02000000) != 0 || (deviceInfo.flags & 0x04000000) != 0)
                {
                    Console.WriteLine("SPEAKER or HEADPHONE");
                }
                devices.Add(deviceInfo);
            }
            catch
            {
                // An exception from the native call also ends the scan; the index reached and the
                // last BASS error code are logged, and the names gathered so far are returned.
                var ret = BASS_ErrorGetCode();
                Console.WriteLine("device count={0}, error={1}", i, ret);
                break;
            }
            i++;
        }

        return deviceNames;
    }
    
    /// <summary>
    /// Runs the same scan as GetDeviceNames but keeps each device's name, driver and flags instead
    /// of only the name.
    /// </summary>
    public static List<BASS_DEVICEINFO> GetDevices() 
    {
        var devices = new List<BASS_DEVICEINFO>();
        var i = 0;
        while (true)
        {
            try
            {
                var r = BASS_GetDeviceInfo((uint)i, out BASS_DEVICEINFO_Marshal device);
                if (r == false) break;
                var deviceInfo = new BASS_DEVICEINFO();
                deviceInfo.name = Marshal.PtrToStringUTF8(device.name);
                deviceInfo.driver = Marshal.PtrToStringUTF8(device.driver);
                deviceInfo.flags = device.flags;
                var str = deviceInfo.flags.ToString("X");
                if ((deviceInfo.flags & 0x02000000) != 0 || (deviceInfo.flags & 0x04000000) != 0)
                {
                    Console.WriteLine("SPEAKER or HEADPHONE");
                }
                devices.Add(deviceInfo);
            }
            catch
            {
                Console.WriteLine("device count={0}", i);
                break;
            }
            i++;
        }

        return devices;
    }


    /// <summary>
    /// Requests FFT data with the flag named in the comment; a 2048-sample FFT yields 1024 values,
    /// so exactly 1024 floats are copied and buffer must hold at least that many.
    /// </summary>
    public static int GetChannelData(int stream, [In, Out] float[] buffer, ulong length)
    {
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<float>(0) * 1024);
        var ret = BASS_ChannelGetData((uint)stream, ptr, 0x80000003 /* BASS_DATA_FFT2048 */);

        Marshal.Copy(ptr, buffer, 0, 1024);
        Marshal.FreeHGlobal(ptr);
        return ret;
    }
    
    /// <summary>
    /// Treats length as a byte count for the allocation, the native read and the copy, so buffer
    /// needs at least length elements and length must fit in an int.
    /// </summary>
    public static int GetChannelData(int stream, [In, Out] byte[] buffer, ulong length)
    {
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<byte>(0) * (int)length);
        var ret = Bass.BASS_ChannelGetData((uint)stream, ptr, (uint)length);
            
        Marshal.Copy(ptr, buffer, 0, (int)length);
        Marshal.FreeHGlobal(ptr);
        return ret;
    }
}
