/*
 * Runs the Avalonia desktop app built on App with platform detection, trace logging and
 * ReactiveUI; Main blocks until the classic desktop lifetime ends.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using System;

namespace JalnoVan.Linux
{
    class Program
    {
        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace()
                .UseReactiveUI();
    }
}
