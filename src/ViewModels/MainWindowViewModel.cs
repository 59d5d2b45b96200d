using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.Properties;
using JalnoVan.Linux.Views;
using ReactiveUI;

namespace JalnoVan.Linux.ViewModels
{
    /// <summary>
    /// The main window's view model: the album list, the menus' commands, the preference and
    /// playback. App.axaml makes one before any window exists, so the constructor does not use
    /// MainWindow.current.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        static readonly JsonSerializerOptions listOptions = new JsonSerializerOptions { IgnoreReadOnlyProperties = true };

        public Preference pref;
        public Helper helper = new Helper();
        public Player player = new Player();
        /// <summary>
        /// The album or track last selected in the tree, which the Play button starts from.
        /// </summary>
        public object selectedItem;
        AlbumItem playingAlbum;
        int playingTrack;
        readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        readonly float[] fftData = new float[1024];

        private bool _classes = true;
        public bool Classes
        {
            get => _classes;
            set
            {
                this.RaiseAndSetIfChanged(ref _classes, value);
                this.RaisePropertyChanged(nameof(Classes2));
            }
        }

        public bool Classes2 => !Classes;

        private string _albumFontSize = "25";
        public string albumFontSize
        {
            get => _albumFontSize;
            set => this.RaiseAndSetIfChanged(ref _albumFontSize, value);
        }

        private string _trackFontSize = "20";
        public string trackFontSize
        {
            get => _trackFontSize;
            set => this.RaiseAndSetIfChanged(ref _trackFontSize, value);
        }

        private ObservableCollection<AlbumItem> _allItems = new ObservableCollection<AlbumItem>();
        public ObservableCollection<AlbumItem> allItems
        {
            get => _allItems;
            set => this.RaiseAndSetIfChanged(ref _allItems, value);
        }

        /// <summary>
        /// Reads ~/.jalnovan.json unless the program was started with RESET, loads its default album
        /// list and then applies it, to those albums too. Audio files on the command line are opened
        /// once the window has this view model.
        /// </summary>
        public MainWindowViewModel()
        {
            // SongEnded comes from BASS's end sync on another thread.
            player.SongEnded += () => Dispatcher.UIThread.Post(() => PlayNext(true));
            timer.Tick += (sender, e) => UpdatePlayingTime();
            var app = Application.Current as App;
            string confile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".jalnovan.json");
            if ((app == null || !app.isReset) && File.Exists(confile))
            {
                pref = JsonSerializer.Deserialize<Preference>(File.ReadAllText(confile));
                if (!string.IsNullOrEmpty(pref.defaultAlbumList) && File.Exists(pref.defaultAlbumList))
                {
                    LoadAlbumList(pref.defaultAlbumList);
                }
                RefreshMainWindow(pref);
            }
            var files = app?.ml_args?.Where(a => a.ToUpper() != "RESET").ToList();
            if (files != null && files.Count > 0)
            {
                Dispatcher.UIThread.Post(() => AddAudioFiles(files, false));
            }
        }

        /// <summary>
        /// Applies theme, font sizes, artwork, audio device and DoP from the preference.
        /// </summary>
        public void RefreshMainWindow(Preference p)
        {
            Classes = p.classes;
            albumFontSize = p.albumFontSize;
            trackFontSize = p.trackFontSize;
            foreach (var item in allItems)
            {
                item.IsArtworkVisible = p.isArtworkShown;
            }
            player.deviceID = p.deviceID;
            player.isDoP = p.dop;
        }

        /// <summary>
        /// Builds albums from the files through Helper; they replace the list, or are appended.
        /// </summary>
        public void AddAudioFiles(List<string> files, bool append)
        {
            var items = helper.ProcessAudioFiles(files);
            if (!append)
            {
                allItems.Clear();
            }
            foreach (var item in items)
            {
                allItems.Add(item);
            }
        }

        async System.Threading.Tasks.Task<List<string>> PickAudioFiles()
        {
            var files = await MainWindow.current.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Resources.ChooseAFile,
                AllowMultiple = true,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new FilePickerFileType(Resources.OpenAudioFiles)
                    {
                        Patterns = helper.supportedAudioFiles.Select(s => "*." + s.ToLower()).ToArray()
                    }
                }
            });
            return files.Select(file => file.Path.LocalPath).ToList();
        }

        public async void OpenCommand()
        {
            var files = await PickAudioFiles();
            if (files.Count > 0) AddAudioFiles(files, false);
        }

        public async void AddCommand()
        {
            var files = await PickAudioFiles();
            if (files.Count > 0) AddAudioFiles(files, true);
        }

        /// <summary>
        /// An album list is allItems as UTF-8 JSON; the parameter names that encoding.
        /// </summary>
        public async void LoadListCommand2(object encoding)
        {
            var files = await MainWindow.current.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Resources.LoadAlbumList,
                FileTypeFilter = new List<FilePickerFileType> { new("*.mf") { Patterns = new[] { "*.mf" } } }
            });
            if (files.Count > 0) LoadAlbumList(files[0].Path.LocalPath);
        }

        public async void SaveListCommand2(object encoding)
        {
            var file = await MainWindow.current.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Resources.SaveAlbumList,
                DefaultExtension = "mf",
                FileTypeChoices = new List<FilePickerFileType> { new("*.mf") { Patterns = new[] { "*.mf" } } }
            });
            if (file != null) SaveAlbumList(file.Path.LocalPath);
        }

        public void LoadAlbumList(string path)
        {
            var items = JsonSerializer.Deserialize<List<AlbumItem>>(File.ReadAllText(path, Encoding.UTF8), listOptions);
            allItems = new ObservableCollection<AlbumItem>(items);
        }

        public void SaveAlbumList(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(allItems, listOptions), Encoding.UTF8);
        }

        public void ClearListCommand()
        {
            allItems.Clear();
        }

        public void PreferenceCommand()
        {
            new PreferenceDialog().ShowDialog(MainWindow.current);
        }

        public void QuitCommand()
        {
            (Application.Current as App).QuitCommand();
        }

        public void Utils_EditMetaInfoCommand()
        {
            new EditAlbumMetaInfoWindow2().Show(MainWindow.current);
        }

        public void ConverterCommand()
        {
            new FormatConverterWindow().Show(MainWindow.current);
        }

        public void CDRipperCommand()
        {
            new CDRipperWindow().Show(MainWindow.current);
        }

        public void NetRadioCommand()
        {
            new NetRadioWindow().Show(MainWindow.current);
        }

        /// <summary>
        /// Opens the user guide, the README shipped beside the program.
        /// </summary>
        public void DocumentCommand()
        {
            OpenWithDesktop(Path.Combine(AppContext.BaseDirectory, "README.md"));
        }

        public void AboutCommand()
        {
            MessageBox.Show(MainWindow.current, Resources.JalnoVan + " " + Assembly.GetExecutingAssembly().GetName().Version,
                Resources.About, MessageBox.MessageBoxButtons.Ok, 400, 200);
        }

        /// <summary>
        /// The album a tree row belongs to: the row itself, or the album holding the track.
        /// </summary>
        AlbumItem AlbumOf(object row)
        {
            return row as AlbumItem ?? (row is Track track ? allItems[FindIndexOf(track).Item1] : null);
        }

        /// <summary>
        /// Where a track stands: (album index, track index), or (-1, -1) when no album holds it.
        /// </summary>
        public (int, int) FindIndexOf(Track track)
        {
            for (int i = 0; i < allItems.Count; i++)
            {
                int j = Array.IndexOf(allItems[i].CueObj.Tracks, track);
                if (j >= 0) return (i, j);
            }
            return (-1, -1);
        }

        public void ContextMenuCommand_Play(object row)
        {
            PlayTrack(AlbumOf(row), row is Track track ? FindIndexOf(track).Item2 : 0);
        }

        public void ContextMenuCommand_Info(object row)
        {
            var album = AlbumOf(row);
            var vm = new InfoWindowViewModel();
            vm.item = album;
            vm.helper = helper;
            vm.SetItemValues(album);
            vm.LoadCover();
            new InfoWindow { DataContext = vm }.Show(MainWindow.current);
        }

        public void ContextMenuCommand_MetaInfo(object row)
        {
            new EditAlbumMetaInfoWindow(AlbumOf(row), helper).Show(MainWindow.current);
        }

        /// <summary>
        /// Opens the folder that holds the row's audio file in the desktop's file manager.
        /// </summary>
        public void ContextMenuCommand_Show(object row)
        {
            string file = row is Track track && track.audioFilePath != "" ? track.audioFilePath : AlbumOf(row).CueObj.AudioFileFullName;
            OpenWithDesktop(Path.GetDirectoryName(file));
        }

        public void ContextMenuCommand_Remove(object row)
        {
            allItems.Remove(AlbumOf(row));
        }

        static void OpenWithDesktop(string path)
        {
            string opener = Machine.GetOS() == 2 ? "explorer" : Machine.GetOS() == 3 ? "open" : "xdg-open";
            Process.Start(new ProcessStartInfo(opener, "\"" + path + "\"") { UseShellExecute = false });
        }

        /// <summary>
        /// Pauses or resumes a stream that is playing or paused; otherwise plays the selected
        /// track, else the first track of the selected (or first) album.
        /// </summary>
        public void OnPlayClickCommand()
        {
            if (player.state == State.Playing || player.state == State.Paused)
            {
                player.PlayPause();
            }
            else if (selectedItem is Track track && FindIndexOf(track).Item1 >= 0)
            {
                ContextMenuCommand_Play(track);
            }
            else if ((selectedItem as AlbumItem ?? allItems.FirstOrDefault()) is AlbumItem album)
            {
                PlayTrack(album, 0);
            }
        }

        public void OnStopClickCommand()
        {
            player.Stop();
            timer.Stop();
        }

        public void OnFFClickCommand()
        {
            if (playingAlbum != null) PlayNext(false);
        }

        /// <summary>
        /// The previous track, or the last track of the previous album at an album's start.
        /// </summary>
        public void OnFBClickCommand()
        {
            if (playingAlbum == null) return;
            if (playingTrack > 0)
            {
                PlayTrack(playingAlbum, playingTrack - 1);
            }
            else if (allItems.IndexOf(playingAlbum) > 0)
            {
                var album = allItems[allItems.IndexOf(playingAlbum) - 1];
                PlayTrack(album, album.CueObj.Tracks.Length - 1);
            }
        }

        /// <summary>
        /// The next track, or the next album's first. At a cue album's song end its one file has
        /// played every track, so the next album follows; past the last album playback stops.
        /// </summary>
        void PlayNext(bool songEnded)
        {
            int album = allItems.IndexOf(playingAlbum);
            bool fileEnded = songEnded && !playingAlbum.CueObj.isGroupped;
            if (!fileEnded && playingTrack + 1 < playingAlbum.CueObj.Tracks.Length)
            {
                PlayTrack(playingAlbum, playingTrack + 1);
            }
            else if (album >= 0 && album + 1 < allItems.Count)
            {
                PlayTrack(allItems[album + 1], 0);
            }
            else if (songEnded)
            {
                OnStopClickCommand();
            }
        }

        /// <summary>
        /// Seconds from the start of the audio file to the track: a cue album's tracks share one
        /// file, a grouped album's tracks each have their own.
        /// </summary>
        int TrackStart(AlbumItem album, int index)
        {
            return album.CueObj.isGroupped ? 0 : helper.GetAlbumNextTrackStartTime(album, index);
        }

        /// <summary>
        /// Plays a track and marks its album with the note.
        /// </summary>
        public void PlayTrack(AlbumItem album, int index)
        {
            playingAlbum = album;
            playingTrack = index;
            var note = new Bitmap(AssetLoader.Open(new Uri("avares://JalnoVan.Linux/Assets/note.png")));
            foreach (var item in allItems)
            {
                item.note = item == album ? note : null;
            }
            var track = album.CueObj.Tracks[index];
            player.PlayAudioFile(album.CueObj.isGroupped ? track.audioFilePath : album.CueObj.AudioFileFullName, TrackStart(album, index));
            timer.Start();
        }

        /// <summary>
        /// Seeks to a percentage of the playing track.
        /// </summary>
        public void SeekTo(double percent)
        {
            if (playingAlbum == null) return;
            var track = playingAlbum.CueObj.Tracks[playingTrack];
            player.SeekToTime(TrackStart(playingAlbum, playingTrack) + (int)(track.Length * percent / 100));
        }

        static string FormatTime(int seconds)
        {
            return TimeSpan.FromSeconds(Math.Max(seconds, 0)).ToString(@"hh\:mm\:ss");
        }

        /// <summary>
        /// The timer's work while playing: the position within the current track, the track that
        /// a cue album has moved on to, and the FFT picture.
        /// </summary>
        void UpdatePlayingTime()
        {
            if (player.state != State.Playing || playingAlbum == null || MainWindow.current == null) return;
            int position = player.GetCurrentPlayingTime();
            var tracks = playingAlbum.CueObj.Tracks;
            if (!playingAlbum.CueObj.isGroupped && playingTrack + 1 < tracks.Length && position >= TrackStart(playingAlbum, playingTrack + 1))
            {
                playingTrack++;
                (MainWindow.current as IMainWindow).updateTrackSelection(tracks[playingTrack]);
            }
            int elapsed = position - TrackStart(playingAlbum, playingTrack);
            int length = tracks[playingTrack].Length;
            (MainWindow.current as IMainWindow).updateSliderValue(length > 0 ? Math.Min(100.0 * elapsed / length, 100) : 0,
                FormatTime(elapsed), FormatTime(length - elapsed));
            DrawFFT();
        }

        /// <summary>
        /// Draws the playing stream's spectrum as bars into the fft image.
        /// </summary>
        void DrawFFT()
        {
            var image = MainWindow.current.FindControl<Image>("fft");
            int width = (int)image.Width, height = (int)image.Height;
            Bass.GetChannelData((int)player.stream, fftData, 1024);
            var buffer = new byte[width * height * 3];
            for (int x = 0; x < width; x++)
            {
                // The lower half of the spectrum spread over the width; sqrt lifts quiet bins.
                int bar = (int)Math.Min(Math.Sqrt(fftData[x * 512 / width]) * height, height);
                for (int y = height - bar; y < height; y++)
                {
                    int i = (y * width + x) * 3;
                    buffer[i] = 0xFF;
                    buffer[i + 1] = (byte)(0xFF * y / height);
                    buffer[i + 2] = 0x40;
                }
            }
            image.Source = Machine.GetBitmapFromRGBBuffer(buffer, width, height);
        }
    }
}
