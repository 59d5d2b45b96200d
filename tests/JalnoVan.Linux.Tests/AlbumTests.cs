/*
 * Checks how the main view model's helper turns a list of chosen paths into albums, in three
 * cases: a cue sheet over one WAV, loose tagged files of one album, and a mix with unusable
 * entries. Each test opens a main window, writes its inputs into a new folder through TestAudio,
 * passes the paths to ProcessAudioFiles and asserts that exactly one album comes back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.ViewModels;
using Xunit;

namespace JalnoVan.Linux.Tests
{
    /// <summary>
    /// Albums built from chosen files through Helper, as File > Open builds them.
    /// </summary>
    public class AlbumTests
    {
        /// <summary>
        /// Writes album.cue beside the audio, naming audioName as its FILE, so a missing name gives
        /// a cue whose audio does not exist. Times are mm:ss:ff; track 2 has a pregap (INDEX 00 at
        /// 3:50) before its INDEX 01 at 4:00, and carries its own PERFORMER.
        /// </summary>
        public static string WriteCue(string folder, string audioName)
        {
            string cue = Path.Combine(folder, "album.cue");
            File.WriteAllText(cue, "REM COMMENT \"ripped\"\nPERFORMER \"Band\"\nTITLE \"Cue Album\"\nFILE \"" + audioName + "\" WAVE\n" +
                "  TRACK 01 AUDIO\n    TITLE \"One\"\n    INDEX 01 00:00:00\n" +
                "  TRACK 02 AUDIO\n    TITLE \"Two\"\n    PERFORMER \"Guest\"\n    INDEX 00 00:03:50\n    INDEX 01 00:04:00\n" +
                "  TRACK 03 AUDIO\n    TITLE \"Three\"\n    INDEX 01 00:07:00\n");
            return cue;
        }

        [AvaloniaFact]
        public void CueSheetOverOneWavGivesOneAlbumWithTimedTracks()
        {
            var window = TestApp.OpenMainWindow();
            var helper = ((MainWindowViewModel)window.DataContext).helper;
            string folder = TestAudio.Folder();
            string wav = TestAudio.WriteWav(Path.Combine(folder, "disc.wav"), 10);
            // The WAV is passed as well as the cue that names it, and the test expects it to be
            // absorbed into the cue's album rather than yield a second one.
            var items = helper.ProcessAudioFiles(new List<string> { WriteCue(folder, "disc.wav"), wav });

            var album = Assert.Single(items);
            Assert.Equal("Cue Album", album.AlbumTitle);
            Assert.Equal("Band", album.CueObj.Performer);
            Assert.Equal("ripped", album.Comment);
            Assert.Equal(wav, album.CueObj.AudioFileFullName);
            Assert.Equal(new[] { "One", "Two", "Three" }, album.CueObj.Tracks.Select(t => t.Title));
            // Lengths come from the INDEX 01 starts 0, 4 and 7 s against the 10 s file: 4 − 0 = 4,
            // 7 − 4 = 3 and 10 − 7 = 3.
            Assert.Equal(new[] { 4, 3, 3 }, album.CueObj.Tracks.Select(t => t.Length));
            Assert.Equal(new[] { 0, 4, 7 }, Enumerable.Range(0, 3).Select(i => helper.GetAlbumNextTrackStartTime(album, i)));
            Assert.Equal("00:03  Guest", album.CueObj.Tracks[1].TitleExtra);
            Assert.Equal(10, album.Length);
        }

        [AvaloniaFact]
        public void LooseFilesOfOneAlbumAreGroupedInTrackOrder()
        {
            var window = TestApp.OpenMainWindow();
            var helper = ((MainWindowViewModel)window.DataContext).helper;
            string folder = TestAudio.Folder();
            // The name order (a before b), the list order and the extension all disagree with the
            // track tags, so the expected order can come only from the track number tag.
            string second = TestAudio.WriteTaggedWav(Path.Combine(folder, "a.flac"), 2, "Grouped", "Second", 2);
            string first = TestAudio.WriteTaggedWav(Path.Combine(folder, "b.wav"), 3, "Grouped", "First", 1);

            var album = Assert.Single(helper.ProcessAudioFiles(new List<string> { second, first }));
            Assert.True(album.CueObj.isGroupped);
            Assert.Equal(new[] { "First", "Second" }, album.CueObj.Tracks.Select(t => t.Title));
            Assert.Equal(new[] { first, second }, album.CueObj.Tracks.Select(t => t.audioFilePath));
            // The second track's index starts where the first one's 3 seconds end, and the album
            // length is 3 + 2 = 5.
            Assert.Equal(new[] { 0, 3 }, album.CueObj.Tracks.Select(t => t.Indices[0].Seconds));
            Assert.Equal(5, album.Length);
        }

        [AvaloniaFact]
        public void UnsupportedFilesAndCuesOfMissingAudioDoNotStopTheOthers()
        {
            var window = TestApp.OpenMainWindow();
            var helper = ((MainWindowViewModel)window.DataContext).helper;
            string folder = TestAudio.Folder();
            string notes = Path.Combine(folder, "notes.txt");
            File.WriteAllText(notes, "not audio");
            string cue = WriteCue(folder, "missing.wav");
            string wav = TestAudio.WriteTaggedWav(Path.Combine(folder, "single.wav"), 2, "Single", "Only", 1);

            // A text file and a cue whose audio is missing are dropped without stopping the run,
            // so the tagged WAV alone yields the album.
            var album = Assert.Single(helper.ProcessAudioFiles(new List<string> { notes, cue, wav }));
            Assert.Equal("Single", album.AlbumTitle);
        }
    }
}
