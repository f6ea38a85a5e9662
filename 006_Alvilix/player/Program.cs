using Alvilix.ME;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

// Opens the video given on the command line in a window and plays it with sound; Space pauses and
// resumes, Left/Right seek 5 s, Escape quits. The window closes when the video ends.
if (args.Length == 0 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("usage: AlvilixPlayer <video file>");
    return 2;
}
return AppBuilder.Configure(() => new PlayerApp(Path.GetFullPath(args[0]))).UsePlatformDetect()
    .StartWithClassicDesktopLifetime(args);

sealed class PlayerApp(string path) : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override async void OnFrameworkInitializationCompleted()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
        var media = new MediaElement();
        var window = new Window { Title = Path.GetFileName(path), Width = 960, Height = 540, Background = Brushes.Black, Content = media };
        desktop.MainWindow = window;
        window.Show();
        window.KeyDown += async (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Space: await (media.IsPlaying ? media.Pause() : media.Play()); break;
                case Key.Left: await media.Seek(media.Position - TimeSpan.FromSeconds(5)); break;
                case Key.Right: await media.Seek(media.Position + TimeSpan.FromSeconds(5)); break;
                case Key.Escape: window.Close(); break;
            }
        };
        media.MediaFailed += (_, e) => Console.Error.WriteLine("Media failed: " + e.ErrorException.Message);
        media.MediaEnded += (_, _) => { Console.WriteLine($"ended at {media.Position:mm\\:ss\\.fff}"); window.Close(); };
        var shown = TimeSpan.FromSeconds(-1);
        media.PositionChanged += (_, e) =>
        {
            if (e.Position - shown < TimeSpan.FromSeconds(1)) return;
            shown = e.Position;
            Console.WriteLine($"{e.Position:mm\\:ss\\.fff} {media.NaturalVideoWidth}x{media.NaturalVideoHeight} {media.MediaState}");
        };
        await Library.LoadFFmpegAsync();
        if (!await media.Open(new Uri(path)))
        {
            desktop.Shutdown(1);
            return;
        }
        Console.WriteLine($"{path}: {media.NaturalDuration:mm\\:ss\\.fff}, {media.NaturalVideoWidth}x{media.NaturalVideoHeight} at {media.VideoFrameRate} fps, {media.VideoCodec}");
        await media.Play();
        base.OnFrameworkInitializationCompleted();
    }
}
