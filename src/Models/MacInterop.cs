using System;
using System.Runtime.InteropServices;
using System.Text;

namespace JalnoVan.Linux.Models;

public class MacInterop
{
    /// <summary>
    /// Copy file located in the given path into a bookmark
    /// </summary>
    /// <returns>
    /// An <see cref="System.IntPtr"/> used to identify the operation
    /// </returns>
    [DllImport("libBookmark.a", EntryPoint = "getBookmarkDataFrom")]
    public static extern IntPtr getBookmarkDataFrom(IntPtr path, out ulong length);

    [DllImport("libBookmark.a", EntryPoint = "getURLFrom")]
    private static extern IntPtr getURLFrom(IntPtr data, int length, out bool stale);

    [DllImport("libBookmark.a", EntryPoint = "startAccessFor")]
    private static extern bool startAccessFor(IntPtr path);
    
    
    /// <summary>
    /// Marshals the path as UTF-8 bytes for the native bookmark call and copies the returned
    /// bookmark into a managed array of the reported length.
    /// </summary>
    public static byte[] getBookmarkDataFrom2(string path, out ulong length)
    {
        byte[] bytePath = Encoding.UTF8.GetBytes(path + "\0");
        // The buffer holds the UTF-8 bytes and a terminating zero byte, as the native side reads a C
        // string.
        IntPtr ptrPath = Marshal.AllocHGlobal(bytePath.Length);
        Marshal.Copy(bytePath, 0, ptrPath, bytePath.Length);
        IntPtr ptr = getBookmarkDataFrom(ptrPath, out length);
        Marshal.FreeHGlobal(ptrPath);
        byte[] data = new byte[length];
        // length comes back as ulong and is cast to int here, so a bookmark must stay under 2 GB
        // to copy.
        Marshal.Copy(ptr, data, 0, (int)length);

        return data;
    }
    
    /// <summary>
    /// Pins the bookmark bytes so the native side sees a fixed address for the whole call; the
    /// handle is freed once the string has been read.
    /// </summary>
    public static string getURLFrom2(byte[] data, int length, out bool stale)
    {
        stale = false;
        var h = GCHandle.Alloc(data, GCHandleType.Pinned);
        var result = Marshal.PtrToStringAuto(getURLFrom(h.AddrOfPinnedObject(), length, out stale));
        h.Free();
        return result;
    }
    
    /// <summary>
    /// Same UTF-8 marshalling as getBookmarkDataFrom2; returns whatever the native start-access
    /// call reports.
    /// </summary>
    public static bool startAccessFor2(string path)
    {
        byte[] bytePath = Encoding.UTF8.GetBytes(path + "\0");
        IntPtr ptrPath = Marshal.AllocHGlobal(bytePath.Length);
        Marshal.Copy(bytePath, 0, ptrPath, bytePath.Length);
        bool started = startAccessFor(ptrPath);
        Marshal.FreeHGlobal(ptrPath);
        if (started)
        {
            Console.WriteLine("startAccessFor " + path + " success");
            return true;
        }
        else
        {
            return false;
        }
    }
}
