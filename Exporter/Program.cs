using Alvilix.ME;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using JalneTro.Helpers;

// Exporter stabilize <video path> <token>: stabilizes the video with the app's own Exporter into
// <name>_stab<ext> beside it, then prints the token, or 0 when it failed.
if (args.Length < 3 || args[0] != "stabilize" || !Guid.TryParse(args[2], out Guid id))
{
    Console.WriteLine(0);
    return;
}

ExportStatus state = ExportStatus.InProgress;
try
{
    // FFmpeg from Lib/9.0.2 beside the program, as the app loads it.
    Library.FFmpegDirectory = Path.Combine(AppContext.BaseDirectory, "Lib", "9.0.2");
    Library.FFmpegLoadModeFlags = FFmpeg.AutoGen.FFmpegLoadMode.FullFeatures;
    await Library.LoadFFmpegAsync();
    // The export draws its overlay frames with Avalonia on the UI thread, here with no window.
    AppBuilder.Configure<Application>().UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).SetupWithoutStarting();

    var exporter = new JalneTro.Exporter.Exporter
    {
        Id = id,
        IsStabilize = true,
        ExportOriginalFile = args[1],
        // The stabilized file goes to the parent of ExportFolder: the video's own folder.
        ExportFolder = args[1]
    };
    exporter.ProgressChanged += (_, e) => state = e.ProgressState;
    using var done = new CancellationTokenSource();
    _ = Task.Run(() => exporter.Execute(CancellationToken.None)).ContinueWith(_ => done.Cancel());
    Dispatcher.UIThread.MainLoop(done.Token);
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
}
Console.WriteLine(state == ExportStatus.Finished ? args[2] : "0");
