/*
 * Turns a list of file paths into album items for the library. ProcessAudioFiles keeps only
 * supported extensions and first reads cue sheets, which become albums built from the tags and
 * cover of the audio file they reference. It then passes every file not claimed by a cue to
 * ProcessSingleAudioFileAsync. That method gets length, rate and tags from
 * GetMetaInfoFromFileAsync, which reads some formats through BASS and the rest through TagLib.
 * Single files that share an album title are merged into one grouped CueSheet whose indices hold
 * each song's start offset. The two start-time helpers later sum track lengths over such albums.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.Json;
using MetaBrainz.MusicBrainz;
using MetaBrainz.MusicBrainz.CoverArt;
using JalnoVan.Linux.Views;
using System.Net.Http;
using System.Runtime.Versioning;
using JalnoVan.Linux.ViewModels;
using Avalonia.Controls;
using TagLib;

namespace JalnoVan.Linux.Models
{
    public class Helper
    {
        public List<AlbumItem> allItems = new List<AlbumItem>();
        /// <summary>
        /// Entries must be upper case and have no dot, because ProcessAudioFiles upper-cases the
        /// text after the last dot before looking it up here; any extension not listed is skipped
        /// before any metadata is read.
        /// </summary>
        public List<string> supportedAudioFiles = new List<string>
        {
            "MP3",
            "AAC",
            "DSF",
            "DFF",
            "APE",
            "FLAC",
            "M4A",
            "OGG",
            "WAV",
            "WMA",
            "ASF",
            "CUE",
            "WV",
            "TTA",
            "AIF",
            "AIFF",
            "OPUS",
        };
        /// <summary>
        /// Returns whole-second length, a rate value and a tag object. Only the TagLib branch can
        /// return null, when TagLib cannot open the file. The branch is chosen by the upper-cased
        /// suffix.
        /// </summary>
        public Info? GetMetaInfoFromFileAsync(string filename)
        {
            // Takes the text after the last dot of the last path segment, so "a.b.flac" gives
            // "FLAC"; a name with no dot yields the whole name.
            string suffix = filename.Split(Path.DirectorySeparatorChar).Last().Split('.').Last().ToUpper();
            TagLib.Tag tag = null;
            Info info = new Info();
            // Only names ending in ".dsf1" or ".dff1" (any case) take this branch; a plain ".dsf"
            // goes to TagLib and ".dff" to the next branch.
            if (suffix == "DSF1" || suffix == "DFF1")
            {
                uint chanDSD = Bass.BASS_StreamCreateFile2(filename, 0, 0, 0, false);
                ulong interestedLen = Bass.BASS_ChannelGetLength(chanDSD, 0);
                // read id3 tags
                string[] dsdid3Tags = Bass.BASS_ChannelGetTagsID3V2(chanDSD);
                Dictionary<string, string> tagDicts = new Dictionary<string, string>();
                tag = new TagLib.Id3v2.Tag();
                if (dsdid3Tags != null)
                {
                    foreach (string item in dsdid3Tags)
                    {
                        // Each BASS tag string is split on '='; a value that itself contains '='
                        // gives more than two parts and the entry is dropped. A repeated frame id
                        // has its values joined with '|'.
                        string[] tagPair = item.Split('=');
                        if (tagPair.Length == 2)
                        {
                            if (tagDicts.ContainsKey(tagPair[0]))
                            {
                                tagDicts[tagPair[0]] += "|" + tagPair[1];
                            }
                            else
                            {
                                tagDicts.Add(tagPair[0], tagPair[1]);
                            }
                        }
                    }

                    // search id3tags for needed info

                    string txt_album = "";
                    string txt_trackNo = "";
                    string txt_title = "";
                    string txt_date = "";
                    string txt_artist = "";

                    tag.Album = tagDicts.TryGetValue("TALB", out txt_album) ? txt_album : "";

                    // TRCK may look like "3/12"; only the part before '/' is parsed, giving 3. A
                    // missing frame gives track 1, and non-numeric text makes int.Parse throw.
                    tag.Track = (uint)(tagDicts.TryGetValue("TRCK", out txt_trackNo) ? int.Parse(txt_trackNo.Split('/').First<string>()) : 1);

                    tag.Title = tagDicts.TryGetValue("TIT2", out txt_title) ? txt_title : "";

                    // TYER must be a plain integer; a missing frame leaves the year at 0, which
                    // later callers treat as no year.
                    tag.Year = (uint)(tagDicts.TryGetValue("TYER", out txt_date) ? int.Parse(txt_date) : 0);

                    List<string> artistsList = new List<string>();

                    // The artist is the first one present of TOPE, TPE1 and TPE2, in that order,
                    // otherwise an empty string.
                    artistsList.Add(tagDicts.TryGetValue("TOPE", out txt_artist) ? txt_artist
                       : tagDicts.TryGetValue("TPE1", out txt_artist) ? txt_artist
                       : tagDicts.TryGetValue("TPE2", out txt_artist) ? txt_artist : "");

                    tag.Performers = artistsList.ToArray();
                    info.tags = tag;
                }
                // The byte length is converted to seconds and the cast truncates, so 241.7 s is
                // stored as 241.
                ulong pos = Bass.BASS_ChannelGetLength(chanDSD, 0);
                info.len = (int)Bass.BASS_ChannelBytes2Seconds(chanDSD, pos);
                
                var chanInfo = Bass.BASS_ChannelGetInfo(chanDSD);
                float rate = 0;
                // The rate attribute is read only when the channel type equals this constant;
                // otherwise rate stays 0. The float is cast to int before the integer division, so
                // 2822400 becomes 2822.
                if (chanInfo.ctype == 327685u)
                {
                    rate = Bass.BASS_ChannelGetAttribute(chanDSD, 12u);
                }
                info.rate = (int)rate / 1000;

                return info;
            }
            else if (suffix == "DFF" || suffix == "TTA")
            {
                // The album name is the file name up to its first dot, so "Live.Set.dff" gives
                // "Live".
                string album = filename.Split(Path.DirectorySeparatorChar).Last().Split('.').First();
                uint chanDSD = Bass.BASS_StreamCreateFile2(filename, 0, 0, 0, false);
                var pos = Bass.BASS_ChannelGetLength(chanDSD, 0);
                info.len = (int)Bass.BASS_ChannelBytes2Seconds(chanDSD, pos);

                // No tags are read for this branch: album and title both use the file-name part,
                // the track is 1 and there are no performers. Unlike the first branch, the rate is
                // stored without dividing by 1000.
                tag = new TagLib.Id3v2.Tag();
                tag.Album = album;
                tag.Track = 1;
                tag.Title = album;
                tag.Year = 0;
                tag.Performers = null;
                info.tags = tag;

                var chanInfo = Bass.BASS_ChannelGetInfo(chanDSD);
                float rate = 0;
                rate = Bass.BASS_ChannelGetAttribute(chanDSD, 12u);
                info.rate = (int)rate;
                Bass.BASS_StreamFree(chanDSD);

                return info;
            }
            else        // use Taglib
            {
                TagLib.File tagFile = null;
                try
                {
                    // Any TagLib open failure makes the whole call return null, which
                    // ProcessSingleAudioFileAsync treats as an unusable file.
                    tagFile = TagLib.File.Create(filename);
                }
                catch (Exception)
                {
                    return null;
                }
                // The tag family is chosen from the suffix. Any suffix not in the switch, such as
                // "CUE", falls back to Id3v2.
                TagTypes tagType = TagLib.TagTypes.Id3v2;

                switch (suffix)
                {
                    case "FLAC":
                    case "OPUS":
                    case "OGG":
                        tagType = TagLib.TagTypes.Xiph;
                        break;
                    case "APE":
                    case "WV":
                        tagType = TagLib.TagTypes.Ape;
                        break;
                    case "AIFF":
                    case "MP3":
                    case "WAV":
                    case "AAC":
                    case "DSF":
                    case "AIF":
                        tagType = TagLib.TagTypes.Id3v2;
                        break;
                    case "M4A":
                    case "MP4":
                        tagType = TagLib.TagTypes.Apple;
                        break;
                    case "ASF":
                    case "WMA":
                        tagType = TagLib.TagTypes.Asf;
                        break;
                    default:
                        tagType = TagLib.TagTypes.Id3v2;
                        break;
                }

                tag = tagFile.GetTag(tagType);
                try
                {
                    info.len = (int)tagFile.Properties.Duration.TotalSeconds;
                }
                catch
                {
                    info.len = 0;
                }
                // A zero length, either read from the file or set after an exception, falls back
                // to measuring the stream through BASS.
                if (info.len == 0)
                {
                    tagFile.Dispose();
                    var stream = Bass.BASS_StreamCreateFile2(filename, 0, 0, 0, false);
                    var pos = Bass.BASS_ChannelGetLength(stream, 0);
                    info.len = (int)Bass.BASS_ChannelBytes2Seconds(stream, pos);
                    Bass.BASS_StreamFree(stream);
                }
                try
                {
                    info.rate = tagFile.Properties.AudioBitrate;
                }
                catch
                {
                    info.rate = 0;
                }

                tagFile.Dispose();
                info.tags = tag;
                return info;
            }
        }
        /// <summary>
        /// True when the cue's audio file exists on disk or the album's category is "MusicLibrary".
        /// Any exception, for example from a null CueObj, yields false.
        /// </summary>
        bool CheckAudioFileExist(AlbumItem item)
        {
            try
            {
                if (System.IO.File.Exists(item.CueObj.AudioFileFullName) || item.AlbumCategory == "MusicLibrary")
                {
                    return true;
                }
                else return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Exact string match; returns the matching entry or null.
        /// </summary>
        string FindAudioFileInList(string file, List<String> files)
        {
            return files.Find(f => f == file);
        }
        /// <summary>
        /// Returns the first item whose cue points at the given audio path, or null;
        /// ProcessAudioFiles uses this to avoid adding the same audio file twice.
        /// </summary>
        AlbumItem FindAudioFileInList(string file, List<AlbumItem> items)
        {
            return items.Find(x => x.CueObj.AudioFileFullName == file);
        }
        /// <summary>
        /// Returns the first embedded picture's bytes, or the default cover when the file has none
        /// or reading the picture fails. It returns null if the file cannot be opened or the
        /// default cover cannot be read.
        /// </summary>
        public byte[] GetImageBytesFromAudioFile(string filename)
        {
            try
            {
                using TagLib.File f = TagLib.File.Create(filename);
                TagLib.Picture[] pics = new Picture[1];
                byte[] content = AlbumItem.GetBytesFromFile(Machine.GetDefaultCoverImage());
                if (f.Tag.Pictures.Count() > 0)
                {
                    try
                    {
                        content = f.Tag.Pictures[0].Data.ToArray();
                    }
                    catch (Exception)
                    {

                    }
                }
                return content;
            }
            catch (Exception)
            {
                return null;
            }

        }
        /// <summary>
        /// Wraps one audio file in a one-track album. It returns null when metadata cannot be read
        /// or the length is zero or less.
        /// </summary>
        public AlbumItem? ProcessSingleAudioFileAsync(string filename)
        {
            Console.WriteLine("process single file {0}", filename);
            string suffix = filename.Split(Path.DirectorySeparatorChar).Last().Split('.').Last().ToUpper();
            CueSheet cue = new CueSheet();
            cue.AudioFileFullName = filename;
            var stat = GetMetaInfoFromFileAsync(filename);
            if (!stat.HasValue)
            {
                Console.WriteLine("GetMetaInfoFromFileAsync has no value");
                return null;
            }
            var tag = stat.Value.tags;
            cue.Length = stat.Value.len;
            if (cue.Length <= 0)
            {
                System.Console.WriteLine("Invalid audio file:" + filename);
                return null;
            }
            if (tag.Album == null || tag.Album == "")
            {
                // Without an album tag, the title is the file name up to its first dot, so
                // "01.Intro.mp3" gives "01".
                cue.Title = filename.Split(Path.DirectorySeparatorChar).Last().Split('.').First();
            }
            else
            {
                cue.Title = tag.Album;
            }

            Track t = new Track();
            t.Length = cue.Length;
            t.Title = tag.Title != null ? tag.Title : cue.Title;
            t.TrackNumber = (int)tag.Track;
            // A single zero index means the track starts at the very beginning of its file.
            List<Index> indices = new List<Index> { new Index(0, 0, 00, 00) };
            t.Indices = indices.ToArray();
            t.Performer = (tag.Performers != null && tag.Performers.Count() >= 1 && tag.Performers[0] != null) ? tag.Performers[0] : "";
            t.Artist = (tag.AlbumArtists != null && tag.AlbumArtists.Count() >= 1 && tag.AlbumArtists[0] != null) ? tag.AlbumArtists[0] : "";
            cue.Performer = t.Performer;
            t.audioFilePath = cue.AudioFileFullName;
            cue.Tracks = new Track[] { t };

            byte[] imageBytes = null;                    // 内置cover
            Console.WriteLine("to read default image bytes:" + Machine.GetDefaultCoverImage());
            imageBytes = AlbumItem.GetBytesFromFile(Machine.GetDefaultCoverImage());
            Console.WriteLine("get image bytes");
            // TTA and DFF files keep the default cover and are never opened by TagLib for artwork.
            if (suffix != "TTA" && suffix != "DFF")             // TTA have a bug, taglib C# will crash here
            {
                imageBytes = GetImageBytesFromAudioFile(cue.AudioFileFullName);
                Console.WriteLine("bytes = {0}", imageBytes.Length);
            }

            // The album artist is the first AlbumArtists entry, or a fixed placeholder string when
            // there is none.
            AlbumItem item = new AlbumItem(cue.Title, cue.Length, imageBytes, cue,
                tag.AlbumArtists.Count() > 0 ? tag.AlbumArtists[0] : "未知",
                cue.Performer);
            item.Comment = tag.Comment != null ? tag.Comment : "";
            item.Year = tag.Year != 0 ? tag.Year.ToString() : "";
            item.Rate = stat.Value.rate;

            // Artwork is shown when no preferences are loaded yet or when they ask for it.
            if ((MainWindow.current.DataContext as MainWindowViewModel).pref == null ||
                (MainWindow.current.DataContext as MainWindowViewModel).pref.isArtworkShown)
            {
                item.IsArtworkVisible = true;
            }
            else
            {
                item.IsArtworkVisible = false;
            }

            Console.WriteLine("return item:{0}", item.AlbumTitle);
            return item;
        }

        /// <summary>
        /// The result holds cue albums first, then merged or single-file albums. Both passes skip
        /// audio files already in the result.
        /// </summary>
        public List<AlbumItem> ProcessAudioFiles(List<string> files)
        {
            List<AlbumItem> processedItems = new List<AlbumItem>();
            List<string> processedAudioFiles = new List<string>();
            // Working copy of the input: cue files and the audio files they claim are removed, and
            // whatever remains is read as standalone songs.
            List<string> unprocessedFiles = new List<string>(files);
            processedItems.Clear();
            foreach (var file in files)
            {
                string suffix = file.Split(Path.DirectorySeparatorChar).Last().Split('.').Last().ToUpper();
                Console.WriteLine("we process:" + file);
                if (!supportedAudioFiles.Contains(suffix))
                {
                    unprocessedFiles.RemoveAll(f => f == file);
                    Console.WriteLine("we dont support file:" + file);
                    continue;
                }
                if (suffix == "CUE")
                {
                    CueSheet cue = new CueSheet();
                    try
                    {
                        cue.ReadCueSheet(file, Encoding.UTF8);
                        // A cue is used only if it names an audio file and no earlier cue already
                        // claimed that file; a duplicate cue is just dropped from
                        // unprocessedFiles.
                        if (cue.AudioFileFullName != "" && FindAudioFileInList(cue.AudioFileFullName, processedItems) is null)
                        {
                            byte[] imageBytes = null;                    // 内置cover
                            imageBytes = AlbumItem.GetBytesFromFile(Machine.GetDefaultCoverImage());
                            TagLib.Tag tag = null;
                            Info? stat = new Info();
                            // TTA doesnt support metainfo reading(or i didnt find one), just for now
                            if (cue.AudioFileFullName.Split(Path.DirectorySeparatorChar).Last().Split('.').Last().ToUpper() != "TTA")
                            {
                                imageBytes = GetImageBytesFromAudioFile(cue.AudioFileFullName);
                                stat = GetMetaInfoFromFileAsync(cue.AudioFileFullName);
                                // Skipping here leaves the cue file in unprocessedFiles, so it
                                // later goes through ProcessSingleAudioFileAsync like any other
                                // remaining file.
                                if (!stat.HasValue) continue;
                                tag = stat.Value.tags;
                            }
                            else
                            {
                                tag = new TagLib.Id3v2.Tag();
                            }

                            cue.ParsePlayingTimeOfTracks();
                            cue.cueFilePath = file;
                            if (cue.Title == "" || cue.Title == null)
                            {
                                // try to fix by cue filename
                                cue.Title = cue.cueFilePath.Split(Path.DirectorySeparatorChar).Last();
                            }
                            AlbumItem item = new AlbumItem(cue.Title, cue.Length, imageBytes, cue,
                            tag.AlbumArtists.Count() > 0 ? tag.AlbumArtists[0] : "",
                            tag.Performers.Count() > 0 ? tag.Performers[0] : "");
                            item.Comment = cue.Comments != null && cue.Comments.Count() > 0 ? cue.Comments[0] : "";
                            item.Year = tag.Year != 0 ? tag.Year.ToString() : "";
                            item.Rate = stat.Value.rate;

                            if ((MainWindow.current.DataContext as MainWindowViewModel).pref == null ||
                                (MainWindow.current.DataContext as MainWindowViewModel).pref.isArtworkShown)
                            {
                                item.IsArtworkVisible = true;
                            }
                            else
                            {
                                item.IsArtworkVisible = false;
                            }
                            processedItems.Add(item);
                            // Removes the referenced audio file so it is not read a second time as
                            // a standalone song.
                            string audioFile = FindAudioFileInList(cue.AudioFileFullName, unprocessedFiles);
                            if (audioFile != null) unprocessedFiles.RemoveAll(f => f == audioFile);
                            unprocessedFiles.RemoveAll(f => f == file);
                        }
                        else
                        {
                            if (cue.AudioFileFullName != "")
                            {
                                unprocessedFiles.RemoveAll(f => f == file);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // Every exception is swallowed, whatever its HResult; the cue stays in
                        // unprocessedFiles and the loop goes on.
                        int hr = exc.HResult;
                        if (hr == -2147024891)  // no authority
                        {
                            string filename = file.Split('\\').Last();
                            continue;
                        }
                    }
                }
            }

            // Clears audio files claimed by cues, including files that came before their cue in
            // the input and so were not removed earlier.
            foreach (var item in processedItems)
            {
                unprocessedFiles.RemoveAll(file => file == item.CueObj.AudioFileFullName);
            }
            List<AlbumItem> extraItems = new List<AlbumItem>();

            // Each remaining path is read on its own. Null results and all exceptions are skipped
            // without stopping the loop.
            foreach (var file in unprocessedFiles)
            {
                try
                {
                    AlbumItem item = ProcessSingleAudioFileAsync(file);
                    if (item == null) continue;
                    extraItems.Add(item);
                }
                catch (Exception x)
                {
                    int hr = x.HResult;
                    if (hr == -2147024891)
                    {
                        string filename = file.Split(Path.DirectorySeparatorChar).Last();
                        Console.WriteLine("access denied:" + file);
                        continue;
                    }
                }
            }
            // sort each audiofile 
            extraItems.Sort((AlbumItem f1, AlbumItem f2) =>
            {
                // Orders by album title, then by the single track's number, so each group built
                // below lists songs in track order.
                int cmp = f1.AlbumTitle.CompareTo(f2.AlbumTitle);
                if (cmp == 0) return f1.CueObj.Tracks[0].TrackNumber.CompareTo(f2.CueObj.Tracks[0].TrackNumber);
                else return cmp;
            });
            // do combine tracks here
            var groups = extraItems.GroupBy(i => i.AlbumTitle).ToArray();
            foreach (var group in groups)
            {
                var songs = group.ToList();
                // Two or more songs with one title become a single grouped album; a lone song is
                // added as is unless its file is already present.
                if (songs.Count > 1)
                {
                    CueSheet cueSheet = new CueSheet();
                    int secs = 0;
                    byte[] imageBytes = null;
                    int trackNo = 0;
                    List<Track> tracks = new List<Track>();
                    // This flag lets GetAlbumNextTrackStartTime and GetAlbumPrevTrackStartTime
                    // treat the album as multi-track.
                    cueSheet.isGroupped = true;
                    foreach (AlbumItem song in songs)
                    {
                        Track track = new Track();
                        track.Length = song.Length;
                        track.Title = song.CueObj.Tracks[0].Title;
                        // The start is taken before this song's length is added, so each index
                        // marks where the song starts. Songs of 200 s and 100 s get 0:00 and 3:20.
                        List<Index> indices = new List<Index> { new Index(trackNo, secs / 60, (secs % 60), 0) };
                        secs += song.Length;
                        track.Indices = indices.ToArray();
                        // Tracks are renumbered 1..n in sorted order and the original tag numbers
                        // are dropped.
                        track.TrackNumber = ++trackNo;
                        track.Performer = song.CueObj.Tracks[0].Performer;
                        track.Artist = song.CueObj.Tracks[0].Artist;
                        track.audioFilePath = song.CueObj.AudioFileFullName;
                        tracks.Add(track);
                        // The album cover is taken from the first song in order that carries image
                        // bytes.
                        if (imageBytes == null && song.ImageBytes != null)
                        {
                            imageBytes = song.ImageBytes;
                        }
                    }
                    cueSheet.Length = secs;
                    cueSheet.Tracks = tracks.ToArray();
                    cueSheet.Performer = (tracks[0].Performer != null) ? tracks[0].Performer : "No Performer";
                    // The sheet's main audio path is the first song's file, while each track keeps
                    // its own audioFilePath.
                    cueSheet.AudioFileFullName = tracks[0].audioFilePath;
                    if (imageBytes == null)
                    {
                        imageBytes = AlbumItem.GetBytesFromFile("file_audio.png");
                    }
                    // The artist argument is cueSheet.Songwriter, which nothing here assigns.
                    AlbumItem item = new AlbumItem(group.Key, secs, imageBytes, cueSheet, cueSheet.Songwriter, cueSheet.Performer);
                    item.Year = songs[0].Year;
                    item.Rate = songs[0].Rate;
                    if ((MainWindow.current.DataContext as MainWindowViewModel).pref == null ||
                        (MainWindow.current.DataContext as MainWindowViewModel).pref.isArtworkShown)
                    {
                        item.IsArtworkVisible = true;
                    }
                    else
                    {
                        item.IsArtworkVisible = false;
                    }
                    // A merged album is added only if no album with the same title exists yet, so
                    // a cue album of that title takes precedence.
                    if (processedItems.Find(f => f.AlbumTitle == item.AlbumTitle) == null)
                    {
                        processedItems.Add(item);
                    }
                }
                else if (FindAudioFileInList(songs[0].CueObj.AudioFileFullName, processedItems) is null)
                {
                    processedItems.Add(songs[0]);
                }
            }
            return processedItems;
        }
        /// <summary>
        /// Returns the start, in seconds, of the 0-based track trackIndex by summing the lengths
        /// before it. Lengths 200, 100 and 150 with trackIndex 2 give 300. The result is 0 for a
        /// non-grouped single-track album or when trackIndex is past the last track.
        /// </summary>
        public int GetAlbumNextTrackStartTime(AlbumItem item, int trackIndex)
        {
            int sum = 0;
            if (item.CueObj.isGroupped || item.CueObj.Tracks.Length > 1)
            {
                if (item.CueObj.Tracks.Length > trackIndex)
                {
                    for (int j = 0; j < trackIndex; j++)
                    {
                        sum += item.CueObj.Tracks[j].Length;
                    }
                }
            }
            return sum;
        }
        /// <summary>
        /// Sums one track fewer than GetAlbumNextTrackStartTime, giving the start of track
        /// trackIndex - 1. Lengths 200, 100 and 150 with trackIndex 2 give 200, and trackIndex 0 or
        /// 1 gives 0.
        /// </summary>
        public int GetAlbumPrevTrackStartTime(AlbumItem item, int trackIndex)
        {
            int sum = 0;
            if (item.CueObj.isGroupped || item.CueObj.Tracks.Length > 1)
            {
                if (item.CueObj.Tracks.Length > trackIndex)
                {
                    for (int j = 0; j < trackIndex - 1; j++)
                    {
                        sum += item.CueObj.Tracks[j].Length;
                    }
                }
            }
            return sum;
        }
        /// <summary>
        /// Copies the value's raw bytes in memory order, so the int 1 becomes 01 00 00 00 on a
        /// little-endian machine.
        /// </summary>
        public static unsafe byte[] ConvertToBytes<T>(T value) where T : unmanaged
        {
            byte* ptr = (byte*)&value;
            byte[] b = new byte[sizeof(T)];
            for (int i = 0; i < sizeof(T); i++)
            {
                b[i] = ptr[i];
            }
            return b;
        }
    }
}
