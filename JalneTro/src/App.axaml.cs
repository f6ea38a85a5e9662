/*
 * The application object sets up logging, native media libraries and the main window. The
 * constructor loads the shipped log4net config with every appender path moved into the per-user
 * folder. If no appenders result, it adds a size-rolling file log. It then picks the FFmpeg
 * directory for the platform. Initialize starts the FFmpeg load in the background and records the
 * result in nativeReady. The main window's Opened handler waits for that result before it
 * acknowledges startup and checks for updates.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using log4net.Appender;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using ReactiveUI;
using JalneTro.ViewModels;
using JalneTro.Views;
using System;
using System.Reflection;
using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;
using JalneTro.Helpers;
using PCLUntils;
using PCLUntils.Plantform;
using Alvilix.ME;
using Avalonia.Controls;
using System.IO;
using System.Threading.Tasks;
using FFmpegView.Bass;
using JalneTro.Updates;
using JalneTro.Classes;
using log4net;
using log4net.Config;
using log4net.Core;

namespace JalneTro;
public class App : Avalonia.Application
{
     private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Continuations run asynchronously, so code awaiting this does not run inline on the loader
    /// thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource<bool> nativeReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Completes once the native libraries were loaded (true) or failed to load (false).
    /// </summary>
    internal Task<bool> NativeReady => nativeReady.Task;

    public App()
    {
        // Logging is configured on the entry assembly's repository, and the logger fields use that
        // repository.
        ILoggerRepository hierarchy = log4net.LogManager.GetRepository(Assembly.GetEntryAssembly());

        // Per user, writable location.
        Directory.CreateDirectory(UserData.Root);

        string config = Path.Combine(AppContext.BaseDirectory, "log4net.config");
        if (File.Exists(config))
        {
            // The config ships with the app: rebase its file appenders onto
            // the per-user logs folder.
            System.Xml.XmlDocument doc = new();
            doc.Load(config);
            foreach (System.Xml.XmlElement file in doc.SelectNodes("//appender/file"))
            {
                // Only the file name is kept. For example, a value of logs/app.log becomes app.log
                // inside UserData.Root.
                file.SetAttribute("value", Path.Combine(UserData.Root, Path.GetFileName(file.GetAttribute("value"))));
            }

            XmlConfigurator.Configure(hierarchy, doc.DocumentElement["log4net"]);
        }

        // This also covers a missing config file and a config that defines no appenders.
        if (hierarchy.GetAppenders().Length == 0)
        {
            // Fallback when the config file set up no appenders.
            RollingFileAppender rootFileAppender = new()
            {
                File = Path.Combine(UserData.Root, "main.log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaximumFileSize = "25MB",
                MaxSizeRollBackups = 5,
                StaticLogFileName = true,
                Layout = new log4net.Layout.PatternLayout("%date [%thread] %-5level %logger - %message%newline")
            };

            // The appender's options are applied before it is attached to the root logger.
            rootFileAppender.ActivateOptions();
            BasicConfigurator.Configure(hierarchy, rootFileAppender);
            ((Hierarchy)hierarchy).Root.Level = Level.Info;
        }

        log.Info($"JalneTro startup: {Assembly.GetEntryAssembly()?.GetName().Version}; logs: {UserData.Root}");

        // This is added in both configuration paths, so it receives every root-level log event.
        InsightsLogAppender insights = new();
        insights.ActivateOptions();
        ((Hierarchy)hierarchy).Root.AddAppender(insights);

        // Windows and any platform not listed use the same directory. Apple Silicon macOS uses its
        // own subfolder.
        string nativeDirectory = PlantformUntils.System switch
        {
            Platforms.WindowsX64 => Path.Combine(AppContext.BaseDirectory, "Lib", "9.0.2"),
            Platforms.MacOsArm64 => Path.Combine(AppContext.BaseDirectory, "Lib", "9.0.2", "macos-arm64"),
            _ => Path.Combine(AppContext.BaseDirectory, "Lib", "9.0.2"),
        };

        // The path is made absolute so loading does not depend on the working directory.
        Library.FFmpegDirectory = Path.GetFullPath(nativeDirectory);

        Library.FFmpegLoadModeFlags = global::FFmpeg.AutoGen.FFmpegLoadMode.FullFeatures;
    }

    public static log4net.ILog Log => log;

    /// <summary>
    /// This is null when the lifetime is not a classic desktop one or no main window exists yet.
    /// </summary>
    public static Window MainWindow => (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    
    /// <summary>
    /// This is null if the window's DataContext is not a MainWindowViewModel.
    /// </summary>
    public static MainWindowViewModel ViewModel => MainWindow?.DataContext as MainWindowViewModel;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Bass is initialized on the calling thread, before the background FFmpeg load starts.
        BassCore.Initialize();

        // The load runs off the UI thread. Startup continues, and the result arrives only through
        // nativeReady.
        _ = Task.Run(async () =>
        {
            try
            {
                await Library.LoadFFmpegAsync();
                Log.Info("Video engine started: FFmpeg " + global::FFmpeg.AutoGen.ffmpeg.av_version_info());
                // TrySetResult completes the task only once, with true on success and false when
                // loading throws.
                nativeReady.TrySetResult(true);
            }
            catch (Exception ex)
            {
                nativeReady.TrySetResult(false);
                // Only the exception message is logged here, not the exception itself.
                Log.Error("Error loading the FFMEG libs: " + ex.Message);
            }
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The insights service starts before the window is created and stops when the desktop
            // lifetime exits.
            DesktopInsights.Initialize();
            desktop.Exit += delegate { DesktopInsights.Stop(); };
            desktop.MainWindow = new Views.MainWindow { DataContext = new MainWindowViewModel() };
        }

        if (MainWindow is not null)
        {
            MainWindow.Opened += async delegate
            {
                // If the native libraries failed to load, startup acknowledgment and the update
                // check are both skipped.
                if (!await nativeReady.Task)
                {
                    return;
                }

                try
                {
                    Startup.Acknowledge(AppContext.BaseDirectory, Environment.GetCommandLineArgs());
                }
                catch (Exception ex)
                {
                    Log.Error("Update startup acknowledgment failed.", ex);
                    // A failed acknowledgment also skips the update check.
                    return;
                }

                new Downloader.Updater().CheckForUpdates();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
