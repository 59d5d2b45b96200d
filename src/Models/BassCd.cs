using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace JalnoVan.Linux.Models;

/// <summary>BassCd.dll contains functions that are used to read audio CDs and CD drives.</summary>
public class BassCd
{
    /// <summary>Assembly for the dynamic library.</summary>
    public const string BassAssembly = "libbasscd.so";

    /// <summary>Obtains the ID of the disc in a drive.</summary>
    /// <returns>
    /// If successful, then the ID of the CD in the specified drive is returned, else <c>null</c> is returned. Use
    /// <see cref="Bass.BASS_ErrorGetCode" /> to get the error code.
    /// </returns>
    /// <param name="driver">The drive/driver number (0=first CD drive) <br /> <c>-1</c> = CDDA drive list query mode.</param>
    /// <param name="id">The ID to retrieve.</param>
    /// <remarks>
    /// <para>
    /// <c>Note</c>In CDDA drive list query mode (driver=-1) strings are returned delimited by \n. The returned
    /// string must be processed here and can not be returned unprocessed to managed code.
    /// </para>
    /// </remarks>
    [DllImport("libbasscd.so", EntryPoint = "BASS_CD_GetID")]
    public static extern IntPtr BASS_CD_GetID(uint driver, uint id);

    /// <summary>Obtains the ID of the disc in a drive.</summary>
    /// <returns>
    /// If successful, then the ID of the CD in the specified drive is returned, else <c>null</c> is returned. Use
    /// <see cref="Bass.BASS_ErrorGetCode" /> to get the error code.
    /// </returns>
    /// <param name="driver">The drive/driver number (0=first CD drive) <br /> <c>-1</c> = CDDA drive list query mode.</param>
    /// <param name="id">The ID to retrieve.</param>
    /// <remarks>
    /// <para>
    /// <c>Note</c>In CDDA drive list query mode (driver=-1) strings are returned delimited by \n. The returned
    /// string must be processed here and can not be returned unprocessed to managed code.
    /// </para>
    /// </remarks>
    public static string BASS_CD_GetID2(uint driver, uint id)
    {
        // Reads the returned pointer as an ANSI string.
        return Marshal.PtrToStringAnsi(BASS_CD_GetID(driver, id));
    }

    /// <summary>Retrieves the length of a track on an audio CD.</summary>
    /// <returns>If successful, then the length of the track is returned, else 0xffffffff is returned (-1). Use <see cref="Bass.BASS_ErrorGetCode" /> to get the error code.</returns>
    /// <param name="driver">The drive/driver number (0=first CD drive).</param>
    /// <param name="track">The track to get the length of (0=first).</param>
    [DllImport("libbasscd.so", EntryPoint = "BASS_CD_GetTrackLength")]
    public static extern uint BASS_CD_GetTrackLength(uint driver, uint track);

    /// <summary>Gets the number of tracks on an audio CD.</summary>
    /// <returns>
    /// If successful, then the number of tracks on the CD is returned, else an error code is returned. Use
    /// <see cref="Bass.BASS_ErrorGetCode" /> to get the error code.
    /// </returns>
    /// <param name="driver">The drive/driver number (0=first CD drive).</param>
    [DllImport("libbasscd.so", EntryPoint = "BASS_CD_GetTracks")]
    public static extern int BASS_CD_GetTracks(uint driver);

    /// <summary>Retrieves the track number of the specified CD stream.</summary>
    /// <returns>
    /// If successful, then the track number of the specified HSTREAM is returned, else 0xffffffff is returned (-1). Use
    /// <see cref="Bass.BASS_ErrorGetCode" /> to get the error code.
    /// </returns>
    /// <param name="handle">The audio CD stream handle.</param>
    [DllImport("libbasscd.so", EntryPoint = "BASS_CD_StreamGetTrack")]
    public static extern uint BASS_CD_StreamGetTrack(uint handle);

    /// <summary>
    /// Opens a stream for one track of the given drive; 0 is returned on failure, as for the other
    /// stream creators.
    /// </summary>
    [DllImport("libbasscd.so", EntryPoint = "BASS_CD_StreamCreate")]
    public static extern uint BASS_CD_StreamCreate(uint drive, uint track, uint flags);

    /// <summary>
    /// Selects the interface to use for reading an audio CD on Linux and macOS (Mac Catalyst uses AVFoundation).
    /// </summary>
    /// <param name="iface">The interface to use (0=SCSI, 1=CDROM, 2=ADRAW)</param>
    [DllImport("libbasscd.so", EntryPoint = "BASS_CD_SetInterface")]
    public static extern uint BASS_CD_SetInterface(uint iface);

    /// <summary>Checks if a CD is in the specified drive.</summary>
    /// <returns>If a CD is in the drive, then <c>true</c> is returned, else <c>false</c> is returned. Use <see cref="Bass.BASS_ErrorGetCode" /> to get the error code.</returns>
    /// <param name="driver">The drive/driver number (0=first CD drive).</param>
    [DllImport("libbasscd.so", EntryPoint = "BASS_CD_IsReady")]
    public static extern bool BASS_CD_IsReady(uint driver);

    /// <summary>Moves to the specified track position.</summary>
    /// <returns>
    /// If successful, then <c>true</c> is returned, else <c>false</c> is returned. Use
    /// <see cref="Bass.BASS_ErrorGetCode" /> to get the error code.
    /// </returns>
    /// <param name="handle">The audio CD stream handle.</param>
    /// <param name="track">The track to move to (0=first).</param>
    [DllImport("libbasscd.so", EntryPoint = "BASS_CD_StreamSetTrack")]
    public static extern bool BASS_CD_StreamSetTrack(uint handle, uint track);

    /// <summary>Gets information on a device.</summary>
    /// <returns>If successful, then <c>true</c> is returned, else <c>false</c> is returned. Use <see cref="Bass.BASS_ErrorGetCode" /> to get the error code.</returns>
    /// <param name="driver">The drive/driver number (0=first CD drive).</param>
    /// <param name="info">Pointer to a <see cref="BASS_CD_INFO" /> structure to write the information to.</param>
    [DllImport("libbasscd.so", EntryPoint = "BASS_CD_GetInfo")]
    public static extern bool BASS_CD_GetInfo(uint driver, IntPtr info);

    /// <summary>Gets information on a device.</summary>
    /// <returns>
    /// If successful, then a <see cref="BASS_CD_INFO" /> is returned, else <c>null</c> is returned. Use
    /// <see cref="Bass.BASS_ErrorGetCode" /> to get the error code.
    /// </returns>
    /// <param name="drive">The drive/driver number (0=first CD drive).</param>
    public static BASS_CD_INFO? BASS_CD_GetInfo(uint drive)
    {
        // Returns null when BASS reports failure, so callers must check for null before reading
        // the struct.
        IntPtr intPtr;
        BASS_CD_INFO info = default(BASS_CD_INFO);
        intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(info));
        // The handle pins a boxed int, not the buffer; it is freed on both paths so nothing leaks.
        GCHandle gCHandle = GCHandle.Alloc(Marshal.SizeOf(info), GCHandleType.Pinned);
        if (!BASS_CD_GetInfo(drive, intPtr))
        {
            Marshal.FreeHGlobal(intPtr);
            gCHandle.Free();
            return null;
        }

        // The struct is copied out before the unmanaged buffer is freed, so the returned value
        // does not depend on that memory.
        BASS_CD_INFO value = (BASS_CD_INFO)Marshal.PtrToStructure(intPtr, typeof(BASS_CD_INFO));
        Marshal.FreeHGlobal(intPtr);
        gCHandle.Free();
        return value;
    }

    /// <summary>Frees a device for use by other applications.</summary>
    /// <returns>
    /// If successful, then <c>true</c> is returned, else <c>false</c> is returned. Use
    /// <see cref="Bass.BASS_ErrorGetCode" /> to get the error code.
    /// </returns>
    /// <param name="drive">The drive/driver number (0=first CD drive).</param>
    [DllImport("libbasscd.so", EntryPoint = "BASS_CD_Release")]
    public static extern bool BASS_CD_Release(uint drive);

    /// <summary>
    /// Reports the number of milliseconds preceding the specified audio track where the start of the track
    /// can be longer than 2 seconds.
    /// </summary>
    /// <returns>If the track does not have a pregap which can be longer than 2 seconds, then zero is returned, else the length of the pregap in milliseconds is returned.</returns>
    /// <param name="drive">The drive/driver number (0=first CD drive).</param>
    /// <param name="track">The track (0=first).</param>
    [DllImport("libbasscd.so", EntryPoint = "BASS_CD_GetTrackPregap")]
    public static extern uint BASS_CD_GetTrackPregap(uint drive, uint track);
}
