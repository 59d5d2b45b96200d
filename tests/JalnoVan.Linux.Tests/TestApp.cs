using System;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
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
