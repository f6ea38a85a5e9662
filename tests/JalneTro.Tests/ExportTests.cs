/*
 * Tests of exporting, run inside the one headless app that AppFixture starts for the "app"
 * collection. The dialog tests open a video as a new project, drive ExportDialog through its view
 * model and buttons, and wait on App.ViewModel.ExportingFiles until the job with the expected
 * OutputPath finishes. The other output kinds go straight through the Exporter by way of the
 * static Export helper, which records every progress state. Results are checked with the bundled
 * FFmpeg tool: Probe reads the stream summary and Frame decodes one frame into a PNG for
 * SkiaSharp. After an MP4 export through the dialog, CloseShareAndProgress has to run so that no
 * share or progress window is left for the next test.
 */
using System.Diagnostics;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using JalneTro.Classes;
using JalneTro.Exporter;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.ViewModels;
using JalneTro.Views;

namespace JalneTro.Tests;

// Jobs 47-51: the Export dialog's MP4 through the whole chain; the other output kinds through the
// Exporter it hands them to, with a scale-only filter.
[Collection("app")]
public sealed class ExportTests(AppFixture app)
{
    /// <summary>
    /// One temporary folder for the whole class; each test writes its outputs under a name of its
    /// own.
    /// </summary>
    static readonly string Dir = Directory.CreateTempSubdirectory("jalnetro-export").FullName;
    /// <summary>
    /// Built on first use only: a 2 s, 160x120, 25 fps clip, reused by several tests and by the
    /// Export helper as the source file.
    /// </summary>
    static readonly Lazy<string> Source = new(() => AppFixture.MakeVideo(Path.Combine(Dir, "source.mp4"), 2, 160, 120));

    [Fact]
    public Task Dialog_saves_a_project_package_and_keeps_overlay_outputs_behind_the_plan() => app.Run(async () =>
    {
        await ExportUi.OpenVideo(Source.Value);
        App.ViewModel.DisplayExportWindow();
        ExportDialog dialog = null;
        // The dialog opens asynchronously, so the loop polls until it is found; the lambda stores
        // it in dialog as a side effect.
        Assert.True(await AppFixture.Until(() => (dialog = ExportUi.Find<ExportDialog>()) != null));
        var model = (ExportDialogViewModel)dialog.DataContext;
        // Free: only the plain video and the package can be chosen.
        Assert.All(model.OutputTypes, option => Assert.Equal(option.Kind is ExportOutputKind.VideoWithWidgets or ExportOutputKind.ProjectPackage, option.IsEnabled));
        // Choosing a disabled kind must not take effect; the next line checks that the selection
        // stays on the plain video.
        model.SelectedOutput = model.OutputTypes.Single(option => option.Kind == ExportOutputKind.ChromaOverlay);
        Assert.Equal(ExportOutputKind.VideoWithWidgets, model.SelectedOutput.Kind);
        model.SelectedOutput = model.OutputTypes.Single(option => option.Kind == ExportOutputKind.ProjectPackage);
        model.NewFileName = "trip";
        model.SelectedFolder = Dir;
        ExportUi.Click(dialog, "Export");

        // The package's name is NewFileName with the .jalnetro extension, saved in SelectedFolder.
        var package = Path.Combine(Dir, "trip.jalnetro");
        Assert.True(await AppFixture.Until(() => App.ViewModel.ExportingFiles.Any(job => job.OutputPath == package && job.IsFinished)));
        // The package is a zip, and its project.json has to mention the source video's path.
        using (var zip = ZipFile.OpenRead(package))
        using (var manifest = new StreamReader(zip.GetEntry("project.json")!.Open()))
            Assert.Contains(Source.Value, await manifest.ReadToEndAsync());
        // The progress window stays until nothing is exporting, then closes.
        var status = ExportUi.Find<ExportStatusDialog>();
        // The status window's close button; it only becomes visible once nothing is exporting,
        // hence the wait.
        var close = status.FindControl<Button>("bntClose");
        Assert.True(await AppFixture.Until(() => close.IsVisible));
        ExportUi.Click(close);
        Assert.True(await AppFixture.Until(() => ExportUi.Find<ExportStatusDialog>() == null));
    });

    [Fact]
    public Task Dialog_exports_an_mp4_with_its_widget_and_the_free_watermark() => app.Run(async () =>
    {
        // A plain grey ride: anything else in a frame is drawn by the export.
        var item = await Ride.Open(draw: (bitmap, _) => bitmap.Erase(new SkiaSharp.SKColor(90, 90, 90)));
        await Ride.ImportGps(item, Ride.Gpx("export.gpx", 30));
        await WidgetTests.Drop("Digital Speed");
        var output = await ExportUi.Export("ride", Dir, model => model.SelectedOutput = model.OutputTypes.Single(option => option.Kind == ExportOutputKind.VideoWithWidgets));
        using var frame = SkiaSharp.SKBitmap.Decode(Frame(output, "1"));
        // A pixel counts as drawn when its red channel is more than 40 away from the grey 90 of
        // the ride.
        bool Drawn(int x, int y) => Math.Abs(frame.GetPixel(x, y).Red - 90) > 40;
        // Counts the drawn pixels in the half-open rectangle [left, right) x [top, bottom).
        int Ink(int left, int top, int right, int bottom) =>
            Enumerable.Range(left, right - left).Sum(x => Enumerable.Range(top, bottom - top).Count(y => Drawn(x, y)));
        // The Free badge in the top-right corner, and the gauge where it was dropped (top left).
        Assert.True(Ink(frame.Width * 3 / 4, 0, frame.Width, frame.Height / 8) > 20);
        // The gauge needs far more ink (over 500 pixels in the top-left half-width, third-height
        // block) than the badge needs in its corner (over 20).
        Assert.True(Ink(0, 0, frame.Width / 2, frame.Height / 3) > 500);
        await ExportUi.CloseShareAndProgress();
    });

    [Fact]
    public Task Widgets_are_drawn_over_a_video_whose_creation_time_has_another_layout() => app.Run(async () =>
    {
        // The rewritten FLV keeps a creation_time with a space in place of the T, which the export
        // has to cope with.
        var flv = AppFixture.DatedFlv(Source.Value, Path.Combine(Dir, "dated.flv"));
        await ExportUi.OpenVideo(flv);
        await WidgetTests.Drop("Digital Speed");
        var output = await ExportUi.Export("dated", Dir);
        using var frame = SkiaSharp.SKBitmap.Decode(Frame(output, "1"));
        using var source = SkiaSharp.SKBitmap.Decode(Frame(flv, "1"));
        // The gauge and the Free badge change the frame; the video alone would differ by its encoding only.
        Assert.True(frame.Pixels.Zip(source.Pixels).Count(pair => Math.Abs(pair.First.Red - pair.Second.Red) + Math.Abs(pair.First.Green - pair.Second.Green) > 80) > 300);
        await ExportUi.CloseShareAndProgress();
    });

    [Fact]
    public Task Dialog_says_why_an_export_did_not_start_or_failed() => app.Run(async () =>
    {
        await ExportUi.OpenVideo(Source.Value);
        var dialog = await ExportUi.Dialog();
        var model = (ExportDialogViewModel)dialog.DataContext;
        // With no file name, Export shows a validation message on the dialog and starts no job.
        ExportUi.Click(dialog, "Export");
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == "Export Video Name cannot be empty.");
        // A folder that is a file: FFmpeg can't open the output, and the Exports window says so.
        var folder = Path.Combine(Dir, "not-a-folder");
        // Writing an empty file at this path makes the chosen folder a file, so the output can't
        // be created inside it.
        File.WriteAllText(folder, "");
        (model.NewFileName, model.SelectedFolder) = ("broken", folder);
        ExportUi.Click(dialog, "Export");
        ExportModel job = null;
        // The job is matched by path prefix, as its output name is derived inside the folder; up
        // to 60 s is allowed for FFmpeg to fail.
        Assert.True(await AppFixture.Until(() => (job = App.ViewModel.ExportingFiles.FirstOrDefault(j => j.OutputPath.StartsWith(folder))) is { IsFailed: true }, 60));
        Assert.Contains("Not a directory", job.StatusMessage);
        var status = ExportUi.Find<ExportStatusDialog>();
        // The status window shows the job's own failure text.
        Assert.Contains(status.GetLogicalDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == job.StatusMessage);
        ExportUi.Click(status.FindControl<Button>("bntClose"));
        // The export dialog is still open after the failure, so it is cancelled before the closing
        // check.
        ExportUi.Click(dialog, "Cancel");
        Assert.True(await AppFixture.Until(() => ExportUi.Find<ExportStatusDialog>() == null && ExportUi.Find<ExportDialog>() == null));
    });

    [Fact]
    public Task Stabilize_button_writes_the_stab_copy_which_the_project_keeps_and_exports() => app.Run(async () =>
    {
        // A frame that shakes from side to side.
        var item = await Ride.Open(draw: (bitmap, n) =>
        {
            bitmap.Erase(SkiaSharp.SKColors.Black);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            // The square's left edge cycles through 100, 108 and 116 over frames 0, 1 and 2, which
            // gives the stabilizer a shake to remove.
            canvas.DrawRect(100 + n % 3 * 8, 80, 120, 80, new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White });
        });
        var source = item.VideoFilePath;
        ExportUi.Click(Editor.Tool(ExportUi.Main.WidgetsContainer, "Stabilize the video"));
        // The stabilized copy sits beside the source, named after it with "_stab.mp4" at the end.
        var stabilized = Path.Combine(Path.GetDirectoryName(source)!, Path.GetFileNameWithoutExtension(source) + "_stab.mp4");
        // Waits until the player has switched to the stabilized copy and the item is marked as
        // stabilized.
        Assert.True(await AppFixture.Until(() => App.ViewModel.MediaElement.Source?.LocalPath == stabilized && item.IsStabilized, 60));
        Assert.Contains("Video: h264", Probe(stabilized));
        // The project is saved in the background once the copy is made.
        var project = Path.Combine(ProjectRepository.GetProjectDirectory(App.ViewModel.ResxDir, item), "project.json");
        // Polls the saved project file, since the save runs in the background with no signal to
        // wait on.
        Assert.True(await AppFixture.Until(() => File.ReadAllText(project).Contains("\"IsStabilized\": true")));
        // The export's square stands where the stabilized copy has it, not where the source has it.
        var output = await ExportUi.Export("steady", Dir);
        int Edge(string path, string at)
        {
            using var frame = SkiaSharp.SKBitmap.Decode(Frame(path, at));
            // Left edge of the white square on the middle row, scaled to a 320-wide frame so
            // frames of different widths compare; for example, x = 50 in a 160-wide frame gives
            // 100.
            return Enumerable.Range(0, frame.Width).First(x => frame.GetPixel(x, frame.Height / 2).Red > 128) * 320 / frame.Width;
        }
        string[] times = ["0.4", "0.8", "1.2", "1.6"];
        // The export must track the stabilized copy to within 2 units at every sampled time.
        Assert.All(times, at => Assert.InRange(Edge(output, at) - Edge(stabilized, at), -2, 2));
        // At least one time must differ from the source by more than 2, otherwise the check above
        // could not tell the two apart.
        Assert.Contains(times, at => Math.Abs(Edge(source, at) - Edge(stabilized, at)) > 2);
        await ExportUi.CloseShareAndProgress();
    });

    [Fact]
    public Task Dialog_exports_the_source_framing_a_flip_and_a_square_canvas() => app.Run(async () =>
    {
        // Red on the left half, blue on the right.
        var path = AppFixture.MakeVideo(Path.Combine(Dir, "halves.mp4"), 1, 160, 120, (bitmap, _) =>
        {
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            canvas.Clear(SkiaSharp.SKColors.Red);
            // The blue rectangle fills x 80 to 160, the right half of the 160x120 frame.
            canvas.DrawRect(80, 0, 80, 120, new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Blue });
        });
        await ExportUi.OpenVideo(path);
        var item = App.ViewModel.SelectedGalleryItem;
        ExportUi.Click(Editor.Tool(ExportUi.Main, "Flip horizontally"));
        // Each framing change is awaited until the toolbar is enabled again before the next one is
        // made.
        Assert.True(await AppFixture.Until(() => item.Framing?.FlipHorizontal == true && ExportUi.Main.framingToolbar.IsEnabled));
        ExportUi.Main.canvasSizePicker.SelectedItem = "1:1";
        Assert.True(await AppFixture.Until(() => item.Framing?.Ratio == "1:1" && ExportUi.Main.framingToolbar.IsEnabled));
        var output = await ExportUi.Export("framed", Dir);
        // 160x120 at 1:1 fits as 120x120; mirrored, blue is on the left.
        Assert.Contains("120x120", Probe(output));
        using var frame = SkiaSharp.SKBitmap.Decode(Frame(output, "0.5"));
        // y = 60 is the middle row; after the flip x = 10 has to be blue and x = 110 red.
        Assert.True(frame.GetPixel(10, 60).Blue > 200 && frame.GetPixel(110, 60).Red > 200);
        await ExportUi.CloseShareAndProgress();
    });

    [Theory]
    [InlineData(ExportOutputKind.VideoWithWidgets, "v.mp4", "Audio: aac", true)]
    [InlineData(ExportOutputKind.VideoWithWidgets, "v.mp4", "Video: h264", false)]
    [InlineData(ExportOutputKind.TransparentMov, "o_overlay.mov", "Video: png", true)]
    [InlineData(ExportOutputKind.TransparentWebM, "o_overlay.webm", "Video: vp9", true)]
    [InlineData(ExportOutputKind.ProRes4444, "o_prores4444.mov", "Video: prores", true)]
    [InlineData(ExportOutputKind.ChromaOverlay, "o_chroma.mp4", "Video: h264", true)]
    [InlineData(ExportOutputKind.AlphaMatte, "o_alpha.mp4", "Video: h264", true)]
    [InlineData(ExportOutputKind.TransparentPngSequence, "frame_%06d.png", "Video: png", false)]
    public Task Exporter_renders_each_output_kind_over_the_kept_clips(ExportOutputKind kind, string name, string stream, bool inOrder) => app.Run(async () =>
    {
        // Clips moved out of source order are rendered one by one and joined.
        var output = Path.Combine(Directory.CreateDirectory(Path.Combine(Dir, $"{kind}{inOrder}")).FullName, name);
        // Two 0.4 s clips give 0.8 s; when inOrder is false the later clip is listed first.
        var states = await Export(output, kind, inOrder ? [(0.2, 0.6), (1.0, 1.4)] : [(1.0, 1.4), (0.2, 0.6)]);
        Assert.Equal(ExportStatus.Finished, states.Last());
        var probe = Probe(output);
        Assert.Contains(stream, probe);
        // The duration has to read as 0.7x or 0.8x seconds, which allows for the encoder's
        // rounding of 0.8 s.
        Assert.Matches(@"Duration: 00:00:00\.[78]", probe);
        // 0.8 s at 25 fps gives 20 frames; the folder is unique to each case, so it holds only
        // those PNGs.
        if (kind == ExportOutputKind.TransparentPngSequence) Assert.Equal(20, Directory.GetFiles(Path.GetDirectoryName(output)!).Length);
    });

    [Fact]
    public Task Video_effects_reach_only_their_span_of_the_export() => app.Run(async () =>
    {
        var output = Path.Combine(Dir, "effect.mp4");
        // The black-and-white effect covers only the first half second of the two-second export.
        await Export(output, ExportOutputKind.VideoWithWidgets, [(0, 2)],
            [new TimedVideoEffect(TimeSpan.Zero, TimeSpan.FromSeconds(0.5), new VideoEffectSettings(VideoEffectKind.BlackAndWhite, 1))]);
        // Mean colourfulness (max - min channel) of a frame: the test pattern is far from grey.
        double Colour(string at)
        {
            using var frame = SkiaSharp.SKBitmap.Decode(Frame(output, at));
            // For example, frame 37 (1.5 s) of the source is red 185, green 80, blue 70, so each
            // of its pixels scores 185 - 70 = 115.
            return frame.Pixels.Average(p => Math.Max(p.Red, Math.Max(p.Green, p.Blue)) - (double)Math.Min(p.Red, Math.Min(p.Green, p.Blue)));
        }
        // At 0.1 s the frame lies inside the effect and is close to grey; at 1.5 s it lies outside
        // and keeps its colour.
        Assert.InRange(Colour("0.1"), 0, 20);
        Assert.InRange(Colour("1.5"), 60, 255);
    });

    [Fact]
    public Task Cancel_stops_the_running_export_once() => app.Run(async () =>
    {
        // The job starts as InProgress so that its CancelCommand can execute.
        var job = new ExportModel { Id = Guid.NewGuid(), Status = ExportStatus.InProgress };
        using var cancel = new CancellationTokenSource();
        var requests = 0;
        // Counts how many cancellation requests reach the job; each request cancels the token the
        // Exporter watches.
        job.OnCancellationRequested += (_, _) => { requests++; cancel.Cancel(); };
        var states = new List<ExportStatus>();
        // Every progress report executes Cancel twice, yet the job must raise only one request in
        // total.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Export(Path.Combine(Dir, "cancel.mp4"), ExportOutputKind.VideoWithWidgets, [(0, 2)],
            progress: state => { states.Add(state); job.CancelCommand.Execute(null); job.CancelCommand.Execute(null); }, token: cancel.Token));
        Assert.Equal((1, ExportStatus.Cancelled, "Cancelled"), (requests, states.Last(), job.StatusString));
        // Once cancelled, the command can no longer be executed.
        Assert.False(job.CancelCommand.CanExecute(null));
    });

    [Theory]
    [InlineData("clip.mov", "youtube", "Share a completed MP4 export")]
    [InlineData("clip.mp4", "vimeo", "Choose YouTube or TikTok")]
    [InlineData("clip.mp4", "tiktok", "Sign in to JalneTro again")]
    public async Task Sharing_refuses_other_files_platforms_and_signed_out_users(string name, string platform, string message)
    {
        var file = Path.Combine(Dir, name);
        // 2000 zero bytes are enough to stand as a file; each case has to be refused before any
        // upload.
        File.WriteAllBytes(file, new byte[2000]);
        var error = await Assert.ThrowsAnyAsync<Exception>(() => new DesktopSharingClient().PrepareAsync(file, platform, "Ride", new Progress<double>(), default));
        Assert.Contains(message, error.Message);
    }

    /// <summary>
    /// The Exporter as ExportDialog.RunExporterAsync runs it (on a worker, the UI thread drawing the
    /// overlay), with a scale-only plan.
    /// </summary>
    static async Task<List<ExportStatus>> Export(string output, ExportOutputKind kind, List<(double, double)> keep,
        TimedVideoEffect[] effects = null, Action<ExportStatus> progress = null, CancellationToken token = default)
    {
        var states = new List<ExportStatus>();
        var exporter = new JalneTro.Exporter.Exporter
        {
            Id = Guid.NewGuid(), ExportNewFile = output, ExportFolder = Path.GetDirectoryName(output), ExportOriginalFile = Source.Value,
            ResxBasePath = Path.GetFullPath(JalneTro.Updates.UserData.Cache), VideoFilter = "scale=160:120", VideoSize = new Size(160, 120),
            WidgetConfigs = [], KeepSegments = keep, IsTrial = true, OutputKind = kind, VideoEffects = effects ?? []
        };
        // The lock guards the list, as progress can be reported from the worker thread; the
        // callback lets a test act on each state.
        exporter.ProgressChanged += (_, e) => { lock (states) states.Add(e.ProgressState); progress?.Invoke(e.ProgressState); };
        // Execute runs on a worker so the UI thread stays free to draw the overlay; its
        // exceptions, such as a cancellation, come back through the await.
        await Task.Run(() => exporter.Execute(token));
        return states;
    }

    static readonly string Tool = Path.Combine(AppContext.BaseDirectory, "Lib", "9.0.2", "ffmpeg");

    static string Probe(string path)
    {
        // FFmpeg run with only an input prints the stream summary to standard error and exits with
        // an error, which is not checked here.
        using var probe = Process.Start(new ProcessStartInfo(Tool, $"-hide_banner -i \"{path}\"") { RedirectStandardError = true })!;
        // Standard error is read to the end before waiting, so a full pipe can't block the tool.
        var text = probe.StandardError.ReadToEnd();
        probe.WaitForExit();
        return text;
    }

    static byte[] Frame(string path, string at)
    {
        // -ss placed before -i seeks in the input; exactly one frame is written as a PNG to
        // standard output.
        using var decode = Process.Start(new ProcessStartInfo(Tool, $"-hide_banner -loglevel error -ss {at} -i \"{path}\" -frames:v 1 -f image2pipe -c:v png -")
            { RedirectStandardOutput = true })!;
        using var frame = new MemoryStream();
        decode.StandardOutput.BaseStream.CopyTo(frame);
        decode.WaitForExit();
        return frame.ToArray();
    }
}

/// <summary>Finding and clicking the app's windows and buttons, and opening a video as the gallery does.</summary>
static class ExportUi
{
    public static MainWindow Main => (MainWindow)App.MainWindow;

    /// <summary>
    /// Looks at each open window and at its Content, so controls hosted inside a window are found
    /// too; returns null when none matches.
    /// </summary>
    public static T Find<T>() where T : Control =>
        ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows
            .Select(window => window as T ?? window.Content as T).FirstOrDefault(found => found != null);

    /// <summary>
    /// Clicks the first descendant button whose Content equals the text; it throws if there is no
    /// such button.
    /// </summary>
    public static void Click(Control root, string content) =>
        Click(root.GetLogicalDescendants().OfType<Button>().First(button => Equals(button.Content, content)));

    /// <summary>
    /// Raises Click directly, without pointer input, so the button's handlers run as on a real
    /// click.
    /// </summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The export dialog, opened as the toolbar's Export does.</summary>
    public static async Task<ExportDialog> Dialog()
    {
        App.ViewModel.DisplayExportWindow();
        ExportDialog dialog = null;
        Assert.True(await AppFixture.Until(() => (dialog = Find<ExportDialog>()) != null));
        return dialog;
    }

    /// <summary>An MP4 exported through the dialog into folder, once its job has finished.</summary>
    public static async Task<string> Export(string name, string folder, Action<ExportDialogViewModel> choose = null)
    {
        var dialog = await Dialog();
        var model = (ExportDialogViewModel)dialog.DataContext;
        choose?.Invoke(model);
        (model.NewFileName, model.SelectedFolder) = (name, folder);
        Click(dialog, "Export");
        // The output is assumed to be name plus .mp4, so this helper only suits MP4 outputs; a
        // timeout reports the dialog's ErrorMessage.
        var output = Path.Combine(folder, name + ".mp4");
        Assert.True(await AppFixture.Until(() => App.ViewModel.ExportingFiles.Any(job => job.OutputPath == output && job.IsFinished), 60), model.ErrorMessage);
        return output;
    }

    /// <summary>Done on the share window a finished MP4 offers, then Close on the progress window.</summary>
    public static async Task CloseShareAndProgress()
    {
        ShareVideoWindow share = null;
        Assert.True(await AppFixture.Until(() => (share = Find<ShareVideoWindow>()) != null));
        Click(share, "Done");
        Click(Find<ExportStatusDialog>().FindControl<Button>("bntClose"));
        // Both windows have to be gone before the next test opens its own.
        Assert.True(await AppFixture.Until(() => Find<ExportStatusDialog>() == null && Find<ShareVideoWindow>() == null));
    }

    /// <summary>The main window shown and loaded (its Loaded handler hands the view model the overlay grid).</summary>
    public static async Task Ready()
    {
        if (!ExportUi.Main.IsVisible) ExportUi.Main.Show();
        // The Loaded handler sets OpacityGrid, so the main window is only ready once it is set.
        Assert.True(await AppFixture.Until(() => ExportUi.Main.IsLoaded && App.ViewModel.OpacityGrid != null));
    }

    /// <summary>As NewProject_Click: a new project, the video imported into it and opened.</summary>
    public static async Task OpenVideo(string path)
    {
        await Ready();
        // The workspace has to exist before the import, and the imported gallery item before it
        // can be opened.
        await App.ViewModel.CreateWorkspaceAsync(Path.GetFileNameWithoutExtension(path));
        await App.ViewModel._ImportHelper.Import(path);
        await ExportUi.Main.galleryView.OpenProjectAsync(App.ViewModel.GalleryItems.First(item => item.VideoFilePath == path));
        // Done once the timeline has loaded this path and the player has opened it.
        Assert.True(await AppFixture.Until(() => App.ViewModel.TL?.ViewModel?.SourcePath == path && App.ViewModel.MediaElement.IsOpen));
    }
}
