/*
 * Holds one album entry for an Avalonia list: its titles, artist, rating and list and category
 * names, a CueSheet with its tracks, and optional cover image bytes. Setting Length builds a
 * display string from the CueSheet's track count and the duration, so CueObj must be assigned
 * first. Selection and artwork-visibility changes are announced through both the class's own
 * PropertyChanged event and ReactiveUI's notification. The note and editMark bitmaps use
 * ReactiveUI's changed-value check instead. The cover is decoded from ImageBytes on every read,
 * with a bundled icon used when there are no bytes.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ReactiveUI;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Reactive.Linq;

namespace JalnoVan.Linux.Models
{
    public class AlbumItem : ReactiveObject
    {
        /// <summary>
        /// Assigns CueObj before Length because the Length setter builds LengthString only when a
        /// cue sheet is present. AlbumList, AlbumCategory and Classes get fixed defaults here.
        /// </summary>
        public AlbumItem(string albumTitle, int length, byte[] imgBytes, CueSheet c, string art, string perf)
        {
            this.Id = Guid.NewGuid();
            ImageBytes = imgBytes;
            AlbumTitle = albumTitle;
            CueObj = c;
            Length = length;
            Artist = art;
            Performer = perf;
            isSelected = false;
            isModified = false;
            AlbumList = "Default";

            AlbumCategory = "Documents";
            Classes = true;
            IsArtworkVisible = true;
        }
        /// <summary>
        /// Leaves Id as an empty Guid. CueObj is still null when Length is set to 0, so
        /// LengthString stays null.
        /// </summary>
        public AlbumItem()
        {
            AlbumTitle = null;
            CueObj = null;
            ImageBytes = null;
            Length = 0;
            Artist = null;
            Performer = null;
            IsArtworkVisible = true;

        }
        /// <summary>
        /// Needs CueObj to be set. An ungrouped sheet gives the cue path line (left out when the
        /// path is empty), the literal label AudioFilePath, then the audio file name. A grouped
        /// sheet lists each track's audio path on its own line, ending with a newline.
        /// </summary>
        public string GetToolTip()
        {
            string ToolTipString = "";
            if (!CueObj.isGroupped)
            {
                ToolTipString = (CueObj.cueFilePath != "" ? CueObj.cueFilePath + "\n" : "") + "AudioFilePath" + "\n" + CueObj.AudioFileFullName;
            }
            else
            {
                string audioFilepathList = "";
                foreach (Track tr in CueObj.Tracks)
                {
                    audioFilepathList += tr.audioFilePath + "\n";
                }
                ToolTipString = "GrouppedString" + "\n" + audioFilepathList;
            }


            return ToolTipString;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        [JsonIgnore]
        private Bitmap _note;
        [JsonIgnore]
        private Bitmap _editMark;
        public Guid Id { get; private set; }

        public string Comment { get; set; }
        public string Year { get; set; }
        public string Artist { get; set; }
        public string Performer { get; set; }
        public int Rate { get; set; }
        public bool Classes { get; set; }
        public string AlbumTitle { get; set; }
        private int _Length;
        public CueSheet CueObj { get; set; }
        public byte[] CueBytes { get; set; }


        [JsonIgnore]
        public Bitmap note
        {
            get { return _note; }
            set { this.RaiseAndSetIfChanged(ref _note, value); }
        }

        [JsonIgnore]
        public Bitmap editMark
        {
            get { return _editMark; }
            set { this.RaiseAndSetIfChanged(ref _editMark, value); }
        }

        /// <summary>
        /// Raises no change notification, so bindings do not refresh when this is set in code.
        /// </summary>
        public bool isExpanded
        {
            get { return _isExpanded; }
            set { _isExpanded = value; }
        }
        private bool _isExpanded;

        //이미지는 AlbumItem 에서 쓴다.
        public byte[] ImageBytes { get; set; }

        private bool _isSelected;

        /// <summary>
        /// Raises a notification on every set, even when the value is unchanged, unlike note and
        /// editMark.
        /// </summary>
        public bool isSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                this.OnPropertyChanged("isSelected");
            }
        }
        private bool _IsArtworkVisible;
        public bool IsArtworkVisible
        {
            get { return _IsArtworkVisible; }
            set
            {
                _IsArtworkVisible = value;
                this.OnPropertyChanged("IsArtworkVisible");
            }
        }
        public bool isModified;
        public bool isItemChangeModified;

        public int Length
        {
            get
            {
                return _Length;
            }
            set
            {
                _Length = value;
                // Example: 754 seconds gives Hour 0, remain 754, Min 12, Sec 34, so the text is
                // the track count, the Tracks resource text, then 12:34; 3725 seconds end in 01:02:05.
                int Hour = _Length / 3600;
                int remain = _Length - Hour * 3600;
                int Min = remain / 60;
                int Sec = (_Length - Hour * 3600) % 60;
                // Without a cue sheet, LengthString keeps whatever value it had before.
                if (CueObj != null)
                {
                    string TrackText = Properties.Resources.Tracks;
                    // The track count is padded to two digits, and the hour part with its colon
                    // appears only when Hour is above zero.
                    LengthString = String.Format("{0:d2} {1}  {2}{3:d2}:{4:d2}", CueObj.Tracks.Count(), TrackText, Hour > 0 ? Hour.ToString("d2") + ":" : "", Min, Sec);
                }
            }
        }

        public string LengthString { get; set; }
        public string AlbumList { get; set; }

        public string AlbumCategory { get; set; }

        /// <summary>
        /// Fires this class's own PropertyChanged event, which hides the one ReactiveObject
        /// declares. It then calls ReactiveUI's RaisePropertyChanged, so subscribers of either
        /// event are told.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
            this.RaisePropertyChanged(propertyName);
        }
        /// <summary>
        /// Reads the whole file at once, and File.ReadAllBytes throws if the file is missing or
        /// unreadable.
        /// </summary>
        public static byte[] GetBytesFromFile(string filename)
        {
            return File.ReadAllBytes(filename);
        }
        //트랙들을 얻어오고 변형해서 내보낸다.
        public ObservableCollection<Track> GetAllTracks
        {
            get
            {
                // Copies the track references into a new collection on every get, so adding or
                // removing items there leaves CueObj.Tracks unchanged.
                return new ObservableCollection<Track>(CueObj.Tracks);
            }
        }

        //이미지를 얻어오는 기능
        public Bitmap GetArtwork
        {
            get
            {
                return GetCover();
            }
        }
        //이미지를 얻어오는 기능
        private Bitmap GetCover()
        {
            // Each call decodes a new Bitmap. When there are no image bytes, the bundled icon
            // asset is loaded instead.
            if (ImageBytes == null)
            {
                return new Bitmap(AssetLoader.Open(new Uri("avares://JalnoVan.Linux/Assets/Icon-167.png")));
            }
            else
            {
                using (var ms = new MemoryStream(ImageBytes))
                {
                    return new Bitmap(ms);

                }
            }
        }

        public void ContextMenuCommand()
        {
            // Only writes a trace line to the console.
            System.Console.WriteLine("contextmenucommand");
        }
    }
}
