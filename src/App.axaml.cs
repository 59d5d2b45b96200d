/*
 * Starts the desktop app: after framework setup, a Startup handler records the command-line
 * arguments, flags a reset run and builds the main window with its view model. Two semaphores make
 * URL-opened handlers wait until that window exists and run one at a time. The quit and show
 * commands act on the window held in MainWindow.current.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using JalnoVan.Linux.ViewModels;
using JalnoVan.Linux.Views;
using System;
using System.Linq;
using System.Threading;

namespace JalnoVan.Linux
{
    public class App : Application
    {
        /// <summary>
        /// Starts with count 0 and max 1, so a URL handler waits until a first Release, made once
        /// the main window is built. After that, each handler hands the single slot back.
        /// </summary>
        SemaphoreSlim initialisationSemaphore = new(0, 1);
        /// <summary>
        /// Count 1, max 1: lets one URL handler at a time take and return the initialisation slot.
        /// </summary>
        SemaphoreSlim eventSemaphore = new(1, 1);
        public bool isReset = false;
        public string[] ml_args = null;
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            ((IClassicDesktopStyleApplicationLifetime)ApplicationLifetime).ShutdownRequested += (sender, e) =>
            {
            };
        }

        public override void OnFrameworkInitializationCompleted()
        {
            var lifetime = this.ApplicationLifetime;
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                ((IControlledApplicationLifetime)(ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)).Startup +=
                    (object sender, ControlledApplicationLifetimeStartupEventArgs args) =>
                    {
                        Console.WriteLine("comand line argc=" + args.Args.Count().ToString());
                        if (args.Args.Count() > 0)
                        {
                            Console.WriteLine("Last Command argument=" + args.Args[args.Args.Count() - 1]);
                            ml_args = args.Args;
                            // Only the first argument is checked, and ToUpper makes the match
                            // case-insensitive, so "reset" sets the flag too. With no arguments,
                            // ml_args stays null.
                            if (args.Args[0].ToUpper() == "RESET")
                            {
                                isReset = true;
                            }
                        }
                        desktop.MainWindow = new MainWindow
                        {
                            DataContext = new MainWindowViewModel(),
                        };
                        // Release comes after the window is assigned, so waiting URL handlers
                        // never pass before MainWindow is set.
                        initialisationSemaphore.Release();
                    };
            }
            base.OnFrameworkInitializationCompleted();
            UrlsOpened += (object s, UrlOpenedEventArgs e) => { Console.WriteLine("drag & drop:{0}", e.Urls); };
            UrlsOpened += async (object s, UrlOpenedEventArgs e) =>
            {
                await eventSemaphore.WaitAsync();
                await initialisationSemaphore.WaitAsync();
                Console.WriteLine("url:{0}", e.Urls);
                // The slot goes back at once so that later handlers can pass too.
                initialisationSemaphore.Release();
                eventSemaphore.Release();
            };
        }
        public void QuitCommand()
        {
            // The flag is set before Close, so closing runs with it already true; Exit(0) then
            // ends the process.
            MainWindow.current.isExit = true;
            MainWindow.current.Close();
            Environment.Exit(0);
        }

        public void ShowCommand()
        {
            MainWindow.current.Show();
        }
    }
}
