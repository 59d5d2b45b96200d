/*
 * Exposes libdiscid's C functions through P/Invoke so managed code can read an audio CD's table of
 * contents and derive its disc identifiers. A caller creates a handle with discid_new, fills it
 * with discid_read, queries it with the getters, then releases it with discid_free.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models
{
	public class DiscidAPI
	{
		/// <summary>
		/// The runtime loads this library when an extern is first called, so a missing library
		/// fails at that call.
		/// </summary>
		public const string BassAssembly = "libdiscid.so";

        [DllImport(BassAssembly, EntryPoint = "discid_new")]
		public static extern nint discid_new();

		/// <summary>
		/// The returned pointer is a native string owned by the handle; copy it with
		/// Marshal.PtrToStringAnsi before discid_free.
		/// </summary>
		[DllImport(BassAssembly, EntryPoint = "discid_get_id")]
		public static extern nint discid_get_id(nint d);

		[DllImport(BassAssembly, EntryPoint = "discid_free")]
		public static extern void discid_free(nint d);

		/// <summary>
		/// Returns zero on failure, after which discid_get_error_msg on the same handle gives the
		/// reason.
		/// </summary>
		[DllImport(BassAssembly, EntryPoint = "discid_read")]
		public static extern int discid_read(nint d, nint device);

		[DllImport(BassAssembly, EntryPoint = "discid_get_error_msg")]
		public static extern nint discid_get_error_msg(nint d);

		[DllImport(BassAssembly, EntryPoint = "discid_get_freedbid")]
		public static extern nint discid_get_freedbid(nint d);

        [DllImport(BassAssembly, EntryPoint = "discid_get_toc_string")]
		public static extern nint discid_get_toc_string(nint d);

        [DllImport(BassAssembly, EntryPoint = "discid_get_default_device")]
		public static extern nint discid_get_default_device(nint d);

        [DllImport(BassAssembly, EntryPoint = "discid_get_first_track_num")]
		public static extern int Discid_get_first_track_num(nint d);

        [DllImport(BassAssembly, EntryPoint = "discid_get_last_track_num")]
		public static extern int Discid_get_last_track_num(nint d);

        [DllImport(BassAssembly, EntryPoint = "discid_get_sectors")]
		public static extern int discid_get_sectors(nint d);

        [DllImport(BassAssembly, EntryPoint = "discid_get_track_offset")]
		public static extern int discid_Gget_track_offset(nint d, int track_num);

        [DllImport(BassAssembly, EntryPoint = "discid_get_track_length")]
		public static extern int discid_get_track_length(nint d, int track_num);
	}
}
