/*
 * Entry point that prepares user data and then starts the desktop application.
 */
using System;
using System.IO;
using Avalonia;
using ReactiveUI.Avalonia;
using JalneTro.Updates;

namespace Alvilix.JalneTro;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // This reads the current directory before the next line replaces it with the application
        // directory, so the order matters.
        UserData.MigrateLegacy(AppContext.BaseDirectory, Directory.GetCurrentDirectory());
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Also used by design-time tooling; it wires ReactiveUI, platform detection and the Inter
    /// font.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<global::JalneTro.App>()
            .UsePlatformDetect()
            .UseReactiveUI(_ => { })
            .WithInterFont()
            .LogToTrace();
}
