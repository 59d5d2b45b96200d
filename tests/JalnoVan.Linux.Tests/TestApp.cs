using System;
using System.Linq;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalnoVan.Linux;
using JalnoVan.Linux.ViewModels;
using JalnoVan.Linux.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(JalnoVan.Linux.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalnoVan.Linux.Tests
{
    /// <summary>
    /// The program's App without its desktop lifetime; HOME is a fresh folder, so the user's
    /// preference and station files are never read or written.
    /// </summary>
    public class TestApp : App
    {
        public static AppBuilder BuildAvaloniaApp()
        {
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("jalnovan-home").FullName);
            return AppBuilder.Configure<TestApp>().UseSkia()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).UseReactiveUI();
        }

        public override void Initialize()
        {
            Styles.Add(new FluentTheme());
        }

        /// <summary>
        /// Opens the main window with a new view model, as App does at start.
        /// </summary>
        public static MainWindow OpenMainWindow(bool reset = false, params string[] args)
        {
            var app = (App)Current;
            app.isReset = reset;
            app.ml_args = args;
            var window = new MainWindow { DataContext = new MainWindowViewModel() };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            return window;
        }

        /// <summary>
        /// Clicks an entry of the context menu of an album row in the main window's tree, or of
        /// one of its track rows when track is not negative, as the program joins it.
        /// </summary>
        public static void RunRowMenu(int album, int track, string header)
        {
            Dispatcher.UIThread.RunJobs();
            var row = (TreeViewItem)MainWindow.current.FindControl<TreeView>("albums").ContainerFromIndex(album);
            string owner = "albumTitleTextBlock";
            if (track >= 0)
            {
                row.IsExpanded = true;
                Dispatcher.UIThread.RunJobs();
                row = (TreeViewItem)row.ContainerFromIndex(track);
                owner = "trackTitle";
            }
            var text = row.GetVisualDescendants().OfType<TextBlock>().First(t => t.Name == owner);
            text.ContextMenu.Open(text);
            Dispatcher.UIThread.RunJobs();
            var item = text.ContextMenu.Items.OfType<MenuItem>().Single(i => (string)i.Header == header);
            Assert.True(item.IsEffectivelyEnabled);
            item.Command.Execute(item.CommandParameter);
            text.ContextMenu.Close();
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>
        /// Runs the UI thread's loop, timers included, until the condition holds or the time is up.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, double seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Dispatcher.UIThread.MainLoop(new CancellationTokenSource(20).Token);
            }
            return true;
        }
    }
}
