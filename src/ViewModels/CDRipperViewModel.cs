/*
 * Rips an audio CD, or converts a folder of AIFF files, into FLAC, MP3, Ogg, Opus or WAV files for
 * an Avalonia window. The constructor finds the first of drives 0 to 9 that answers
 * BASS_CD_GetInfo, reads its track count and the CDDB entry list into albums, and asks MusicBrainz
 * and the Cover Art Archive for front and back covers. RipperCommand then picks a flow by
 * Machine.GetOS(): one decodes the disc through BASS per track or into one file with a cue sheet,
 * the other encodes the AIFF files of a folder taken from albums. Each flow encodes inside
 * Task.Run and posts its changes to result, items, busy and ripButton back through
 * Dispatcher.UIThread. Fields such as drive, tc, album, the CDDB text fields and cover_data are
 * filled by the constructor or at the start of a rip and read later by the background tasks, so a
 * rip depends on what the constructor found.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.IO;
using System.Reactive;
using System.Threading.Tasks;
using JalnoVan.Linux.Views;
using JalnoVan.Linux.Models;
using Console = System.Console;
using System.Runtime.InteropServices;
using DynamicData;
using System.Collections.Generic;
using System.Linq;
using TagLib;
using MetaBrainz.MusicBrainz.DiscId;
using MetaBrainz.MusicBrainz;
using MetaBrainz.MusicBrainz.Interfaces.Entities;
using MetaBrainz.MusicBrainz.CoverArt;
using System.Net.Http;
using System.Net.Http.Headers;

namespace JalnoVan.Linux.ViewModels {
    /// <summary>
    /// Holds the settings bound to the view (items, result, albums, onefile, directory, covers) and
    /// the BASS drive state that the rip methods reuse; properties raise change notifications
    /// through RaiseAndSetIfChanged, while plain fields such as formatIndex and albumIndex raise
    /// none.
    /// </summary>
    public class CDRipperViewModel : ViewModelBase
    {
        public Cursor CustomCursor { get; }

        private CDTrack[]? _items;
        /// <summary>
        /// Tracks shown in the view as they are ripped; the per-track rip replaces the array with
        /// items.Append(...).ToArray(), so a new reference reaches RaiseAndSetIfChanged and the
        /// change is raised.
        /// </summary>
        public CDTrack[]? items
        {
            get => _items;
            set => this.RaiseAndSetIfChanged(ref _items, value);
        }

        private string _result;
        /// <summary>
        /// Status line for the view; most steps overwrite it, so it shows the latest message, for
        /// example "tracks: 12" replacing the drive-ready text in the constructor.
        /// </summary>
        public string result
        {
            get => _result;
            set => this.RaiseAndSetIfChanged(ref _result, value);
        }

        private  List<string> _albums;
        /// <summary>
        /// CDDB entry lines from BASS_CD_GetID2, filled by the constructor; RipperCommand_Mac
        /// instead reads albums[albumIndex] as a folder path.
        /// </summary>
        public  List<string> albums
        {
            get => _albums;
            set => this.RaiseAndSetIfChanged(ref _albums, value);
        }

        private bool _onefile = true;
        /// <summary>
        /// When true, the default, the whole source goes into one file with a .cue sheet beside it;
        /// when false each track or AIFF file gets its own output file.
        /// </summary>
        public bool onefile
        {
            get => _onefile;
            set => this.RaiseAndSetIfChanged(ref _onefile, value);
        }

        /// <summary>
        /// Output format index: every flow except the one-file CD rip maps 1 to FLAC, 2 to MP3, 3
        /// to Ogg, 4 to Opus and any other value to WAV; the one-file CD rip maps 0 to WAV and any
        /// value outside 0 to 3 to Opus.
        /// </summary>
        public int formatIndex = 1;

        /// <summary>
        /// BASS stream handle used by the per-track CD rip; the one-file CD flow and both folder
        /// flows declare their own locals with this name.
        /// </summary>
        uint stream;
        /// <summary>
        /// Index of the drive chosen by the constructor's scan; when no drive answers, the loop
        /// leaves it at 10.
        /// </summary>
        uint drive;
        /// <summary>
        /// Track titles, lengths and pregaps, with lengths and pregaps in CD sectors (75 per
        /// second); the arrays are sized to tc in the constructor and filled at the start of
        /// RipperCommand_.
        /// </summary>
        CDAlbum album;
        public Button ripButton;
        public ComboBox albumCombox;
        /// <summary>
        /// Added to the BASS_CD_GetID2 request code in RipperCommand_ and used as an index into
        /// albums in RipperCommand_Mac.
        /// </summary>
        public uint albumIndex;
        public string _directory;
        /// <summary>
        /// True from the start of a rip until its background task posts the reset back to the UI
        /// thread.
        /// </summary>
        public bool busy;
        /// <summary>
        /// Album fields parsed from the chosen CDDB entry by RipperCommand_; an empty string means
        /// the key was absent, and the cue sheet writers then skip that REM line.
        /// </summary>
        string AlbumTitle = "";
        string Year = "";
        string Gener = "";
        string DiscID = "";
        string Performer = "";
        string[] Titles;
        /// <summary>
        /// Drive info from the constructor's scan; null after the scan means no drive answered, and
        /// the constructor stops before reading tracks.
        /// </summary>
        BASS_CD_INFO? info;
        IntPtr id;
        /// <summary>
        /// Static, so it holds the window passed to the latest constructor and is shared by all
        /// instances; ripButton and albumCombox are looked up on it.
        /// </summary>
        static CDRipperWindow current;
        /// <summary>
        /// Track count from BASS_CD_GetTracks; it sizes the album arrays, bounds the rip loops and
        /// the cue sheet, and is written as the TrackCount tag in every flow.
        /// </summary>
        int tc;

        public string directory
        {
            get => _directory;
            set => this.RaiseAndSetIfChanged(ref _directory, value);
        }

        Bitmap _cover;
        /// <summary>
        /// Raw bytes kept beside each Bitmap, because TagLib embeds cover_data as the picture
        /// whenever Cover is not null.
        /// </summary>
        byte[] cover_data;
        Bitmap _cover2;
        byte[] cover2_data;
        public Bitmap? Cover
        {
            get => _cover;
            private set => this.RaiseAndSetIfChanged(ref _cover, value);
        }

        public Bitmap? Cover2
        {
            get => _cover2;
            private set => this.RaiseAndSetIfChanged(ref _cover2, value);
        }

        bool _style;
        /// <summary>
        /// The getter reads Classes from the main window's view model and ignores _style, so a
        /// value passed to the setter raises a change but is never read back here.
        /// </summary>
        public bool style
        {
            get => (MainWindow.current.DataContext as MainWindowViewModel).Classes;
            set => this.RaiseAndSetIfChanged(ref _style, value);
        }

        /// <summary>
        /// Sets up state in order: output directory, BASS init, drive scan, track count, CDDB entry
        /// list, then MusicBrainz covers. Most failing steps write result and return early, leaving
        /// later fields at their defaults; for example a failed BASS_CD_GetTracks disables
        /// ripButton, frees BASS and skips the CDDB and cover lookups.
        /// </summary>
        public CDRipperViewModel(CDRipperWindow w)
        {
            current = w;
            items = new CDTrack[0];
            album = (default);
            // HOME comes first; an unset or empty value falls back to the process working
            // directory.
            this.directory = Machine.GetEnv("HOME");
            if (this.directory == null || this.directory == "") {
                this.directory = Directory.GetCurrentDirectory();
            }
            ripButton = current.FindControl<Button>("ripButton");
            // BASS_Free before BASS_Init releases any earlier initialisation, so a second
            // constructor call does not init on top of the first.
            Bass.BASS_Free();
            Bass.BASS_Init(-1, (uint)44100, 2, 0, IntPtr.Zero);
            // Stops at the first drive whose BASS_CD_GetInfo is not null, whether or not it holds
            // a disc. Example: drive 0 returns null and drive 1 answers, so drive stays 1 and
            // result reports drive 1.
            for (drive = 0; drive < 10; drive++)
            {
                info = BassCd.BASS_CD_GetInfo(drive);
                if (info == null)
                {
                    result = $"GetInfo failed: Drive {drive} is not ready";

                }
                else
                {
                    if (BassCd.BASS_CD_IsReady(drive))
                    {
                        result = $"drive {drive} is ready for ripping: {Marshal.PtrToStringAnsi(info.Value.vendor)}; {Marshal.PtrToStringAnsi(info.Value.product)}";
                    }
                    else result = $"drive {drive} has no Disc.";
                    break;
                }

            }

            ripButton = current.FindControl<Button>("ripButton");
            albumCombox = current.FindControl<ComboBox>("albumCombox");
            // No drive answered, so nothing below can run; result keeps the last "GetInfo failed"
            // message.
            if (info == null)
                return;
            // -1 is the failure value; otherwise tc sizes the three album arrays below.
            tc = BassCd.BASS_CD_GetTracks(drive);
            if (tc == -1)
            {
                int err = Bass.BASS_ErrorGetCode();
                Console.WriteLine("Error returned from BASS_CD_GetTracks. code={0}", err);
                result = JalnoVan.Linux.Properties.Resources.GetTracksError;
                ripButton.IsEnabled = false;
                Console.WriteLine($"GetTracks: {err}");
                Bass.BASS_Free();
                return;
            }
            Console.WriteLine("tracks:{0}", tc);
            result = "tracks: " + tc.ToString();
            album.tracks = new string [tc];
            album.lengths =  new uint[tc];
            album.gaps =  new uint[tc];
            string result2 = BassCd.BASS_CD_GetID2(drive, 512);
            // A null reply disables ripping and returns, but BASS stays initialised, unlike the
            // GetTracks failure above.
            if (result2 == null)
            {
                Console.WriteLine("CDDB Query return null.");
                result = JalnoVan.Linux.Properties.Resources.QueryError;
                ripButton.IsEnabled = false;
                return;
            }
            Console.WriteLine($"CDs={result2}");
            // With more than two parts the first line is dropped and lines up to a "." line become
            // entries; otherwise the first line is the only entry. Example:
            // "h\r\ne1\r\ne2\r\n.\r\n" splits into five parts and albums gets e1 and e2.
            string[] cddb = result2.Split("\r\n");
            List<string> albumList = new List<string>();
            if (cddb.Length > 2)
            {

                var list = cddb.ToList();
                list.RemoveAt(0);
                foreach (var item in list)
                {
                    if (item == ".")
                        break;
                    else
                        albumList.Add(item);
                }

            }
            else
            {
                albumList.Add(cddb[0]);
            }
            this.albums = albumList;

            var device = TableOfContents.DefaultDevice;
            var features = TableOfContents.AvailableFeatures;
            // The MusicBrainz disc ID comes from this table of contents, which is read separately
            // from the BASS drive handle.
            TableOfContents toc = TableOfContents.ReadDisc(null, features);
            Query query = new Query();
            // These static settings identify the client on the Cover Art Archive requests made by
            // the fetcher below.
            CoverArt.DefaultContactInfo = new Uri("https://github.com/Zastai/MetaBrainz.MusicBrainz.CoverArt");
            CoverArt.DefaultProductInfo = new ProductHeaderValue("MusicBrainz");
            var fetcher = new CoverArt();
            try
            {
                // An exception from the lookup lands in the outer catch, which clears both covers;
                // an exception from one cover fetch is caught inside and clears only that cover.
                var lookupResult = query.LookupDiscId(toc.DiscId);
                if (lookupResult.Disc?.Releases != null)
                {
                    // Only the first release is used: the loop breaks after one pass whatever it
                    // found.
                    foreach (IRelease release in lookupResult.Disc.Releases)
                    {
                        // This local info is the release's Cover Art Archive record and hides the
                        // BASS_CD_INFO field of the same name inside the loop.
                        var info = release.CoverArtArchive;
                        if (info != null && info.Artwork)
                        {
                            if (info.Front)
                            {
                                try
                                {
                                    Console.WriteLine("Try to get CoverArt from: http://coverartarchive.org/release/" + release.Id.ToString()+"?fmt=json");
                                    CoverArtImage front = fetcher.FetchFront(release.Id);
                                    // The image is copied to bytes first, so cover_data can later
                                    // be embedded by TagLib and the Bitmap is built from its own
                                    // MemoryStream.
                                    cover_data = CDRipperViewModel.ToByteArray(front.Data);
                                    using (Stream stream = new MemoryStream(cover_data))
                                    {
                                        Cover = new Bitmap(stream);
                                    }
                                }
                                catch (Exception ec)
                                {
                                    Cover = null;
                                    Console.WriteLine($"Exception occured: {ec.Message}. Try {"http://coverartarchive.org/release/" + release.Id.ToString()}");
                                    result = $"Get CoverArt exception occured: {ec.Message}. Try {"http://coverartarchive.org/release/" + release.Id.ToString()+"?fmt=json"}";
                                }

                            }
                            if (info.Back)
                            {
                                try
                                {
                                    // Back cover failures are caught and only clear Cover2; result
                                    // is not changed for them.
                                    CoverArtImage back = fetcher.FetchBack(release.Id);
                                    cover2_data = CDRipperViewModel.ToByteArray(back.Data);
                                    using (Stream stream = new MemoryStream(cover2_data))
                                    {
                                        Cover2 = new Bitmap(stream);
                                    }
                                }
                                catch
                                {
                                    Cover2 = null;
                                }

                            }

                        }
                        else
                        {
                            Cover = null;
                            Cover2 = null;
                        }
                        break;
                    }
                }
                else
                {
                    var releases = lookupResult.Releases;

                }
            }
            catch (Exception ex)
            {
                Cover = null;
                Cover2 = null;
                result = "No Release found in MusicBrainz.";

            }
        }

        /// <summary>
        /// Rewinds the stream and keeps calling Read until total reaches Length, since Read may
        /// return fewer bytes than asked; the stream must support Position and Length. Example: a
        /// 10,000-byte stream giving 4,096 bytes per call is read in three calls asking for 10,000,
        /// 5,904 and 1,808 bytes.
        /// </summary>
        public static byte[] ToByteArray(Stream stream)
        {
            stream.Position = 0;
            byte[] buffer = new byte[stream.Length];
            for (int total = 0; total < stream.Length;)
            {
                total += stream.Read(buffer, total, Convert.ToInt32(stream.Length) - total);
            }
            return buffer;
        }

        /// <summary>
        /// Any value from Machine.GetOS() other than 3 rips the disc through BASS; 3 converts AIFF
        /// files from a folder.
        /// </summary>
        async public void RipperCommand()
        {
            if (Machine.GetOS() != 3)
            {
                RipperCommand_();
            }
            else RipperCommand_Mac();
        }

        /// <summary>
        /// Parses the chosen CDDB entry and fills album on the calling thread, then starts one
        /// background task that writes either one file per track or one file for the disc with a
        /// cue sheet. The method returns before encoding ends, and busy stays true until the task
        /// posts it back.
        /// </summary>
        async public void RipperCommand_()
        {

            string out1 = "";
            string out2 = "";
            string out3 = "";
            // busy and the disabled button mark the rip as running before the background task
            // starts.
            busy = true;
            result = "";
            ripButton.IsEnabled = false;

            // A null reply sets the title to "Album" and leaves every track title to the "trackNN"
            // default below.
            out1 = BassCd.BASS_CD_GetID2(drive, 513 + this.albumIndex);
            if (out1 == null)
            {
                int err = Bass.BASS_ErrorGetCode();
                Console.WriteLine("Error returned from BASS_CDID_CDDB_READ. code={0}", err);

                this.AlbumTitle = "Album";

            }
            else
            {
                // Each key is found by IndexOf, its value runs to the next CRLF, and the key is
                // cut off at '='. Example: "DTITLE=Artist / Album\r\n" gives "Artist / Album".
                int start = out1.IndexOf("DTITLE=");
                if (start >= 0)
                {
                    int end = out1.Substring(start).IndexOf("\r\n");
                    string str1 = out1.Substring(start + end);

                    // end is measured from start, so Substring(start, end) spans exactly the key
                    // line without its CRLF.
                    this.AlbumTitle = out1.Substring(start, end);
                    // Split("=", 2)[1] keeps all the text after the first '=', so an '=' inside a
                    // title stays.
                    this.AlbumTitle = this.AlbumTitle.Split("=", 2)[1];

                    // str1 begins at the CRLF ending the first DTITLE line, so a second DTITLE
                    // line is appended and a third is not read. Example: "DTITLE=Long Na" then
                    // "DTITLE=me" gives "Long Name".
                    start = str1.IndexOf("DTITLE=");
                    string s = "";
                    if (start > 0)
                    {
                        end = str1.Substring(start).IndexOf("\r\n");
                        s = str1.Substring(start, end);
                        s = s.Split("=", 2)[1];
                    }
                    this.AlbumTitle += s;

                }

                start = out1.IndexOf("DISCID=");
                if (start >= 0)
                {
                    int end = out1.Substring(start).IndexOf("\r\n");


                    this.DiscID = out1.Substring(start, end);
                    // Split without a count keeps only the text between the first and second '=';
                    // DGENRE, DYEAR and DPERFORMER below are cut the same way.
                    this.DiscID = this.DiscID.Split("=")[1];

                }
                start = out1.IndexOf("DGENRE=");
                if (start >= 0)
                {
                    int end = out1.Substring(start).IndexOf("\r\n");

                    this.Gener = out1.Substring(start, end);
                    this.Gener = this.Gener.Split("=")[1];

                }
                start = out1.IndexOf("DYEAR=");
                if (start >= 0)
                {
                    int end = out1.Substring(start).IndexOf("\r\n");


                    this.Year = out1.Substring(start, end);
                    this.Year = this.Year.Split("=")[1];
                }
                start = out1.IndexOf("DPERFORMER=");
                if (start >= 0)
                {
                    int end = out1.Substring(start).IndexOf("\r\n");

                    this.Performer = out1.Substring(start, end);
                    this.Performer = this.Performer.Split("=")[1];
                }
            }


            // For each track: reset its title and length, read its byte length and pregap from
            // BASS, take its title from the CDDB text, then convert bytes to sectors.
            for (uint i = 0; i < tc; i++)
            {
                album.tracks[i] = "";
                album.lengths[i] = 0;
                uint tlen = BassCd.BASS_CD_GetTrackLength(drive, i);
                uint gap = BassCd.BASS_CD_GetTrackPregap(drive, i);
                if (out1 != null)
                {
                    Console.WriteLine("cddb={0}", out1);
                    // The trailing '=' keeps "TITLE1=" from matching "TITLE11=", while IndexOf
                    // still finds it inside a longer key ending the same way, such as "TTITLE1=";
                    // a second line with the same key is appended as with DTITLE.
                    int start = out1.IndexOf("TITLE" + i.ToString() + "=");
                    int end = out1.Substring(start).IndexOf("\r\n");
                    string str1 = out1.Substring(start, end);
                    string str2 = out1.Substring(start+end);
                    album.tracks[i] = str1.Split("=", 2)[1];
                    start = str2.IndexOf("TITLE" + i.ToString() + "=");
                    string s = "";
                    if (start > 0)
                    {
                        end = str2.Substring(start).IndexOf("\r\n");
                        s = str2.Substring(start, end);
                        s = s.Split("=", 2)[1];
                    }
                    album.tracks[i] += s;
                }
                else if (out3 != null)
                {
                    Console.WriteLine("cddb={0}", out3);
                }
                // unchecked((uint)-1) is 4294967295, the length value this code treats as a data
                // track; such a track keeps length 0.
                if (tlen == unchecked((uint)-1))
                {
                    out2 = " (data)";
                }
                else
                {
                    // Lengths and gaps are kept in 2352-byte CD sectors, 75 to a second. Example:
                    // 42,336,000 bytes is 18,000 sectors, 240 seconds, shown as 04:00.
                    album.lengths[i] = tlen / 2352;
                    album.gaps[i] = gap / 2352;
                    out2 = out2 + $" {album.lengths[i] / 75 / 60:d2}:{album.lengths[i] / 75 % 60:d2}";
                }
                // An empty title, as when out1 is null, becomes track00, track01 and so on.
                if (album.tracks[i] == "")
                {
                    album.tracks[i] = $"track{i:d2}";
                }

            }
            if (onefile == false)
            {
                // Encoding runs off the UI thread. ripButton, busy, items and result are bound to
                // the view, so they are posted back through the dispatcher.
                Task.Run(async () =>
                {
                    // Tracks are ripped one after another on this task; a failed stream creation
                    // re-enables the button, releases the drive and returns, leaving the later
                    // tracks unripped.
                    for (uint track = 0; track < tc; track++)
                    {
                        string ext = "";

                        if (album.tracks[track] == null || album.tracks[track] == "")
                        {
                            album.tracks[track] = $"Track{track:d2}";
                        }
                        // Example: "Song: A/B" becomes "Song-_A-B", then directory is prepended;
                        // the extension is added when the encoder starts.
                        string fileout = string.Format("{0}", album.tracks[track]);
                        fileout = fileout.Replace(' ', '_');
                        fileout = fileout.Replace('/', '-');
                        fileout = fileout.Replace('#', '-');
                        fileout = fileout.Replace(':', '-');
                        fileout = fileout.Replace('\\', '-');
                        fileout = Path.Combine(directory, fileout);

                        // The length column is whole seconds, sectors divided by 75; the number
                        // column is one-based.
                        CDTrack cdtrack = new CDTrack(album.tracks[track], (track + 1).ToString(), "", (album.lengths[track] / 75).ToString(), "");
                        // cdtrack is a new local on each pass, so the posted lambda adds this
                        // track and not a later one.
                        Dispatcher.UIThread.Post(() => items = items.Append(cdtrack).ToArray());
                        // The stream is opened per track, and the same handle feeds both the
                        // encoder and the GetChannelData reads below.
                        stream = BassCd.BASS_CD_StreamCreate(drive, track, 2097152);

                        if (stream == 0)
                        {
                            int err = Bass.BASS_ErrorGetCode();
                            Console.WriteLine("BASS_CD_StreamCreate error: {0}", err);
                            Dispatcher.UIThread.Post(() => result = string.Format("BASS_CD_StreamCreate error: {0}", err));
                            Dispatcher.UIThread.Post(() =>
                            {
                                ripButton.IsEnabled = true;
                                busy = false;
                            });

                            BassCd.BASS_CD_Release(drive);
                            return;
                        }

                        uint encoder = 0;
                        if (formatIndex == 1)
                        {
                            ext = ".flac";
                            encoder = BassFlac_enc.BASS_Encode_FLAC_StartFile(stream, "-0 --bps=768", 14, fileout + ext);
                        }
                        else if (formatIndex == 2)
                        {
                            ext = ".mp3";
                            encoder = BassMp3_enc.BASS_Encode_MP3_StartFile(stream, "-b 720", 14, fileout + ext);
                        }
                        else if (formatIndex == 3)
                        {
                            ext = ".ogg";
                            encoder = BassOgg_enc.BASS_Encode_OGG_StartFile(stream, null, 14, fileout + ext);
                        }
                        else if (formatIndex == 4)
                        {
                            ext = ".opus";
                            encoder = BassOpus_enc.BASS_Encode_OPUS_StartFile(stream, null, 14, fileout + ext);
                        }
                        else
                        {
                            ext = ".wav";
                            encoder = Bass_enc.BASS_Encode_Start(stream, fileout + ext, 64, null, IntPtr.Zero);
                        }
                        if (encoder == 0)
                        {
                            int err = Bass.BASS_ErrorGetCode();
                            Console.WriteLine("BASS_Encode_FLAC_StartFile error: {0}", err);
                        }
                        else
                        {
                            Dispatcher.UIThread.Post(() => result += "BASS_Encode_FLAC_StartFile");

                        }


                        const ulong WRITE = 10240000;
                        byte[] buffer = new byte[WRITE];
                        Dispatcher.UIThread.Post(() => result = "Ripping ....");
                        // Each GetChannelData call pulls up to WRITE bytes of decoded audio
                        // through the encoder attached to stream; the loop ends when a call
                        // returns -1.
                        while (Bass.GetChannelData((int)stream, buffer, (ulong)WRITE) != -1)
                        {

                            // Progress is position over length, both in bytes. Example: 21,168,000
                            // of 42,336,000 bytes shows 50%.
                            float progress = 100f * (Bass.BASS_ChannelGetPosition(stream, 0) / (float)Bass.BASS_ChannelGetLength(stream, 0));
                            Console.WriteLine($"Track {track}: {fileout + ext}: {progress:F0}% completed");
                            // shown is a new local each pass, so every posted update carries the
                            // percentage of its own pass.
                            string shown = $"Track {track}: {progress:F0}% completed.";
                            Dispatcher.UIThread.Post(() => result = shown);
                        };

                        Dispatcher.UIThread.Post(() => result = "Rip Completed");
                        // The encoder is stopped and the stream freed before TagLib opens the
                        // file, so the encoded file is finished when tags are written.
                        Bass_enc.BASS_Encode_Stop(stream);
                        Bass.BASS_StreamFree(stream);
                        try
                        {
                            // A tagging failure is posted to result and the loop moves on to the
                            // next track; a failure in the picture step alone is logged and the
                            // other tags are still saved.
                            TagLib.File file = TagLib.File.Create(fileout + ext);
                            file.Tag.Album = this.AlbumTitle;
                            // Track is the one-based track number.
                            file.Tag.Track =  track + 1;
                            file.Tag.TrackCount = (uint)tc;
                            file.Tag.Title = album.tracks[track];
                            TagLib.Picture pict = new TagLib.Picture();
                            pict.Type = TagLib.PictureType.FrontCover;
                            pict.Description = "Cover";
                            pict.MimeType = "image/jpeg";
                            try
                            {
                                // The fetched front cover is used when Cover is set; otherwise the
                                // bundled icon is loaded and re-saved in its own format to get its
                                // bytes.
                                if (Cover != null) 
                                    pict.Data = cover_data;
                                else
                                {
                                    System.Drawing.Image im = System.Drawing.Image.FromStream(AssetLoader.Open(new Uri("avares://JalnoVan.Linux/Assets/Icon-167.png")));
                                    using (var ms = new MemoryStream())
                                    {
                                        im.Save(ms, im.RawFormat);
                                        pict.Data = ms.ToArray();

                                    }
                                }
                                file.Tag.Pictures = new TagLib.IPicture[1] { pict };
                            }
                            catch (System.Exception ec)
                            {
                                System.Console.WriteLine("Set CoverArt failed:{0}", ec.Message);
                            }
                            file.Save();
                        }
                        catch (System.Exception e)
                        {
                            Dispatcher.UIThread.Post(() => result = Properties.Resources.OperationError + e.Message);
                        }
                    }
                    // Reached after every track, this posts the reset that re-enables ripButton;
                    // the drive is then released.
                    Dispatcher.UIThread.Post(() =>
                    {
                        ripButton.IsEnabled = true;
                        busy = false;
                    });
                    BassCd.BASS_CD_Release(drive);
                });
            }
            else
            {
                // One stream carries the whole disc: it starts at track 0, and each time a read
                // returns below 0, BASS_CD_StreamSetTrack moves the same stream, and so the same
                // encoder, to the next track until that call returns false.
                Task.Run(async () =>
                {

                    // The disc file is named after AlbumTitle. Example: "Best, Of: \"Live\""
                    // becomes "Best-_Of-_Live".
                    string fileout = string.Format("{0}", AlbumTitle);
                    string ext = "";
                    fileout = fileout.Replace(' ', '_');
                    fileout = fileout.Replace('/', '-');
                    fileout = fileout.Replace("\"", "");
                    fileout = fileout.Replace('#', '-');
                    fileout = fileout.Replace(':', '-');
                    fileout = fileout.Replace(',', '-');
                    fileout = Path.Combine(directory, fileout);

                    // This local stream hides the field of the same name for the whole task.
                    uint stream = BassCd.BASS_CD_StreamCreate(drive, 0, 2097152);
                    if (stream == 0)
                    {
                        int err = Bass.BASS_ErrorGetCode();
                        Console.WriteLine("BASS_CD_StreamCreate error: {0}", err);
                        Dispatcher.UIThread.Post(() => result = string.Format("BASS_CD_StreamCreate error: {0}", err));
                        Dispatcher.UIThread.Post(() =>
                        {
                            ripButton.IsEnabled = true;
                            busy = false;
                        });
                        BassCd.BASS_CD_Release(drive);
                        return;
                    }

                    // Here 0 gives WAV and any index outside 0 to 3 gives Opus.
                    if (formatIndex == 1)
                    {
                        ext = ".flac";
                        BassFlac_enc.BASS_Encode_FLAC_StartFile(stream, "-0 --bps=768", 14, fileout + ext);
                    }
                    else if (formatIndex == 0)
                    {
                        ext = ".wav";
                        Bass_enc.BASS_Encode_Start(stream, fileout + ext, 64, null, IntPtr.Zero);
                    }
                    else if (formatIndex == 2)
                    {
                        ext = ".mp3";
                        BassMp3_enc.BASS_Encode_MP3_StartFile(stream, "-b 720", 14, fileout + ext);
                    }
                    else if (formatIndex == 3)
                    {
                        ext = ".ogg";
                        BassOgg_enc.BASS_Encode_OGG_StartFile(stream, "", 14, fileout + ext);
                    }
                    else
                    {
                        ext = ".opus";
                        BassOpus_enc.BASS_Encode_OPUS_StartFile(stream, null, 14, fileout + ext);
                    }
                    Console.WriteLine("Rip CD to: {0}", fileout + ext);
                    Dispatcher.UIThread.Post(() => result = $"Ripping CD to: {fileout + ext}");
                    // track counts finished tracks and is the next track handed to
                    // BASS_CD_StreamSetTrack. Example: on a three-track disc the stream moves to
                    // tracks 1 and 2, and the loop ends once the call for track 3 returns false.
                    int track = 0;
                    while (true)
                    {


                        byte[] buffer = new byte[10240000];
                        // No percentage is posted in this flow; result changes only at track
                        // boundaries.
                        if (Bass.GetChannelData((int)stream, buffer, 10240000) < 0)
                        {
                            Console.WriteLine($"end of tarck {track}");
                            string ended = $"end of tarck {track}";
                            Dispatcher.UIThread.Post(() => result = ended);
                            track++;
                            Console.WriteLine($"Processing track {track}");
                            string next = $"Processing track {track}";
                            Dispatcher.UIThread.Post(() => result = next);

                            if (!BassCd.BASS_CD_StreamSetTrack(stream, (uint)track))
                            {
                                Console.WriteLine("No more tracks");
                                Dispatcher.UIThread.Post(() => result = $"No more tracks");
                                break;

                            }
                        }

                    };
                    // Stopping the encoder finishes the single output file before tags and the cue
                    // sheet are written.
                    Bass_enc.BASS_Encode_Stop(stream);
                    Bass.BASS_StreamFree(stream);
                    Dispatcher.UIThread.Post(() => result = "Rip Completed");
                    try
                    {
                        TagLib.File file = TagLib.File.Create(fileout + ext);
                        file.Tag.Album = this.AlbumTitle;
                        // No Track tag is set, since one file holds the whole disc; Title repeats
                        // the album title.
                        file.Tag.TrackCount = (uint)tc;
                        file.Tag.Title = this.AlbumTitle;
                        TagLib.Picture pict = new TagLib.Picture();
                        pict.Type = TagLib.PictureType.FrontCover;
                        pict.Description = "Cover";
                        pict.MimeType = "image/jpeg";

                        try
                        {
                            if (Cover != null)
                                pict.Data = cover_data;
                            else
                            {
                                System.Drawing.Image im = System.Drawing.Image.FromStream(AssetLoader.Open(new Uri("avares://JalnoVan.Linux/Assets/Icon-167.png")));
                                using (var ms = new MemoryStream())
                                {
                                    im.Save(ms, im.RawFormat);
                                    pict.Data = ms.ToArray();

                                }
                            }
                            file.Tag.Pictures = new TagLib.IPicture[1] { pict };
                        }
                        catch (System.Exception ec)
                        {

                        }
                        file.Save();
                        // The cue sheet shares the audio file's base name and is written after the
                        // tags inside the same try, so a TagLib failure also skips it.
                        using (StreamWriter outputFile = new StreamWriter(fileout + ".cue"))
                        {
                            if (Gener != "")
                                outputFile.WriteLine("REM GENRE {0}", Gener);
                            if (Year != "")
                                outputFile.WriteLine("REM DATE {0}", Year);
                            if (DiscID != "")
                                outputFile.WriteLine("REM DISCID {0}", DiscID);
                            if (Performer != "")
                                outputFile.WriteLine("REM PERFORMER {0}", Performer);
                            outputFile.WriteLine("TITLE \"{0}\"", AlbumTitle);
                            // FILE names the audio file without its folder, so the cue sheet
                            // refers to a file beside it.
                            outputFile.WriteLine("FILE \"{0}\" WAVE", Path.GetFileName(fileout) + ext);
                            uint list_offset = 0;
                            for (uint track1 = 0; track1 < tc; track1++)
                            {
                                // INDEX is the running sum of earlier track lengths in sectors,
                                // split into minutes, seconds and 1/75-second frames. Example: a
                                // first track of 18,037 sectors puts track 02 at 04:00:37.
                                uint msf = list_offset;

                                uint mm = msf / 75 / 60;
                                uint ss = msf / 75 % 60;
                                uint ff = msf % 75;

                                // TRACK numbers are one more than the zero-based index, so the
                                // first track is 01.
                                outputFile.WriteLine("   TRACK {0:d2} AUDIO", track1 + 1);
                                outputFile.WriteLine("      TITLE \"{0}\"", album.tracks[track1]);
                                outputFile.WriteLine("      INDEX 01 {0:d2}:{1:d2}:{2:d2}", mm, ss, ff);
                                list_offset += album.lengths[track1];

                            }
                        }
                    }

                    catch (System.Exception e)
                    {
                        Dispatcher.UIThread.Post(() => result = Properties.Resources.OperationError + e.Message);
                    }

                    Dispatcher.UIThread.Post(() =>
                    {
                        ripButton.IsEnabled = true;
                        busy = false;
                    });
                    BassCd.BASS_CD_Release(drive);
                });
            }
        }

        /// <summary>
        /// Converts the files of the folder albums[albumIndex], keeping only .aiff names in any
        /// letter case, into one output per file or, through a BASS mixer, one output with a cue
        /// sheet. AlbumTitle is the folder path with "/Volumes/" removed, and encoding runs on a
        /// background task as in the disc flow.
        /// </summary>
        async public void RipperCommand_Mac()
        {
            uint track = 0;
            // albums entries are read as folder paths here, so albumIndex must be a valid index
            // into albums.
            string[] audioFiles = Directory.GetFiles(albums[(int)albumIndex]);
            string fileout;
            string ext = "";
            this.AlbumTitle = albums[(int)albumIndex].Replace("/Volumes/","");
            result = "";
            ripButton.IsEnabled = false;
            busy = true;
            if (onefile == false)
            {
                Task.Run(() =>
                {
                    foreach (string audioFile in audioFiles)
                    {
                        // ToUpper makes the match ignore case: "a.aiff" and "b.AIFF" pass, "c.aif"
                        // does not.
                        if (Path.GetExtension(audioFile).ToUpper() == ".AIFF")
                        {

                            fileout = Path.GetFileName(audioFile);
                            // The .aiff extension, in any case, is dropped.
                            fileout = Path.GetFileNameWithoutExtension(fileout);
                            fileout = fileout.Replace(' ', '_');
                            fileout = fileout.Replace('/', '-');
                            fileout = fileout.Replace("\"", "_");
                            fileout = fileout.Replace('\\', '_');
                            // Example: "My Song.aiff" becomes "My_Song" before directory is
                            // prepended.
                            fileout = Path.Combine(directory, fileout);
                            // The file is opened as a stream with the same flags as the disc
                            // streams, and its data is pulled through the encoder the same way.
                            uint stream = Bass.BASS_StreamCreateFile(audioFile, 0, 0, 2097152);
                            if (stream == 0)
                            {
                                int err = Bass.BASS_ErrorGetCode();
                                Console.WriteLine("BASS_CD_StreamCreate error: {0}", err);
                            }
                            uint encoder = 0;

                            if (formatIndex == 1)
                            {
                                ext = ".flac";
                                encoder = BassFlac_enc.BASS_Encode_FLAC_StartFile(stream, "-0 --bps=768", 14, fileout + ext);
                            }
                            else if (formatIndex == 2)
                            {
                                ext = ".mp3";
                                encoder = BassMp3_enc.BASS_Encode_MP3_StartFile(stream, "-b 720", 14, fileout + ext);
                            }
                            else if (formatIndex == 3)
                            {
                                ext = ".ogg";
                                encoder = BassOgg_enc.BASS_Encode_OGG_StartFile(stream, null, 14, fileout + ext);
                            }
                            else if (formatIndex == 4)
                            {
                                ext = ".opus";
                                encoder = BassOpus_enc.BASS_Encode_OPUS_StartFile(stream, null, 14, fileout + ext);
                            }
                            else
                            {
                                ext = ".wav";
                                encoder = Bass_enc.BASS_Encode_Start(stream, fileout + ext, 64, null, IntPtr.Zero);
                            }
                            if (encoder == 0)
                            {
                                int err = Bass.BASS_ErrorGetCode();
                                Console.WriteLine("BASS_Encode_XXX_StartFile error: {0}", err);
                            }
                            else
                            {
                                Dispatcher.UIThread.Post(() => result += "BASS_Encode_FLAC_StartFile");
                            }


                            const ulong WRITE = 10240000;
                            byte[] buffer = new byte[WRITE];
                            Dispatcher.UIThread.Post(() => result = "Ripping ....");
                            while (Bass.GetChannelData((int)stream, buffer, (ulong)WRITE) != -1)
                            {

                                float progress = 100f * (Bass.BASS_ChannelGetPosition(stream, 0) / (float)Bass.BASS_ChannelGetLength(stream, 0));
                                Console.WriteLine($"Track {track}: {fileout + ext}: {progress:F0}% completed");
                                string shown = $"Track {track}: {progress:F0}% completed.";
                                Dispatcher.UIThread.Post(() => result = shown);
                            };

                            Dispatcher.UIThread.Post(() => result = "Rip Completed");
                            Bass_enc.BASS_Encode_Stop(stream);
                            Bass.BASS_StreamFree(stream);
                            try
                            {
                                TagLib.File file = TagLib.File.Create(fileout + ext);
                                file.Tag.Album = this.AlbumTitle;
                                file.Tag.Track = track + 1;
                                file.Tag.TrackCount = (uint)tc;
                                // Title is the cleaned file name, with underscores in place of
                                // spaces.
                                file.Tag.Title = Path.GetFileName(fileout);
                                TagLib.Picture pict = new TagLib.Picture();
                                pict.Type = TagLib.PictureType.FrontCover;
                                pict.Description = "Cover";
                                pict.MimeType = "image/jpeg";
                                try
                                {
                                    if (Cover != null)
                                        pict.Data = cover_data;
                                    else
                                    {
                                        System.Drawing.Image im = System.Drawing.Image.FromStream(AssetLoader.Open(new Uri("avares://JalnoVan.Linux/Assets/Icon-167.png")));
                                        using (var ms = new MemoryStream())
                                        {
                                            im.Save(ms, im.RawFormat);
                                            pict.Data = ms.ToArray();

                                        }
                                    }
                                    file.Tag.Pictures = new TagLib.IPicture[1] { pict };
                                }
                                catch
                                {

                                }
                                file.Save();
                            }
                            catch (System.Exception e)
                            {
                                Dispatcher.UIThread.Post(() => result = Properties.Resources.OperationError + e.Message);
                            }
                            // track counts converted AIFF files only and gives each one its
                            // one-based Track tag.
                            track++;
                        }
                    }
                    // This is posted after the loop, so the button comes back only once every
                    // file is converted.
                    Dispatcher.UIThread.Post(() =>
                    {
                        ripButton.IsEnabled = true;
                        busy = false;
                    });
                });
            }
            else
            {
                Task.Run (() =>
                {
                    // Every AIFF file becomes a channel of one mixer stream, and the encoder reads
                    // from the mixer, so all output goes to one file.
                    uint current_track = 0;
                    int err;

                    List<uint> streamlist = new List<uint>();
                    uint mix = Bass_Mix.BASS_Mixer_StreamCreate(44100, 2, 2195456);
                    uint encoder = 0;
                    // Example: "Greatest 'Hits': Vol/1" becomes "Greatest_Hits__Vol-1".
                    fileout = string.Format("{0}", this.AlbumTitle);
                    fileout = fileout.Replace(' ', '_');
                    fileout = fileout.Replace('/', '-');
                    fileout = fileout.Replace("\"", "");
                    fileout = fileout.Replace("'", "");
                    fileout = fileout.Replace(":", "_");

                    fileout = Path.Combine(directory, fileout);
                    if (formatIndex == 1)
                    {
                        ext = ".flac";
                        encoder = BassFlac_enc.BASS_Encode_FLAC_StartFile(mix, "-0 --bps=768", 14, fileout + ext);
                    }
                    else if (formatIndex == 2)
                    {
                        ext = ".mp3";
                        encoder = BassMp3_enc.BASS_Encode_MP3_StartFile(mix, "-b 720", 14, fileout + ext);
                    }
                    else if (formatIndex == 3)
                    {
                        ext = ".ogg";
                        encoder = BassOgg_enc.BASS_Encode_OGG_StartFile(mix, null, 14, fileout + ext);
                    }
                    else if (formatIndex == 4)
                    {
                        ext = ".opus";
                        encoder = BassOpus_enc.BASS_Encode_OPUS_StartFile(mix, null, 14, fileout + ext);
                    }
                    else
                    {
                        ext = ".wav";
                        encoder = Bass_enc.BASS_Encode_Start(mix, fileout + ext, 64, null, IntPtr.Zero);
                    }
                    if (encoder == 0)
                    {
                        err = Bass.BASS_ErrorGetCode();
                        Console.WriteLine("BASS_Encode_XXX_StartFile error: {0}", err);
                    }
                    else
                    {
                        Dispatcher.UIThread.Post(() => result += "BASS_Encode_FLAC_StartFile");

                    }
                    StreamWriter outputFile;
                    // The cue sheet is written while the channels are added, before any audio is
                    // encoded; if this block throws, ripButton is re-enabled and the task returns
                    // without encoding.
                    try
                    {
                        outputFile = new StreamWriter(fileout + ".cue");
                        if (Gener != "")
                            outputFile.WriteLine("REM GENRE {0}", Gener);
                        if (Year != "")
                            outputFile.WriteLine("REM DATE {0}", Year);
                        if (DiscID != "")
                            outputFile.WriteLine("REM DISCID {0}", DiscID);
                        if (Performer != "")
                            outputFile.WriteLine("REM PERFORMER {0}", Performer);
                        outputFile.WriteLine("TITLE \"{0}\"", this.AlbumTitle);
                        outputFile.WriteLine("FILE \"{0}\" WAVE", Path.GetFileName(fileout) + ext);
                        uint list_offset = 0;
                        foreach (string audioFile in audioFiles)
                        {
                            if (Path.GetExtension(audioFile).ToUpper() == ".AIFF")
                            {
                                string str = Path.GetFileName(audioFile);
                                str = Path.GetFileNameWithoutExtension(str);
                                uint stream = Bass.BASS_StreamCreateFile(audioFile, 0, 0, 2097152);
                                if (stream == 0)
                                {
                                    err = Bass.BASS_ErrorGetCode();
                                    Console.WriteLine("BASS_CD_StreamCreate error: {0}", err);
                                }
                                streamlist.Add(stream);
                                Bass_Mix.BASS_Mixer_StreamAddChannel(mix, stream, 0);
                                // list_offset sums byte lengths and is divided by 2352 to give
                                // sectors. Example: a first file of 42,336,000 bytes is 18,000
                                // sectors, so the second TRACK gets INDEX 04:00:00.
                                ulong tracklen = Bass.BASS_ChannelGetLength(stream, 0);
                                uint msf = list_offset / 2352; ;
                                uint mm = msf / 75 / 60;
                                uint ss = msf / 75 % 60;
                                uint ff = msf % 75;

                                // Pre-increment numbers the first track 01.
                                outputFile.WriteLine("   TRACK {0:d2} AUDIO", ++current_track);
                                outputFile.WriteLine("      TITLE \"{0}\"", str);
                                outputFile.WriteLine("      INDEX 01 {0:d2}:{1:d2}:{2:d2}", mm, ss, ff);
                                Console.WriteLine("INDEX 01 {0:d2}:{1:d2}:{2:d2}", mm, ss, ff);
                                list_offset += (uint)tracklen;
                                track++;
                            }
                        }
                        outputFile.Dispose();
                    }
                    catch (System.Exception e)
                    {
                        Dispatcher.UIThread.Post(() => result = Properties.Resources.OperationError + e.Message);
                        Dispatcher.UIThread.Post(() =>
                        {
                            ripButton.IsEnabled = true;
                            busy = false;
                        });
                        return;
                    }

                    byte[] buffer = new byte[10240000];
                    Dispatcher.UIThread.Post(() => result = "Ripping ....");
                    while (true)
                    {
                        // Each read of the mixer pulls the added channels through it and into the
                        // encoder; the loop ends when GetChannelData returns -1.
                        if (Bass.GetChannelData((int)mix, buffer, 10240000) == -1)
                        {

                            Console.WriteLine("complete");
                            break;
                        }

                        // Progress is measured on the mixer's position and length, not on any one
                        // file.
                        float progress = 100f * (Bass.BASS_ChannelGetPosition(mix, 0) / (float)Bass.BASS_ChannelGetLength(mix, 0));
                        Console.WriteLine($"{fileout + ext}: {progress:F0}% completed");
                        Dispatcher.UIThread.Post(() => result = $"{progress:F0}% completed.");
                    };

                    Dispatcher.UIThread.Post(() => result = "Rip Completed");
                    Bass_enc.BASS_Encode_Stop(mix);
                    Bass.BASS_StreamFree(mix);
                    try
                    {

                        TagLib.File file = TagLib.File.Create(fileout + ext);
                        file.Tag.Album = this.AlbumTitle;
                        // track now holds the number of AIFF files, written as the Track tag of
                        // the single output file.
                        file.Tag.Track = track;
                        file.Tag.TrackCount = (uint)tc;
                        file.Tag.Title = Path.GetFileName(fileout);
                        TagLib.Picture pict = new TagLib.Picture();
                        pict.Type = TagLib.PictureType.FrontCover;
                        pict.Description = "Cover";
                        pict.MimeType = "image/jpeg";
                        try
                        {
                            if (Cover != null)
                                pict.Data = cover_data;
                            else
                            {
                                System.Drawing.Image im = System.Drawing.Image.FromStream(AssetLoader.Open(new Uri("avares://JalnoVan.Linux/Assets/Icon-167.png")));
                                using (var ms = new MemoryStream())
                                {
                                    im.Save(ms, im.RawFormat);
                                    pict.Data = ms.ToArray();

                                }
                            }
                            file.Tag.Pictures = new TagLib.IPicture[1] { pict };
                        }
                        catch
                        {

                        }
                        file.Save();
                    }
                    catch (System.Exception e)
                    {
                        Dispatcher.UIThread.Post(() => result = Properties.Resources.OperationError + e.Message);
                    }

                    Dispatcher.UIThread.Post(() =>
                    {
                        ripButton.IsEnabled = true;
                        busy = false;
                    });


                    }
                );
            }
        }
        /// <summary>
        /// Opens the folder picker of the main window, not of the ripper window, and stores the
        /// chosen folder in directory, which every rip flow combines with its output names.
        /// </summary>
        async public void DirectoryCommand()
        {
            var getDir = await MainWindow.current.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions{Title=JalnoVan.Linux.Properties.Resources.ChooseAFolder, AllowMultiple = false});
            // An empty result leaves directory as it was.
            if (getDir.Count>0)
            {
                // LocalPath is the file-system path, with spaces and other characters decoded.
                directory = getDir[0].Path.LocalPath;
            }
        }
        /// <summary>
        /// Creates a client for one request, sets its headers, and returns the response body from
        /// ProcessRepositoriesAsync; the finally disposes the client whether the request succeeds
        /// or throws, and any exception reaches the caller.
        /// </summary>
        public async Task<string>GetCDDBResponse()
        {
            HttpClient client = new HttpClient();
            try
            {
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Add("User-Agent", ".NET Foundation Repository Reporter");

                return await ProcessRepositoriesAsync(client);
            }
            finally
            {
                client?.Dispose();
            }
        }
        /// <summary>
        /// Sends one GET with a fixed CDDB query string and returns the body as text;
        /// GetStringAsync throws on a failed status, which passes up through GetCDDBResponse.
        /// </summary>
        static async Task<string> ProcessRepositoriesAsync(HttpClient client)
        {
            return await client.GetStringAsync("http://gnudb.gnudb.org/~cddb/cddb.cgi?cmd=cddb+read+soundtrack+9a09340d8&hello=user+host.example+gnutest+0.1&proto=6");
        }
    }
}
