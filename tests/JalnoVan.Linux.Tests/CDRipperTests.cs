/*
 * Drives the CD ripper window end to end: a folder of WAVs serves as the drive, a folder holds the
 * CDDB entry, and a local HttpListener answers the MusicBrainz disc id lookup and the front cover
 * request. Settings reach the program through environment variables, which LayDisc sets before
 * OpenRipper creates the window, so the window finds disc, entry and cover when it opens. Each rip
 * runs in the background and the tests poll busy before checking the written files with TagLib and
 * CueSheet.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.ViewModels;
using JalnoVan.Linux.Views;
using Xunit;

namespace JalnoVan.Linux.Tests
{
    /// <summary>
    /// Utilities > CD ripper with the stand-in drive (a folder of WAVs), a local CDDB folder and a
    /// local MusicBrainz / Cover Art server.
    /// </summary>
    public class CDRipperTests
    {
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc")]
        static extern int unsetenv(string name);

        /// <summary>
        /// Sets a setting for the program's C# code and for the native stand-in libraries alike.
        /// </summary>
        static void SetSetting(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            // On Unix, Environment.SetEnvironmentVariable changes only .NET's own copy of the
            // environment, so native libraries calling getenv would not see it; the libc calls
            // update the process environment too.
            if (value == null) unsetenv(name); else setenv(name, value, 1);
        }

        /// <summary>
        /// Track lengths in seconds. The release id is random, and the server below serves the
        /// cover only for this id.
        /// </summary>
        static readonly double[] seconds = { 2, 3, 1 };
        static readonly Guid release = Guid.NewGuid();

        /// <summary>
        /// A disc of three WAVs, its CDDB entry (freedb id from the track offsets) and a server
        /// answering the disc id lookup with a release that has a front cover.
        /// </summary>
        static HttpListener LayDisc()
        {
            string disc = TestAudio.Folder();
            for (int i = 0; i < seconds.Length; i++) TestAudio.WriteWav(Path.Combine(disc, $"track{i + 1}.wav"), seconds[i]);
            // Builds the freedb id from the track start offsets, counted in 75 frames per second
            // from sector 150: the starts are 150, 300 and 525 frames (2, 4 and 7 s, digit sum
            // 13), and the end is 600, so the length is (600 − 150) / 75 = 6 s. The id is 13 << 24
            // | 6 << 8 | 3, written as "0d000603".
            int digitSum = 0, offset = 150;
            foreach (double s in seconds)
            {
                digitSum += (offset / 75).ToString().Sum(c => c - '0');
                offset += (int)(s * 75);
            }
            string freedbId = $"{(digitSum % 255) << 24 | (offset - 150) / 75 << 8 | seconds.Length:x8}";
            string cddb = TestAudio.Folder();
            Directory.CreateDirectory(Path.Combine(cddb, "rock"));
            // The entry sits under a genre folder named by the id; DTITLE supplies the album name
            // and TTITLE0 to TTITLE2 the track titles.
            File.WriteAllText(Path.Combine(cddb, "rock", freedbId), $"# xmcd\nDISCID={freedbId}\nDTITLE=Band / Test Disc\nDYEAR=2020\nDGENRE=Rock\n" +
                "TTITLE0=First\nTTITLE1=Second\nTTITLE2=Third\nEXTD=\nPLAYORDER=\n");
            SetSetting("BASS_STUB_CD_DIR", disc);
            SetSetting("BASS_STUB_CDDB_DIR", cddb);

            var listener = new HttpListener();
            int port = new Random().Next(20000, 40000);
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            SetSetting("MUSICBRAINZ_URL", $"http://127.0.0.1:{port}");
            SetSetting("COVERART_URL", $"http://127.0.0.1:{port}");
            // Serves requests until the listener stops. The disc id lookup returns JSON that has
            // an "id", so LookupDiscId yields a Disc holding one release with front artwork; the
            // front cover path returns the default cover image and every other path gets a 404.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    string path = context.Request.Url.AbsolutePath;
                    byte[] body = path.StartsWith("/ws/2/discid/")
                        ? Encoding.UTF8.GetBytes($"{{\"id\":\"x\",\"releases\":[{{\"id\":\"{release}\",\"cover-art-archive\":{{\"artwork\":true,\"front\":true,\"back\":false}}}}]}}")
                        : path == $"/release/{release}/front" ? File.ReadAllBytes(Machine.GetDefaultCoverImage()) : null;
                    context.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null) context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
            });
            return listener;
        }

        /// <summary>
        /// Shows the ripper owned by the main window and points its output at a new empty folder,
        /// so each test checks only its own files.
        /// </summary>
        static CDRipperViewModel OpenRipper()
        {
            TestApp.OpenMainWindow(true);
            var window = new CDRipperWindow();
            window.Show(MainWindow.current);
            var vm = (CDRipperViewModel)window.DataContext;
            vm.directory = TestAudio.Folder();
            return vm;
        }

        [AvaloniaFact]
        public void ListsTheCddbMatchAndCoverAndRipsToOneFlacWithACueSheet()
        {
            using var server = LayDisc();
            var vm = OpenRipper();
            Assert.EndsWith("Band / Test Disc", Assert.Single(vm.albums));
            Assert.NotNull(vm.Cover);

            vm.onefile = true;
            // Index 1 writes FLAC and index 2 writes MP3, as the expected file names show.
            vm.formatIndex = 1;
            vm.RipperCommand();
            Assert.True(TestApp.WaitFor(() => !vm.busy, 60));

            string flac = Path.Combine(vm.directory, "Band_-_Test_Disc.flac");
            using (var file = TagLib.File.Create(flac))
            {
                // 6 s is the sum 2 + 3 + 1 of the track lengths.
                Assert.Equal(6, file.Properties.Duration.TotalSeconds, 1);
                Assert.Equal("Band / Test Disc", file.Tag.Album);
                Assert.Equal(File.ReadAllBytes(Machine.GetDefaultCoverImage()), file.Tag.Pictures.Single().Data.Data);
            }
            var cue = new CueSheet();
            cue.ReadCueSheet(Path.ChangeExtension(flac, "cue"), Encoding.UTF8);
            Assert.Equal(flac, cue.AudioFileFullName);
            Assert.Equal(new[] { "First", "Second", "Third" }, cue.Tracks.Select(t => t.Title));
            Assert.Equal(new[] { 1, 2, 3 }, cue.Tracks.Select(t => t.TrackNumber));
            // StartFrames counts 75 frames per second from the start of the file: 0, 2 × 75 = 150
            // and 5 × 75 = 375.
            Assert.Equal(new[] { 0, 150, 375 }, cue.Tracks.Select(t => t.StartFrames));
        }

        [AvaloniaFact]
        public void RipsAFilePerTrackTitledFromTheCddbEntry()
        {
            using var server = LayDisc();
            var vm = OpenRipper();
            vm.onefile = false;
            vm.formatIndex = 2;
            bool offThread = false;
            // Records whether any property change is raised off the UI thread during the rip, and
            // the assertion after the wait requires that none was.
            vm.PropertyChanged += (sender, e) => offThread |= !Dispatcher.UIThread.CheckAccess();
            vm.RipperCommand();
            Assert.True(TestApp.WaitFor(() => !vm.busy, 60));
            Assert.False(offThread);
            Assert.Equal(new[] { "First", "Second", "Third" }, vm.items.Select(t => t.Title));
            Assert.Equal(new[] { "1", "2", "3" }, vm.items.Select(t => t.Number));

            for (int i = 0; i < seconds.Length; i++)
            {
                string title = new[] { "First", "Second", "Third" }[i];
                using var file = TagLib.File.Create(Path.Combine(vm.directory, title + ".mp3"));
                Assert.Equal(title, file.Tag.Title);
                Assert.Equal((uint)i + 1, file.Tag.Track);
                Assert.Equal(seconds[i], file.Properties.Duration.TotalSeconds, 0.2);
            }
        }

        [AvaloniaFact]
        public void WithoutADriveTheWindowSaysSoAndRippingWritesNothing()
        {
            // With the variable removed the drive folder cannot be found, so the window reports
            // the drive as not ready and a rip must write nothing.
            SetSetting("BASS_STUB_CD_DIR", null);
            var vm = OpenRipper();
            Assert.EndsWith("is not ready", vm.result);
            vm.RipperCommand();
            // The wait result is not asserted; it only gives a background rip up to 3 s before the
            // folder is checked.
            TestApp.WaitFor(() => !vm.busy, 3);
            Assert.Empty(Directory.GetFiles(vm.directory));
        }
    }
}
