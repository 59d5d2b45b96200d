/*
 * Exercises the preference dialog, the album information window and the About box through a
 * headless main window. Each test runs queued UI jobs after an action so that dialogs opened
 * through the dispatcher exist before they are looked up in OwnedWindows. The preference test
 * writes the configuration file in HOME and deletes it again in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.ViewModels;
using JalnoVan.Linux.Views;
using Xunit;

namespace JalnoVan.Linux.Tests
{
    /// <summary>
    /// The preference dialog, the album information window and Help.
    /// </summary>
    public class DialogTests
    {
        /// <summary>
        /// Reads the message from the TextBlock named "text", which MessageBox.Show fills.
        /// </summary>
        static string Shown(Window box)
        {
            return box.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Name == "text").Text;
        }

        [AvaloniaFact]
        public void InvalidFontSizesAreRefusedAndAValidSaveIsReadAtTheNextStart()
        {
            var main = TestApp.OpenMainWindow(true);
            var vm = (MainWindowViewModel)main.DataContext;
            var dialog = new PreferenceDialog();
            dialog.Show(main);
            // Running the jobs lets the dialog's Opened handler run, which fills audioDevices.
            Dispatcher.UIThread.RunJobs();
            var pvm = (PreferenceViewModel)dialog.DataContext;
            Assert.Equal(new[] { "No sound", "Default" }, pvm.audioDevices.Select(d => d.Name));
            string confile = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".jalnovan.json");
            try
            {
                // Each of an empty size, "60" and "2a" must raise exactly one message box owned by
                // the dialog, leave the preference at "25" and write no configuration file.
                foreach (string size in new[] { "", "60", "2a" })
                {
                    pvm.albumFontSize = size;
                    pvm.OnSaveClickCommand();
                    Dispatcher.UIThread.RunJobs();
                    var box = Assert.IsType<MessageBox>(Assert.Single(dialog.OwnedWindows));
                    Assert.Equal(JalnoVan.Linux.Properties.Resources.InvalidFont, Shown(box));
                    // The box is closed so that the next pass again finds a single owned window.
                    box.Close();
                    Dispatcher.UIThread.RunJobs();
                    Assert.Equal("25", vm.pref.albumFontSize);
                    Assert.False(File.Exists(confile));
                }

                pvm.albumFontSize = "30";
                pvm.classes = false;
                pvm.OnSaveClickCommand();
                Dispatcher.UIThread.RunJobs();
                var saved = Assert.IsType<MessageBox>(Assert.Single(dialog.OwnedWindows));
                saved.Close();
                Dispatcher.UIThread.RunJobs();
                Assert.False(vm.Classes);
                // With no device chosen the player keeps BASS's default device.
                Assert.Equal(-1, vm.player.deviceID);

                // A new main window reads the file the save wrote, proving that the values
                // persist.
                var next = (MainWindowViewModel)TestApp.OpenMainWindow().DataContext;
                Assert.Equal("30", next.albumFontSize);
                Assert.False(next.Classes);
            }
            finally
            {
                File.Delete(confile);
            }
        }

        [AvaloniaFact]
        public void InfoWindowShowsPlaceholdersForMissingValues()
        {
            var main = TestApp.OpenMainWindow(true);
            var vm = (MainWindowViewModel)main.DataContext;
            string file = TestAudio.WriteTaggedWav(Path.Combine(TestAudio.Folder(), "i.wav"), 1, "Info Album", "T", 1);
            vm.AddAudioFiles(new System.Collections.Generic.List<string> { file }, false);
            // With the image bytes cleared, the non-null Cover asserted below must come from a
            // placeholder.
            vm.allItems[0].ImageBytes = null;
            TestApp.RunRowMenu(0, -1, JalnoVan.Linux.Properties.Resources.AlbumMetaInfo);

            var info = Assert.IsType<InfoWindow>(Assert.Single(main.OwnedWindows));
            var texts = info.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("Info Album", texts);
            Assert.Contains("No Performer Info", texts);
            Assert.NotNull(((InfoWindowViewModel)info.DataContext).Cover);
        }

        [AvaloniaFact]
        public void AboutShowsTitleAndVersionAndTheUserGuideShipsBesideTheProgram()
        {
            var main = TestApp.OpenMainWindow(true);
            ((MainWindowViewModel)main.DataContext).AboutCommand();
            Dispatcher.UIThread.RunJobs();
            var box = Assert.IsType<MessageBox>(Assert.Single(main.OwnedWindows));
            Assert.StartsWith(JalnoVan.Linux.Properties.Resources.JalnoVan + " 1.0", Shown(box));
            // The user guide is expected in the test output folder beside the program.
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "README.md")));
        }
    }
}
