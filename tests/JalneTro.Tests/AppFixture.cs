using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using JalneTro.ViewModels;
using JalneTro.Views;

namespace JalneTro.Tests;

/// <summary>
/// The app as Program starts it, on Avalonia's headless platform: user data in a temporary folder,
/// ALSA's null device as the sound card, FFmpeg from Lib/9.0.2, and the main window opened by
/// App.OnFrameworkInitializationCompleted under a desktop lifetime.
/// </summary>
public sealed class AppFixture : IDisposable
{
    public static readonly string Home = Directory.CreateTempSubdirectory("jalnetro-home").FullName;

    static AppFixture()
    {
        // UserData.Root and ALSA read these before anything else runs.
        setenv("HOME", Home, 1);
        setenv("XDG_DATA_HOME", Path.Combine(Home, "data"), 1);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        var alsa = Path.Combine(Home, "alsa-null.conf");
        File.WriteAllText(alsa, "pcm.!default { type null }\n");
        setenv("ALSA_CONFIG_PATH", alsa, 1);
    }

    public AppFixture()
    {
        Session = HeadlessUnitTestSession.StartNew(typeof(AppFixture), AvaloniaTestIsolationLevel.PerAssembly);
        Run(async () =>
        {
            Window = (MainWindow)App.MainWindow;
            Window.Show();
            Assert.True(await ((App)Application.Current!).NativeReady.WaitAsync(TimeSpan.FromSeconds(30)));
        }).Wait();
    }

    /// <summary>
    /// Program's builder on the headless platform, with the desktop lifetime that
    /// StartWithClassicDesktopLifetime would give it (the headless session sets none), so that
    /// App.OnFrameworkInitializationCompleted opens the main window as it does at a real start.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = Alvilix.JalneTro.Program.BuildAvaloniaApp()
            .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
        typeof(AppBuilder).GetField("_lifetime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown });
        return builder;
    }

    public HeadlessUnitTestSession Session { get; }
    public MainWindow Window { get; private set; }
    public MainWindowViewModel ViewModel => (MainWindowViewModel)Window.DataContext;

    /// <summary>Runs a test body on the UI thread of the headless app.</summary>
    public Task Run(Func<Task> test) => Session.Dispatch(async () => { await test(); return 0; }, CancellationToken.None);

    /// <summary>Lets the dispatcher work until the condition holds (or the time is up).</summary>
    public static async Task<bool> Until(Func<bool> condition, double seconds = 20)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            Dispatcher.UIThread.RunJobs();
            // Layout and rendering run on the render timer, which the headless platform ticks only when asked.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            await Task.Delay(25);
        }
        return true;
    }

    /// <summary>
    /// Makes a video with the FFmpeg tool: h264/aac mp4 of the given length and size, 25 fps,
    /// a changing colour (or what draw paints on frame n) and a 440 Hz tone.
    /// </summary>
    public static string MakeVideo(string path, double seconds = 2, int width = 320, int height = 240, Action<SkiaSharp.SKBitmap, int> draw = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tool = Path.Combine(AppContext.BaseDirectory, "Lib", "9.0.2", "ffmpeg");
        var encoder = Process.Start(new ProcessStartInfo(tool,
            "-hide_banner -loglevel error -y -f image2pipe -framerate 25 -c:v png -i - " +
            $"-f lavfi -i sine=frequency=440:duration={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}:sample_rate=48000 " +
            $"-c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{path}\"")
        { RedirectStandardInput = true })!;
        using (var input = encoder.StandardInput.BaseStream)
            for (var frame = 0; frame < seconds * 25; frame++)
            {
                using var bitmap = new SkiaSharp.SKBitmap(width, height);
                if (draw is null) bitmap.Erase(new SkiaSharp.SKColor((byte)(frame * 5), 80, (byte)(255 - frame * 5)));
                else draw(bitmap, frame);
                bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).SaveTo(input);
            }
        encoder.WaitForExit();
        Assert.Equal(0, encoder.ExitCode);
        return path;
    }

    /// <summary>
    /// An FLV copy of a video whose creation_time is "2024-05-01 10:20:30.000000Z": an FLV keeps it
    /// as it was written, here with a space where FFmpeg writes a T.
    /// </summary>
    public static string DatedFlv(string video, string flv)
    {
        Process.Start(Path.Combine(AppContext.BaseDirectory, "Lib", "9.0.2", "ffmpeg"),
            ["-loglevel", "error", "-y", "-i", video, "-c", "copy", "-metadata", "creation_time=2024-05-01T10:20:30Z", flv])!.WaitForExit();
        File.WriteAllText(flv, File.ReadAllText(flv, System.Text.Encoding.Latin1).Replace("2024-05-01T10:20", "2024-05-01 10:20"), System.Text.Encoding.Latin1);
        return flv;
    }

    public void Dispose() => Session.Dispose();

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}

/// <summary>One app for every test class: Avalonia runs once per process.</summary>
[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
