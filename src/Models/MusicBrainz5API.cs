/*
 * Binds mb5_query_new from libmusicbrainz5; callers pass native string pointers for user agent and
 * server, plus a port, and get back a query handle.
 */
using System;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models;

public class MusicBrainz5API
{
    /// <summary>Assembly for the dynamic library.</summary>
    public const string BassAssembly = "libmusicbrainz5.so";

    [DllImport("libmusicbrainz5.so", EntryPoint = "mb5_query_new")]
    public static extern IntPtr mb5_query_new(IntPtr UserAgent, IntPtr Server, int Port);
}
