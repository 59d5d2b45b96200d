/*
 * A window for editing album tags of audio files. Files or folders dropped onto it are read
 * through the helper into album items that the view model lists. Picking another entry in the list
 * first copies the edited fields and cover from the view model back into the previously selected
 * item, then loads the new one. _selectedTrackIndex links these two steps and starts at -1, so the
 * first selection writes nothing back. Only the parameterless constructor wires the DragMe drag
 * source and the window-wide drop target through SetupDnd; getImageFile lets the user pick a cover
 * image.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using TagLib;
using System.IO;
using JalnoVan.Linux.ViewModels;
using System.Reactive.Joins;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using JalnoVan.Linux.Models;
using Avalonia.Themes.Fluent;
using MetaBrainz.MusicBrainz;
using ReactiveUI;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using System.Linq;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Metadata;
using Avalonia.Controls.Shapes;
using System.Reflection;
using System.Timers;
using MetaBrainz.MusicBrainz.CoverArt;
using TextBox = Avalonia.Controls.TextBox;

namespace JalnoVan.Linux.Views
{
    /// <summary>
    /// Window whose view model is EditAlbumMetaInfoViewModel2, created with this window passed in
    /// so the two can reach each other.
    /// </summary>
    public class EditAlbumMetaInfoWindow2 : Window
    {
        
        /// <summary>
        /// Item passed in by the second constructor and handed to its view model; null when the
        /// parameterless constructor is used.
        /// </summary>
        private AlbumItem _item;
        
        /// <summary>
        /// Index into the view model's allItems of the entry shown last; -1 means nothing is
        /// selected yet, so a selection change has nothing to write back.
        /// </summary>
        private int _selectedTrackIndex;
        
        /// <summary>
        /// Reads dropped audio files into AlbumItem objects; its own supportedAudioFiles list
        /// filters the contents of dropped folders.
        /// </summary>
        private Helper _helper;
        
        /// <summary>
        /// Border that SetupDnd looks up by the name DragMe and uses as the drag source.
        /// </summary>
        internal Avalonia.Controls.Border? DragMe;
        
        internal ListBox? albums;
        
        internal StackPanel? StackPanel12;
        
        internal TextBox? trackTitle;
        
        internal StackPanel? StackPanel13;
        
        internal TextBox? albumTitle;
        
        internal StackPanel? StackPanel15;
        
        internal TextBox? albumTNo;
        
        internal StackPanel? StackPanel3;
        
        internal TextBox? performer;
        
        internal StackPanel? StackPanel4;
        
        internal TextBox? artist;
        
        internal StackPanel? StackPanel5;
        
        public AlbumItem item
        {
            get { return this._item; }
            set { this._item = value; }
        }
        
        public int selectedTrackIndex
        {
            get { return this._selectedTrackIndex; }
            set { this._selectedTrackIndex = value; }
        }

        /// <summary>
        /// Upper-case extensions without the leading dot, checked only for single dropped files;
        /// files inside a dropped folder are checked against the helper's list instead.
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
                "WV",     
                "TTA",   
                "AIF",       
                "AIFF"  
            };
        /// <summary>
        /// Opens a 1600x650 window with an empty view model and turns on drag and drop, so tracks
        /// are added by dropping files or folders.
        /// </summary>
        public EditAlbumMetaInfoWindow2()
        {
            this.InitializeComponent();
            this._item = null;
            this._helper = new Helper();
            this._selectedTrackIndex = -1;
            this.DataContext = new EditAlbumMetaInfoViewModel2(this);
            this.Width = 1600;
            this.Height = 650;
            
            // The drag payload is the file at the location of the entry assembly's first module,
            // put into the Files format so a drop target gets a storage file.
            this.SetupDnd("Files", async (DataObject d) =>
            {
                var sp = (this.VisualRoot as TopLevel)!.StorageProvider;
                var file = await sp.TryGetFileFromPathAsync(Assembly.GetEntryAssembly()?.GetModules().FirstOrDefault()?.FullyQualifiedName);
                d.Set(DataFormats.Files, new[] { file });
            }, DragDropEffects.Copy);
        }

        /// <summary>
        /// Logs the new value to the console whenever the changed property is Width or Height;
        /// other properties are ignored.
        /// </summary>
        private void OnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property.Name == "Width")
            {
                Console.WriteLine(string.Format("Width={0}", e.NewValue));

            }
            else if (e.Property.Name == "Height")
            {
                Console.WriteLine(string.Format("Height={0}", e.NewValue));
            }
        }

        /// <summary>
        /// Opens a 500x500 window whose view model starts from the given item; SetupDnd is not
        /// called here, so this window has no drag or drop handlers.
        /// </summary>
        public EditAlbumMetaInfoWindow2(AlbumItem item, Helper helper)
        {
            this.InitializeComponent();
            this._item = item;
            this._helper = helper;
            this._selectedTrackIndex = -1;
            this.Width = 500;
            this.Height = 500;
            this.DataContext = new EditAlbumMetaInfoViewModel2(this, this._item);
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// The &amp;= keeps Move over a control named MoveTarget, and Copy elsewhere, only if the
        /// drag source offers it; data with neither text nor files is then refused.
        /// </summary>
        private static void OnDragOver(object? sender, DragEventArgs e)
        {
            if (e.Source is Control c && c.Name == "MoveTarget")
            {
                e.DragEffects &= (DragDropEffects.Move);
            }
            else
            {
                e.DragEffects &= (DragDropEffects.Copy);
            }

            // Only allow if the dragged data contains text or filenames.
            if (!e.Data.Contains(DataFormats.Text) && !e.Data.Contains(DataFormats.Files))
                e.DragEffects = DragDropEffects.None;
        }

        /// <summary>
        /// Saves the edits for the track that was showing, then shows the newly selected one. The
        /// order matters: the view model still holds the old track's values until SetAlbumTrackInfo
        /// replaces them.
        /// </summary>
        private void Albums_OnSelectionChanged2(object sender, SelectionChangedEventArgs e)
        {
            EditAlbumMetaInfoViewModel2 viewModel = DataContext as EditAlbumMetaInfoViewModel2;
            ListBox lb = sender as ListBox;
            Console.WriteLine("select index=" + lb.SelectedIndex);
            // With no files loaded nothing is written or loaded, and _selectedTrackIndex keeps its
            // value.
            if (viewModel.allFiles == null || viewModel.allFiles.Count == 0)
            {
                return;
            }
            if (_selectedTrackIndex != -1)
            {
                AlbumItem ai = viewModel.allItems[_selectedTrackIndex];
                // The flag stays true only while the fields below are copied into the item and is
                // cleared at the end.
                ai.isItemChangeModified = true;

                ai.AlbumTitle = viewModel.albumTitle;
                ai.Performer = viewModel.performer;
                ai.Artist = viewModel.artist;

                try
                {
                    // Only the first cue track is updated. Empty or non-numeric text gives track
                    // number 0, as the save does.
                    ai.CueObj.Tracks[0].TrackNumber = Int32.TryParse(viewModel.trackNo, out int trackNo) ? trackNo : 0;
                    ai.CueObj.Tracks[0].Title = viewModel.trackTitle;
                }
                catch (Exception e2)
                {
                    Console.WriteLine("error when converting track no:" + e2.Message);
                }



                // If saving the cover fails (for example when no cover is loaded), the bundled
                // Icon-167.png is stored instead, so ImageBytes is still replaced.
                try
                {
                    // The current cover bitmap is encoded into memory and its bytes replace the
                    // item's image.
                    MemoryStream memStream = new MemoryStream();
                    viewModel.Cover.Save(memStream);
                    ai.ImageBytes = memStream.ToArray(); 
                }
                catch
                {
                    Console.WriteLine("image render error");
                    using (MemoryStream memStream = new MemoryStream())
                    {
                        using System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://JalnoVan.Linux/Assets/Icon-167.png")));
                        bmp.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);
                        ai.ImageBytes = memStream.ToArray(); 
                    }
                }
                ai.isItemChangeModified = false;


            }
            // A cleared selection gives -1, which is turned into 0. For example, clearing the
            // selection while entry 3 is shown saves into item 3 and then loads item 0.
            _selectedTrackIndex = getSelectedAlbumTrackIndex(sender, e);
            _selectedTrackIndex = _selectedTrackIndex == -1 ? 0 : _selectedTrackIndex;
            // Loads the chosen track's values into the view model before its selectedIndex is set.
            viewModel.SetAlbumTrackInfo(_selectedTrackIndex);

            viewModel.selectedIndex = _selectedTrackIndex;
        }

        /// <summary>
        /// Reads the index from the event source rather than from sender.
        /// </summary>
        private int getSelectedAlbumTrackIndex(object sender, SelectionChangedEventArgs e)
        {
            ListBox listBox = e.Source as ListBox;
            return listBox.SelectedIndex;
        }

        /// <summary>
        /// Shows an image picker on MainWindow.current and returns the local path of the first
        /// chosen file, or null when nothing is picked. Several files may be chosen, but only the
        /// first is returned.
        /// </summary>
        public async Task<string> getImageFile()
        {

            var storageProvider = TopLevel.GetTopLevel(MainWindow.current).StorageProvider;
            var dialog = new FilePickerOpenOptions
            {
                Title = Properties.Resources.ChooseAFile,
                AllowMultiple = true,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new("*jpeg, *jpg, *png")
                    {
                        
                        Patterns = new[] { "*.jpeg", "*.jpg", "*.png" },
                    },
                }
            };
            var result = await MainWindow.current.StorageProvider.OpenFilePickerAsync(dialog);
            if (result.Count == 0)
            {
                return null;
            }
            return result.Select(file => file.Path.LocalPath).ToList()[0];

        }

        
        /// <summary>
        /// The factory fills the drag data when DragMe is pressed, before the drag starts with the
        /// given effects. Drops and drag-over are handled for the whole window.
        /// </summary>
        private void SetupDnd(string suffix, Func<DataObject, Task> factory, DragDropEffects effects)
        {
            this.Get<Avalonia.Controls.Border>("DragMe").PointerPressed += async (s, e) =>
            {
                var d = new DataObject();
                await factory(d);

                await DragDrop.DoDragDrop(e, d, effects);
            };
            // Effects are narrowed the same way as in OnDragOver before the dropped items are
            // read.
            this.AddHandler(DragDrop.DropEvent, async (sender, e) =>
            {
                if (e.Source is Control c && c.Name == "MoveTarget")
                {
                    e.DragEffects &= (DragDropEffects.Move);
                }
                else
                {
                    e.DragEffects &= (DragDropEffects.Copy);
                }

                if (e.Data.Contains(DataFormats.Files))
                {
                    var files = e.Data.GetFiles() ?? Array.Empty<IStorageItem>();
                    
                    EditAlbumMetaInfoViewModel2 viewModel = DataContext as EditAlbumMetaInfoViewModel2;

                    foreach (var i in files)
                    {
                        if (i is IStorageFile)
                        {

                            // The extension is upper-cased and its dot removed, so "song.flac"
                            // gives "FLAC"; a file without an extension gives an empty string,
                            // which matches no entry.
                            string extn = (System.IO.Path.GetExtension(i.TryGetLocalPath()).ToUpper());
                            extn = extn.Length > 0 ? extn.Substring(1) : extn;
                            if (this.supportedAudioFiles.Contains(extn))
                            {
                                Console.WriteLine("file=" + i.TryGetLocalPath());
                                // allItems and allFiles are appended together, so the same index
                                // refers to the same track in both. A file the helper cannot read
                                // gives no item and is skipped.
                                AlbumItem ai = _helper.ProcessAudioFiles(new List<string>() { i.TryGetLocalPath() }).FirstOrDefault();
                                if (ai == null) continue;
                                viewModel.allItems.Add(ai);
                                viewModel.allFiles.Add(i.TryGetLocalPath());
                            }
                            else
                            {
                                Console.WriteLine("unsupported file=" + i.TryGetLocalPath());
                            }
                        }
                        else if (i is IStorageFolder)
                        {

                            // Only files directly inside the folder are read, not those in
                            // subfolders. Each match is counted and listed locally; the view model
                            // receives only the items the helper could read.
                            int imgCount = 0;
                            List<string> allJpgTypeAudioFiles = new List<string>();
                            foreach (string s in Directory.GetFiles(i.Path.LocalPath))
                            {
                                string slp = s;
                                string extn = System.IO.Path.GetExtension(slp).ToUpper();
                                extn = extn.Length > 0 ? extn.Substring(1) : extn;
                                if (_helper.supportedAudioFiles.Contains(extn))
                                {
                                    imgCount++;
                                    allJpgTypeAudioFiles.Add(slp);
                                    Console.WriteLine("i=" + s);
                                    // A null result skips the file, so neither list grows and
                                    // allFiles and allItems stay index-aligned.
                                    AlbumItem ai = _helper.ProcessSingleAudioFileAsync(slp);
                                    if (ai == null) continue;
                                    viewModel.allFiles.Add(slp);
                                    viewModel.allItems.Add(ai);
                                }
                                else
                                {
                                    Console.WriteLine("unsupported file=" + s);
                                }
                            }
                        }
                        else
                        {
                            Console.WriteLine("unsupported file=" + i.TryGetLocalPath());
                        }
                    }
                }
                else if (e.Data.Contains(DataFormats.FileNames))
                {
                    var files = e.Data.GetFileNames() ?? Array.Empty<string>();
                }



            });

            // Drag-over goes through OnDragOver, so data with neither text nor files is refused
            // before it is dropped.
            this.AddHandler(DragDrop.DragOverEvent, OnDragOver);

        }
    }
}
