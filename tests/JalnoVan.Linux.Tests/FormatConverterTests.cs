/*
 * Runs the format converter window against real files: a tagged WAV with a cover converted to
 * FLAC, MP3, OGG and OPUS, and a text file that cannot be opened as audio. A last test writes a
 * WAV from a WavePCMFormat header and checks that TagLib and Bass both read it. Conversions run in
 * the background, so each check first polls the view model's busy flag.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.ViewModels;
using JalnoVan.Linux.Views;
using Xunit;

namespace JalnoVan.Linux.Tests
{
    /// <summary>
    /// Utilities > Format converter, through the BASS stand-in's decoders and encoders.
    /// </summary>
    public class FormatConverterTests
    {
        /// <summary>
        /// Opens a new window for each conversion, sets the format and output folder on the view
        /// model, starts the file and fails unless busy clears within 60 s.
        /// </summary>
        static FormatConverterViewModel Convert(string file, int formatIndex, string directory)
        {
            var window = new FormatConverterWindow();
            window.Show(MainWindow.current);
            var vm = (FormatConverterViewModel)window.DataContext;
            vm.formatIndex = formatIndex;
            vm.directory = directory;
            vm.AudioConvertFiles(new List<string> { file });
            Assert.True(TestApp.WaitFor(() => !vm.busy, 60));
            return vm;
        }

        [AvaloniaFact]
        public void ATaggedWavConvertsToEachFormatInTheChosenFolderWithItsTagsCoverAndDuration()
        {
            TestApp.OpenMainWindow(true);
            string source = TestAudio.WriteTaggedWav(Path.Combine(TestAudio.Folder(), "song.wav"), 3, "Converted", "Tune", 1);
            byte[] cover = File.ReadAllBytes(Machine.GetDefaultCoverImage());
            using (var tags = TagLib.File.Create(source))
            {
                tags.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(cover)) };
                tags.Save();
            }

            string outFolder = TestAudio.Folder();
            // Index 0 (WAV) is skipped; 1 to 4 follow the list order FLAC, MP3, OGG, OPUS.
            foreach (var (index, ext) in new[] { (1, ".flac"), (2, ".mp3"), (3, ".ogg"), (4, ".opus") })
            {
                var vm = Convert(source, index, outFolder);
                Assert.Equal(JalnoVan.Linux.Properties.Resources.ConversionCompleted, vm.result);
                // The output goes to the chosen folder, not beside the source, and is named by
                // appending the extension to the full file name.
                Assert.False(File.Exists(source + ext));
                using var output = TagLib.File.Create(Path.Combine(outFolder, "song.wav" + ext));
                Assert.Equal("Converted", output.Tag.Album);
                Assert.Equal("Tune", output.Tag.Title);
                Assert.Equal(cover, output.Tag.Pictures.Single().Data.Data);
                // The window 2 to 4 s allows for encoder padding around the 3 s source.
                Assert.InRange(output.Properties.Duration.TotalSeconds, 2, 4);
            }
        }

        [AvaloniaFact]
        public void AFileThatIsNotAudioLeavesTheStreamCreateError()
        {
            TestApp.OpenMainWindow(true);
            string text = Path.Combine(TestAudio.Folder(), "notes.mp3");
            File.WriteAllText(text, "not audio at all");
            var window = new FormatConverterWindow();
            window.Show(MainWindow.current);
            var vm = (FormatConverterViewModel)window.DataContext;
            vm.AudioConvertFiles(new List<string> { text });
            Assert.True(TestApp.WaitFor(() => vm.result != null && vm.result.StartsWith(JalnoVan.Linux.Properties.Resources.StreamCreateError)));
            Assert.EndsWith(": 41", vm.result);
            Assert.True(TestApp.WaitFor(() => !vm.busy, 3));
            // After a failed file the convert button must be enabled again.
            Assert.True(vm.convertButton.IsEnabled);
        }

        [AvaloniaFact]
        public void WavePCMFormatHeaderWithSamplesIsAReadableWav()
        {
            string path = Path.Combine(TestAudio.Folder(), "header.wav");
            // One second of silence: 22050 frames × 2 channels × 2 bytes = 88200 bytes.
            var samples = new byte[22050 * 2 * 2];
            var format = new WavePCMFormat(2, 22050, 16);
            using (var bw = new BinaryWriter(File.Create(path)))
            {
                // The header is written up to the data chunk; "data" goes as a char array, which
                // BinaryWriter writes as its 4 ASCII bytes, followed by the Int32 length and the
                // samples.
                bw.Write(format.ToBytesArray(), 0, format.GetHeaderSize());
                bw.Write("data".ToArray());
                bw.Write(samples.Length);
                bw.Write(samples);
            }
            using var file = TagLib.File.Create(path);
            Assert.Equal(22050, file.Properties.AudioSampleRate);
            Assert.Equal(2, file.Properties.AudioChannels);
            Assert.Equal(1.0, file.Properties.Duration.TotalSeconds, 2);
            uint stream = Bass.BASS_StreamCreateFile(path, 0, 0, 0x200000);
            // The channel length is in bytes and must equal the data chunk size.
            Assert.Equal((ulong)samples.Length, Bass.BASS_ChannelGetLength(stream, 0));
            Bass.BASS_StreamFree(stream);
        }
    }
}
