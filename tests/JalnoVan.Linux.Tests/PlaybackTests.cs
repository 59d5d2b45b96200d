/*
 * Drives playback through the main window's view model and checks the result through Bass position
 * and length queries, the elapsed-time text and the spectrum image. Each test writes fresh WAV
 * files, loads them with OpenWith, starts play from a tree row menu or the play command, and then
 * waits with TestApp.WaitFor. WaitFor runs the UI loop and its timers, so timed updates happen
 * during each wait. Four of the five tests end with the stop command; the grouped-album test
 * instead waits for play to stop by itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.ViewModels;
using Xunit;

namespace JalnoVan.Linux.Tests
{
    /// <summary>
    /// Playback from the main window through the BASS stand-in's null device.
    /// </summary>
    public class PlaybackTests
    {
        /// <summary>
        /// Opens a reset main window, adds the files through the view model and returns that view
        /// model, so tests call its commands and read its player directly.
        /// </summary>
        static MainWindowViewModel OpenWith(params string[] files)
        {
            var vm = (MainWindowViewModel)TestApp.OpenMainWindow(true).DataContext;
            vm.AddAudioFiles(new List<string>(files), false);
            // An earlier test's Stop left the shared output stopped; a new Player starts it only
            // after its own Stop.
            Bass.BASS_Start();
            return vm;
        }

        /// <summary>
        /// Mode 0 asks Bass for a byte position, which is then converted to seconds of the current
        /// stream.
        /// </summary>
        static double Position(MainWindowViewModel vm)
        {
            return Bass.BASS_ChannelBytes2Seconds(vm.player.stream, Bass.BASS_ChannelGetPosition(vm.player.stream, 0));
        }

        /// <summary>
        /// WaitFor's condition turns true only once the end time passes, and its limit of seconds +
        /// 1 keeps it from giving up before then, so the UI loop simply runs for the given time.
        /// </summary>
        static void Pump(double seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            TestApp.WaitFor(() => DateTime.Now > end, seconds + 1);
        }

        [AvaloniaFact]
        public void CueTrackStartsAtItsIndexAndThePositionAdvances()
        {
            string folder = TestAudio.Folder();
            string wav = TestAudio.WriteWav(Path.Combine(folder, "disc.wav"), 10);
            var vm = OpenWith(AlbumTests.WriteCue(folder, "disc.wav"), wav);
            TestApp.RunRowMenu(0, 1, JalnoVan.Linux.Properties.Resources.Play);
            Assert.True(TestApp.WaitFor(() => vm.player.state == State.Playing));
            // The played cue track is expected to start near 4 s into the file, so right after
            // play starts the position sits just past that point.
            Assert.InRange(Position(vm), 3.9, 4.5);
            // The playing album's row carries a note while play runs.
            Assert.NotNull(vm.allItems[0].note);

            Pump(1.5);
            // After 1.5 s more the position is about 5.5 s, yet the elapsed text shows 00:00:01.
            // Elapsed time is therefore counted from the track's start near 4 s, not from the
            // start of the file.
            Assert.InRange(Position(vm), 5.2, 6.2);
            Assert.Equal("00:00:01", MainWindowTextOf("elapsedTime"));
            vm.OnStopClickCommand();
        }

        static string MainWindowTextOf(string name)
        {
            return JalnoVan.Linux.Views.MainWindow.current.FindControl<TextBlock>(name).Text;
        }

        [AvaloniaFact]
        public void NextTrackMovesThroughTheAlbumAndOnToTheNextAlbum()
        {
            string folder = TestAudio.Folder();
            string wav = TestAudio.WriteWav(Path.Combine(folder, "disc.wav"), 10);
            string single = TestAudio.WriteTaggedWav(Path.Combine(folder, "s.wav"), 5, "Single", "Only", 1);
            var vm = OpenWith(AlbumTests.WriteCue(folder, "disc.wav"), wav, single);
            TestApp.RunRowMenu(0, 1, JalnoVan.Linux.Properties.Resources.Play);
            Assert.True(TestApp.WaitFor(() => vm.player.state == State.Playing));

            // Inside the album, FF moves to the next cue track of the same file, expected near 7
            // s.
            vm.OnFFClickCommand();
            Assert.True(TestApp.WaitFor(() => Position(vm) >= 6.9));
            Assert.InRange(Position(vm), 6.9, 7.6);

            // From there, FF moves to the next album, the 5 s single. Its row gains the note, the
            // cue album's row loses it, the position restarts near 0, and the stream length
            // becomes the single's 5 s.
            vm.OnFFClickCommand();
            Assert.True(TestApp.WaitFor(() => vm.allItems[1].note != null && Position(vm) < 1));
            Assert.Null(vm.allItems[0].note);
            Assert.InRange(Bass.BASS_ChannelBytes2Seconds(vm.player.stream, Bass.BASS_ChannelGetLength(vm.player.stream, 0)), 4.9, 5.1);

            // FB from the single's start goes back to the cue album's last track near 7 s.
            vm.OnFBClickCommand();
            Assert.True(TestApp.WaitFor(() => vm.allItems[0].note != null && Position(vm) >= 6.9));
            vm.OnStopClickCommand();
        }

        [AvaloniaFact]
        public void TheEndOfAGroupedAlbumsLastTrackStops()
        {
            string folder = TestAudio.Folder();
            var vm = OpenWith(TestAudio.WriteTaggedWav(Path.Combine(folder, "1.wav"), 1, "Pair", "A", 1),
                TestAudio.WriteTaggedWav(Path.Combine(folder, "2.wav"), 1, "Pair", "B", 2));
            vm.OnPlayClickCommand();
            Assert.True(TestApp.WaitFor(() => vm.player.state == State.Playing));
            // Keeps the first file's stream handle; a different handle later shows that play moved
            // on to the second file.
            uint first = vm.player.stream;

            // Both files last 1 s, so within 5 s play must reach track B on a new stream, and then
            // stop at B's end.
            Assert.True(TestApp.WaitFor(() => vm.player.stream != first && vm.player.state == State.Playing, 5));
            Assert.True(TestApp.WaitFor(() => vm.player.state == State.Stopped, 5));
        }

        [AvaloniaFact]
        public void TheSpectrumOfAPlayingSineIsNotBlank()
        {
            // A 1000 Hz sine at 0.9 amplitude gives the spectrum a strong peak to draw.
            var vm = OpenWith(TestAudio.WriteWav(Path.Combine(TestAudio.Folder(), "sine.wav"), 5, 1000, 0.9));
            vm.OnPlayClickCommand();
            Assert.True(TestApp.WaitFor(() => vm.player.state == State.Playing));
            Pump(1);
            var image = JalnoVan.Linux.Views.MainWindow.current.FindControl<Image>("fft");
            var bitmap = Assert.IsType<Bitmap>(image.Source);
            var size = bitmap.PixelSize;
            // Four bytes per pixel with a stride of width × 4. The array is pinned so CopyPixels
            // can write through its raw address, and the handle is freed right after.
            var pixels = new byte[size.Width * size.Height * 4];
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            bitmap.CopyPixels(new PixelRect(size), handle.AddrOfPinnedObject(), pixels.Length, size.Width * 4);
            handle.Free();
            // Any nonzero byte counts as drawn.
            Assert.Contains(pixels, b => b != 0);
            vm.OnStopClickCommand();
        }

        [AvaloniaFact]
        public void SeekLandsNearItsTarget()
        {
            var vm = OpenWith(TestAudio.WriteWav(Path.Combine(TestAudio.Folder(), "long.wav"), 10));
            vm.OnPlayClickCommand();
            Assert.True(TestApp.WaitFor(() => vm.player.state == State.Playing));
            // The assertion below expects about 6 s, which is 60 percent of the 10 s file.
            vm.SeekTo(60);
            Assert.True(TestApp.WaitFor(() => Position(vm) >= 5.5));
            Assert.InRange(Position(vm), 5.5, 7);
            vm.OnStopClickCommand();
        }
    }
}
