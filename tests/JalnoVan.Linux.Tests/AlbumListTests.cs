using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.ViewModels;
using JalnoVan.Linux.Views;
using Xunit;

namespace JalnoVan.Linux.Tests
{
    /// <summary>
    /// The main window's album list: opening, dropping, saving, loading and removing albums, and
    /// the preference read at start.
    /// </summary>
    public class AlbumListTests
    {
        /// <summary>
        /// Collects the text of every TextBlock under the visual, including the rows of expanded
        /// children.
        /// </summary>
        static string[] TextsIn(Visual visual)
        {
            return visual.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray();
        }

        [AvaloniaFact]
        public void OpenedFilesBecomeAlbumsInTheTree()
        {
            var window = TestApp.OpenMainWindow();
            var vm = (MainWindowViewModel)window.DataContext;
            string folder = TestAudio.Folder();
            string wav = TestAudio.WriteWav(Path.Combine(folder, "disc.wav"), 10);
            // The second argument false replaces the list: after the next add, only the new album
            // is left. true appends, which puts the hour file in the second row.
            vm.AddAudioFiles(new List<string> { AlbumTests.WriteCue(folder, "disc.wav"), wav }, false);
            // The tree builds its rows through dispatcher jobs, so those jobs must run before any
            // container is read.
            Dispatcher.UIThread.RunJobs();

            var tree = window.FindControl<TreeView>("albums");
            var row = (TreeViewItem)tree.ContainerFromIndex(0);
            Assert.Contains("Cue Album", TextsIn(row));
            // Three tracks and ten seconds, separated by two spaces.
            Assert.Contains("03 Tracks  00:10", TextsIn(row));
            // Child rows exist only once their parent row is expanded.
            row.IsExpanded = true;
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("Two", TextsIn(row));
            // Track two runs from 4 s to 7 s, so its extra text is its 3 s length followed by its
            // performer.
            Assert.Contains("00:03  Guest", TextsIn(row));

            vm.AddAudioFiles(new List<string> { TestAudio.WriteTaggedWav(Path.Combine(folder, "x.wav"), 1, "Other", "X", 1) }, false);
            Assert.Equal("Other", Assert.Single(vm.allItems).AlbumTitle);

            // An hour-long file: its header gives 3725 s of data, left sparse on disk.
            string hour = TestAudio.WriteWav(Path.Combine(folder, "hour.wav"), 0);
            using (var f = new FileStream(hour, FileMode.Open))
            {
                // 176400 must match the byte rate in WriteWav's header. The data length is 3725 ×
                // 176400 = 657,090,000 bytes, which still fits an int. 3725 s is 1 h 2 min 5 s.
                // The RIFF size at offset 4 is 36 plus the data length; the data chunk size sits
                // at offset 40.
                f.SetLength(44 + 3725L * 176400);
                f.Position = 4;
                f.Write(System.BitConverter.GetBytes(36 + 3725 * 176400));
                f.Position = 40;
                f.Write(System.BitConverter.GetBytes(3725 * 176400));
            }
            vm.AddAudioFiles(new List<string> { hour }, true);
            Dispatcher.UIThread.RunJobs();
            // Durations of an hour or more gain an hour field.
            Assert.Contains("01 Tracks  01:02:05", TextsIn((TreeViewItem)tree.ContainerFromIndex(1)));
        }

        [AvaloniaFact]
        public void DroppedFolderAddsItsAudioFiles()
        {
            var window = TestApp.OpenMainWindow();
            var vm = (MainWindowViewModel)window.DataContext;
            string folder = TestAudio.Folder();
            TestAudio.WriteTaggedWav(Path.Combine(folder, "1.wav"), 1, "Dropped", "A", 1);
            TestAudio.WriteTaggedWav(Path.Combine(folder, "2.wav"), 1, "Dropped", "B", 2);
            var data = new DataObject();
            // A folder path in FileNames is expanded to its audio files, which are grouped into
            // one album by tag and ordered by track number.
            data.Set(DataFormats.FileNames, new[] { folder });
            var target = window.FindControl<Border>("DragMe");
            target.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, target, new Point(1, 1), KeyModifiers.None));

            var album = Assert.Single(vm.allItems);
            Assert.Equal(new[] { "A", "B" }, album.CueObj.Tracks.Select(t => t.Title));
        }

        [AvaloniaFact]
        public void SavedAlbumListLoadsBackAndRemoveTakesAnAlbumOut()
        {
            var window = TestApp.OpenMainWindow();
            var vm = (MainWindowViewModel)window.DataContext;
            string folder = TestAudio.Folder();
            string wav = TestAudio.WriteWav(Path.Combine(folder, "disc.wav"), 10);
            string single = TestAudio.WriteTaggedWav(Path.Combine(folder, "s.wav"), 2, "Single", "Only", 1);
            vm.AddAudioFiles(new List<string> { AlbumTests.WriteCue(folder, "disc.wav"), wav, single }, false);
            // With the cover bytes cleared, the saved list carries no image for this album.
            vm.allItems[0].ImageBytes = null;
            string list = Path.Combine(folder, "albums.mf");
            vm.SaveAlbumList(list);

            vm.ClearListCommand();
            vm.LoadAlbumList(list);
            Assert.Equal(new[] { "Cue Album", "Single" }, vm.allItems.Select(a => a.AlbumTitle));
            Assert.Equal(new[] { "One", "Two", "Three" }, vm.allItems[0].CueObj.Tracks.Select(t => t.Title));
            // Lengths come from successive INDEX 01 times: 4−0, 7−4, and the 10 s file length
            // minus 7.
            Assert.Equal(new[] { 4, 3, 3 }, vm.allItems[0].CueObj.Tracks.Select(t => t.Length));
            Assert.Equal(7, vm.allItems[0].CueObj.Tracks[2].Indices[0].Seconds);
            Assert.Equal(wav, vm.allItems[0].CueObj.AudioFileFullName);
            Assert.Equal(10, vm.allItems[0].Length);
            // An album saved without cover bytes shows the bundled cover.
            Assert.NotNull(Artwork(window).Source);

            TestApp.RunRowMenu(0, -1, JalnoVan.Linux.Properties.Resources.RemoveAlbumFromList);
            Assert.Equal("Single", Assert.Single(vm.allItems).AlbumTitle);
        }

        /// <summary>
        /// Runs pending jobs so that the first row exists. Single throws unless that row holds
        /// exactly one image named artwork.
        /// </summary>
        static Image Artwork(MainWindow window)
        {
            Dispatcher.UIThread.RunJobs();
            var row = (TreeViewItem)window.FindControl<TreeView>("albums").ContainerFromIndex(0);
            return row.GetVisualDescendants().OfType<Image>().Single(i => i.Name == "artwork");
        }

        [AvaloniaFact]
        public void PreferenceIsReadAtStartAndAppliedToTheDefaultListUnlessReset()
        {
            string folder = TestAudio.Folder();
            string list = Path.Combine(folder, "default.mf");
            var first = (MainWindowViewModel)TestApp.OpenMainWindow(true).DataContext;
            first.AddAudioFiles(new List<string> { TestAudio.WriteTaggedWav(Path.Combine(folder, "a.wav"), 1, "Listed", "A", 1) }, false);
            first.SaveAlbumList(list);
            var pref = new Preference { albumFontSize = "30", trackFontSize = "12", classes = false, isArtworkShown = false, defaultAlbumList = list };
            string home = System.Environment.GetEnvironmentVariable("HOME");
            // The preference file is read from HOME when the window starts. The finally block
            // deletes it so that later tests start without it.
            File.WriteAllText(Path.Combine(home, ".jalnovan.json"), JsonSerializer.Serialize(pref));
            try
            {
                var window = TestApp.OpenMainWindow();
                var vm = (MainWindowViewModel)window.DataContext;
                Assert.Equal("30", vm.albumFontSize);
                Assert.False(vm.Classes);
                Assert.Equal("Listed", Assert.Single(vm.allItems).AlbumTitle);
                Assert.False(Artwork(window).IsVisible);
                pref.isArtworkShown = true;
                // Applies a changed preference to the open window; artwork visibility follows it
                // without reopening.
                vm.RefreshMainWindow(pref);
                Assert.True(Artwork(window).IsVisible);

                // The RESET argument ignores the file: there is no pref, and the font size and
                // Classes fall back to 25 and true.
                var reset = (MainWindowViewModel)TestApp.OpenMainWindow(true, "RESET").DataContext;
                Assert.Null(reset.pref);
                Assert.Equal("25", reset.albumFontSize);
                Assert.True(reset.Classes);
            }
            finally
            {
                File.Delete(Path.Combine(home, ".jalnovan.json"));
            }
        }

        [AvaloniaFact]
        public void TagsSavedInTheMetadataEditorsReadBack()
        {
            var main = TestApp.OpenMainWindow();
            string folder = TestAudio.Folder();
            string file = TestAudio.WriteTaggedWav(Path.Combine(folder, "t.wav"), 1, "Before", "Song", 1);
            string other = TestAudio.WriteTaggedWav(Path.Combine(folder, "u.wav"), 1, "Before", "Other", 2);
            var editor = new EditAlbumMetaInfoWindow2();
            editor.Show();
            var vm = (EditAlbumMetaInfoViewModel2)editor.DataContext;
            // A DSD file the helper cannot read, alone or in a folder, is left out of the drop.
            string dsd = Directory.CreateDirectory(Path.Combine(folder, "dsd")).FullName;
            // A .dff file holding only the bytes FRM8.
            File.WriteAllText(Path.Combine(dsd, "x.dff"), "FRM8");
            var sp = editor.StorageProvider;
            var data = new DataObject();
            data.Set(DataFormats.Files, new IStorageItem[] { sp.TryGetFileFromPathAsync(file).Result, sp.TryGetFileFromPathAsync(other).Result,
                sp.TryGetFileFromPathAsync(Path.Combine(dsd, "x.dff")).Result, sp.TryGetFolderFromPathAsync(dsd).Result });
            var target = editor.FindControl<Border>("DragMe");
            target.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, target, new Point(1, 1), KeyModifiers.None));
            // Only the two WAV files remain, in the order they were dropped.
            Assert.Equal(new[] { file, other }, vm.allFiles);
            Assert.Equal(2, vm.allItems.Count);
            var list = editor.FindControl<ListBox>("albums");
            list.SelectedIndex = 0;
            Dispatcher.UIThread.RunJobs();
            vm.albumTitle = "After";
            vm.trackTitle = "New title";
            // A blank track number is saved as track 0.
            vm.trackNo = "";
            vm.OnSaveClickCommand();

            using (var tags = TagLib.File.Create(file))
            {
                Assert.Equal("After", tags.Tag.Album);
                Assert.Equal("New title", tags.Tag.Title);
                Assert.Equal(0u, tags.Tag.Track);
                Assert.Equal("image/png", tags.Tag.Pictures[0].MimeType);
            }

            // A title blanked with the track number stays blank after showing another file.
            vm.trackTitle = "";
            list.SelectedIndex = 1;
            Dispatcher.UIThread.RunJobs();
            list.SelectedIndex = 0;
            Dispatcher.UIThread.RunJobs();
            vm.OnSaveClickCommand();
            using (var tags = TagLib.File.Create(file))
            {
                Assert.True(string.IsNullOrEmpty(tags.Tag.Title));
            }

            var mainVm = (MainWindowViewModel)main.DataContext;
            mainVm.AddAudioFiles(new List<string> { file }, false);
            TestApp.RunRowMenu(0, -1, JalnoVan.Linux.Properties.Resources.EditAudioFileMetaData);
            // Editing from the row menu opens the album editor owned by the main window, and it
            // shows the title saved above.
            var albumEditor = Assert.IsType<EditAlbumMetaInfoWindow>(Assert.Single(main.OwnedWindows));
            var albumVm = (EditAlbumMetaInfoViewModel)albumEditor.DataContext;
            Assert.Equal("After", albumVm.albumTitle);
            albumVm.albumTitle = "From the context menu";
            albumVm.OnSaveClickCommand();
            using (var tags = TagLib.File.Create(file))
            {
                Assert.Equal("From the context menu", tags.Tag.Album);
            }

            // An album on a TTA image, which TagLib cannot open, reports the error on saving.
            mainVm.AddAudioFiles(new List<string> { AlbumTests.WriteCue(folder, "disc.tta"), TestAudio.WriteWav(Path.Combine(folder, "disc.tta"), 10) }, false);
            TestApp.RunRowMenu(0, -1, JalnoVan.Linux.Properties.Resources.EditAudioFileMetaData);
            // The newest owned window is the editor just opened for the TTA album.
            var ttaVm = (EditAlbumMetaInfoViewModel)main.OwnedWindows.Last().DataContext;
            ttaVm.OnSaveClickCommand();
            Assert.StartsWith(JalnoVan.Linux.Properties.Resources.OperationError, ttaVm.result);
        }
    }
}
