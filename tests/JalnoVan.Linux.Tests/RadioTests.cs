/*
 * Exercises the internet radio window against a local Python station process and against a closed
 * port, and checks adding, saving and reading back stations. OpenRadio opens a reset main window
 * and shows the radio window as its owned child. It replaces the station list only when stations
 * are passed, then selects the first row so ButtonCommand acts on it. The status test records each
 * change to the view model's result, and whether any arrived off the UI thread. It then kills the
 * station to end the download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.ViewModels;
using JalnoVan.Linux.Views;
using Xunit;

namespace JalnoVan.Linux.Tests
{
    /// <summary>
    /// Utilities > Internet radio against the stand-in station on 127.0.0.1.
    /// </summary>
    public class RadioTests
    {
        /// <summary>
        /// Binding to port 0 lets the system pick a free loopback port. The listener stops at once,
        /// so the number can go to the station process, or stay closed for the error test.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Walks up from the test binary's folder until a directory holds the relative path, and
        /// returns the full path there.
        /// </summary>
        public static string RepositoryFile(string path)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, path))) dir = dir.Parent;
            return Path.Combine(dir.FullName, path);
        }

        static NetRadioViewModel OpenRadio(params Radio[] stations)
        {
            TestApp.OpenMainWindow(true);
            var window = new NetRadioWindow();
            window.Show(MainWindow.current);
            var vm = (NetRadioViewModel)window.DataContext;
            // With no stations passed, the list stays as the view model loaded it; the save test
            // relies on this to read its file back.
            if (stations.Length > 0) vm.allRadios = new List<Radio>(stations);
            window.FindControl<ListBox>("radios").SelectedIndex = 0;
            return vm;
        }

        [AvaloniaFact]
        public void ConnectingShowsTheStatusLineThenConnectedThenTheStreamTitle()
        {
            int port = FreePort();
            string song = TestAudio.WriteWav(Path.Combine(TestAudio.Folder(), "song.wav"), 1);
            // Runs the station script with python3 from PATH; the script path and song path are
            // quoted so spaces survive.
            using var station = Process.Start(new ProcessStartInfo("python3", $"\"{RepositoryFile("stubs/radio/station.py")}\" \"{song}\" --port {port}")
            { RedirectStandardOutput = true });
            // Waits for the station's first output line before connecting.
            station.StandardOutput.ReadLine();
            try
            {
                var vm = OpenRadio(new Radio("Local", $"http://127.0.0.1:{port}/"));
                var shown = new List<string>();
                bool offThread = false;
                vm.PropertyChanged += (sender, e) =>
                {
                    offThread |= !Dispatcher.UIThread.CheckAccess();
                    // Only result changes are recorded, in order, so their sequence can be
                    // checked.
                    if (e.PropertyName == "result") shown.Add(vm.result);
                };
                vm.ButtonCommand();
                // The second recorded line must be the HTTP status line, and Connected must come
                // after it.
                Assert.Equal("HTTP/1.0 200 OK", shown[1]);
                Assert.True(shown.IndexOf("Connected") > 1);
                // Allows up to 15 s for the stream title to arrive in the metadata.
                Assert.True(TestApp.WaitFor(() => shown.Exists(s => s.StartsWith("StreamTitle='song - loop")), 15));
                // Data chunks leave the line alone; the end of the download clears it, on the UI thread.
                Assert.DoesNotContain("", shown.Skip(1));
                station.Kill();
                // Killing the station ends the download, which must reset result to null.
                Assert.True(TestApp.WaitFor(() => vm.result == null, 10));
                Assert.False(offThread);
                // Stops the radio channel so it does not keep playing into later tests.
                Bass.BASS_ChannelStop(vm.stream);
            }
            finally
            {
                // Kills the station here as well, so the process ends even when an assertion
                // fails.
                station.Kill();
            }
        }

        [AvaloniaFact]
        public void AClosedPortShowsTheStreamCreateError()
        {
            var vm = OpenRadio(new Radio("Closed", $"http://127.0.0.1:{FreePort()}/"));
            vm.ButtonCommand();
            // Nothing listens on the freed port, so stream creation fails and result shows the
            // error text.
            Assert.Equal(JalnoVan.Linux.Properties.Resources.StreamCreateError, vm.result);
        }

        [AvaloniaFact]
        public void StationsWithoutANameAreNotAddedAndSavedStationsAreReadBack()
        {
            var vm = OpenRadio(new Radio("One", "http://127.0.0.1:1/"));
            // The radio window just shown is the current main window's first owned window.
            var window = MainWindow.current.OwnedWindows[0];
            window.FindControl<TextBox>("name").Text = "";
            window.FindControl<TextBox>("url").Text = "http://127.0.0.1:2/";
            vm.AddCommand();
            // A station with an empty name is not added.
            Assert.Single(vm.allRadios);
            window.FindControl<TextBox>("name").Text = "Two";
            vm.AddCommand();
            Assert.Equal(2, vm.allRadios.Count);

            // HOME is the temporary folder TestApp set, so the saved file lands there.
            string file = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".jalnovan_radios.json");
            try
            {
                vm.SaveRadioCommand();
                // A second window opened without stations reads the saved file back.
                var next = OpenRadio();
                Assert.Equal(new[] { "One", "Two" }, next.allRadios.ConvertAll(r => r.Name));
                Assert.Equal("http://127.0.0.1:2/", next.allRadios[1].Url);
            }
            finally
            {
                // Deletes the saved file so later tests start without stored stations.
                File.Delete(file);
            }
        }
    }
}
