using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace JalnoVan.Linux.Models
{
    /// <summary>
    /// An album described by a cue sheet, or by a group of single files (isGroupped). Lengths are
    /// in whole seconds.
    /// </summary>
    public class CueSheet
    {
        public string Title { get; set; } = "";
        public string Performer { get; set; } = "";
        public string Songwriter { get; set; } = "";
        public string[] Comments { get; set; } = new string[0];
        public Track[] Tracks { get; set; } = new Track[0];
        public int Length { get; set; }
        public bool isGroupped { get; set; }
        public string cueFilePath { get; set; } = "";
        public string AudioFileFullName { get; set; } = "";

        /// <summary>
        /// Reads PERFORMER, SONGWRITER, TITLE, REM COMMENT, FILE, TRACK and INDEX lines; a line
        /// before the first TRACK belongs to the sheet, a later one to the current track. FILE
        /// names are resolved against the cue's own folder. Other lines are skipped.
        /// </summary>
        public void ReadCueSheet(string path, Encoding encoding)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            var comments = new List<string>();
            var tracks = new List<Track>();
            var indices = new List<Index>();
            Track track = null;
            string audioFile = "";
            foreach (string raw in File.ReadAllLines(path, encoding))
            {
                string line = raw.Trim();
                int space = line.IndexOf(' ');
                if (space < 0) continue;
                string keyword = line.Substring(0, space).ToUpper();
                string rest = line.Substring(space + 1).Trim();
                switch (keyword)
                {
                    case "REM":
                        if (rest.ToUpper().StartsWith("COMMENT "))
                            comments.Add(Unquote(rest.Substring(8)));
                        break;
                    case "TITLE":
                        if (track == null) Title = Unquote(rest); else track.Title = Unquote(rest);
                        break;
                    case "PERFORMER":
                        if (track == null) Performer = Unquote(rest); else track.Performer = Unquote(rest);
                        break;
                    case "SONGWRITER":
                        if (track == null) Songwriter = Unquote(rest); else track.Artist = Unquote(rest);
                        break;
                    case "FILE":
                        // The name is quoted, or runs up to the file type that ends the line.
                        string name = rest.StartsWith("\"") ? rest.Substring(1, rest.IndexOf('"', 1) - 1)
                            : rest.Substring(0, rest.LastIndexOf(' ') > 0 ? rest.LastIndexOf(' ') : rest.Length);
                        audioFile = Path.GetFullPath(Path.Combine(folder, name));
                        if (AudioFileFullName == "") AudioFileFullName = audioFile;
                        break;
                    case "TRACK":
                        if (track != null) track.Indices = indices.ToArray();
                        indices = new List<Index>();
                        track = new Track { TrackNumber = int.Parse(rest.Split(' ')[0]), audioFilePath = audioFile };
                        tracks.Add(track);
                        break;
                    case "INDEX":
                        if (track == null) break;
                        string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        int[] msf = parts[1].Split(':').Select(int.Parse).ToArray();
                        indices.Add(new Index(int.Parse(parts[0]), msf[0], msf[1], msf[2]));
                        break;
                }
            }
            if (track != null) track.Indices = indices.ToArray();
            Comments = comments.ToArray();
            Tracks = tracks.ToArray();
        }

        /// <summary>
        /// Each track lasts from its INDEX 01 to the next track's, at 75 frames a second; the last
        /// one runs to the end of the audio file, whose duration becomes the sheet's Length.
        /// </summary>
        public void ParsePlayingTimeOfTracks()
        {
            Info? info = new Helper().GetMetaInfoFromFileAsync(AudioFileFullName);
            Length = info.HasValue ? info.Value.len : 0;
            for (int i = 0; i < Tracks.Length; i++)
            {
                int end = i + 1 < Tracks.Length ? Tracks[i + 1].StartFrames : Length * 75;
                Tracks[i].Length = Math.Max(end - Tracks[i].StartFrames, 0) / 75;
            }
        }

        static string Unquote(string text)
        {
            return text.Trim().Trim('"');
        }
    }

    /// <summary>
    /// One track of an album: its title, performer, start indices and length in seconds.
    /// </summary>
    public class Track
    {
        public string Title { get; set; } = "";
        public int TrackNumber { get; set; }
        public Index[] Indices { get; set; } = new Index[0];
        public string Performer { get; set; } = "";
        public string Artist { get; set; } = "";
        public int Length { get; set; }
        public string audioFilePath { get; set; } = "";

        /// <summary>
        /// The line under the title in the album tree: "mm:ss" and the performer when there is one.
        /// </summary>
        public string TitleExtra
        {
            get => $"{Length / 60:d2}:{Length % 60:d2}" + (string.IsNullOrEmpty(Performer) ? "" : "  " + Performer);
            set { }
        }

        /// <summary>
        /// Where the track starts in its audio file, in frames of 1/75 s: INDEX 01, else its first
        /// index.
        /// </summary>
        [JsonIgnore]
        public int StartFrames
        {
            get
            {
                Index index = Indices.FirstOrDefault(i => i.Number == 1) ?? Indices.FirstOrDefault();
                return index == null ? 0 : (index.Minutes * 60 + index.Seconds) * 75 + index.Frames;
            }
        }
    }

    /// <summary>
    /// A cue sheet INDEX line: its number and its mm:ss:ff time.
    /// </summary>
    public class Index
    {
        public Index(int number, int minutes, int seconds, int frames)
        {
            Number = number;
            Minutes = minutes;
            Seconds = seconds;
            Frames = frames;
        }

        public int Number { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
        public int Frames { get; set; }
    }

    /// <summary>
    /// What Helper reads from an audio file: its tags, length in seconds and rate.
    /// </summary>
    public struct Info
    {
        public TagLib.Tag tags;
        public int len;
        public int rate;
    }
}
