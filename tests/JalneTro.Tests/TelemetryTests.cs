/*
 * Shared test helpers plus telemetry tests against the running app. Ride opens the main window,
 * makes a project from a freshly made video, imports GPS files, reads dialogs and calls event
 * handlers by reflection; RidePicker puts a proxy in a window's storage provider so pickers return
 * queued paths. RidePicker.Use must therefore run before the handler that opens a picker. The
 * tests cover GPX and FIT import, cached files and saved settings, sync offsets, refused files,
 * track removal, gap estimates, highlight markers, speed zones and a Strava round trip against a
 * local server. Telemetry.Instance and App.ViewModel are shared by every test in the "app"
 * collection.
 */
using System.Globalization;
using System.Reflection;
using Alvilix.Metrics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using JalneTro.ViewModels;
using JalneTro.Views;

namespace JalneTro.Tests;

/// <summary>What the telemetry, widget and story tests share: a recording opened in the editor, the file picker's answer, clicks.</summary>
static class Ride
{
    /// <summary>
    /// The counter gives each opened recording its own file name (ride1.mp4, ride2.mp4, …), so
    /// tests in one process never reuse a video.
    /// </summary>
    static int count;

    /// <summary>The running app's main window (App.MainWindow), shown as at a real start, once FFmpeg is loaded.</summary>
    public static async Task<MainWindow> Window()
    {
        var window = (MainWindow)App.MainWindow;
        if (!window.IsVisible) window.Show();
        // NativeReady is awaited for at most 30 seconds, and the test fails if it is not signalled
        // by then.
        Assert.True(await ((App)Avalonia.Application.Current!).NativeReady.WaitAsync(TimeSpan.FromSeconds(30)));
        return window;
    }

    /// <summary>New project → import a fresh recording → open it in the editor, as NewProject_Click does.</summary>
    public static async Task<GalleryItem> Open(double seconds = 2, Action<SkiaSharp.SKBitmap, int> draw = null)
    {
        var window = await Window();
        var vm = App.ViewModel;
        // The draw callback is passed to MakeVideo to paint each frame; Forward below is one such
        // callback.
        var video = AppFixture.MakeVideo(Path.Combine(AppFixture.Home, "rides", $"ride{++count}.mp4"), seconds, draw: draw);
        RidePicker.Use(window, video);
        Click(window, "NewProject_Click");
        // The wait ends only once the new item is selected, the timeline shows this video and the
        // player knows the video width, up to 30 seconds.
        Assert.True(await AppFixture.Until(() => vm.SelectedGalleryItem?.VideoFilePath == video
            && vm.TL?.ViewModel?.SourcePath == video && vm.MediaElement.NaturalVideoWidth > 0, 30));
        return vm.SelectedGalleryItem;
    }

    /// <summary>Imports a GPS file through the GPS panel's file button and waits for the track to load.</summary>
    public static async Task ImportGps(GalleryItem item, string path)
    {
        RidePicker.Use(App.MainWindow, path);
        // The handler lives on the importGPX panel, so it is called there rather than on the
        // window.
        Click(((MainWindow)App.MainWindow).importGPX, "ImportFromFile_Click");
        // Either GPX or FIT origin counts as done, provided Telemetry.Instance has loaded at least
        // one point.
        Assert.True(await AppFixture.Until(() => item.TelemetryOrigin is TelemetryOrigin.Gpx or TelemetryOrigin.Fit && Telemetry.Instance.TelemetryData?.Count > 0));
    }

    /// <summary>Text of the message dialog the app shows next (then closes it).</summary>
    public static async Task<string> Message()
    {
        var desktop = (Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!;
        Window dialog = null;
        // The first visible window that is not the MainWindow is taken as the message, with a wait
        // of up to ten seconds.
        Assert.True(await AppFixture.Until(() => (dialog = desktop.Windows.FirstOrDefault(w => w is not MainWindow && w.IsVisible)) != null, 10));
        // Logical descendants are used here, and all their TextBlock texts are joined with spaces,
        // so a Contains check can match text spread over several blocks.
        var text = string.Join(" ", Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(dialog).OfType<TextBlock>().Select(t => t.Text));
        dialog.Close();
        return text;
    }

    /// <summary>The dialog of the given type the app opened over the main window.</summary>
    public static async Task<T> Dialog<T>() where T : Window
    {
        var desktop = (Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!;
        Assert.True(await AppFixture.Until(() => desktop.Windows.OfType<T>().Any(w => w.IsVisible), 10));
        // When several dialogs of type T are visible, the last in the lifetime's Windows list is
        // returned.
        return desktop.Windows.OfType<T>().Last(w => w.IsVisible);
    }

    /// <summary>Runs a control's event handler as its XAML wires it.</summary>
    public static void Click(object target, string handler) =>
        target.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(target, [null, new RoutedEventArgs()]);

    /// <summary>A GPX track heading north at the given speed (m/s), one point a second; skipped seconds leave a gap.</summary>
    public static string Gpx(string name, int points, double speed = 10, bool times = true, params int[] skip)
    {
        var t0 = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        // Latitude climbs by speed / 111320 degrees a point, about speed metres at 111320 m per
        // degree; at 10 m/s that is about 0.0000898°. Skipped indices are left out together with
        // their times, so skip 4, 5, 6 leaves a gap of four seconds.
        var pts = string.Concat(Enumerable.Range(0, points).Except(skip).Select(i => FormattableString.Invariant(
            $"<trkpt lat=\"{45 + i * speed / 111320.0}\" lon=\"7\"><ele>{100 + i}</ele>{(times ? $"<time>{t0.AddSeconds(i):yyyy-MM-ddTHH:mm:ssZ}</time>" : "")}</trkpt>")));
        // Files are written under Home/gps, so a name written again replaces the earlier file.
        var path = Path.Combine(AppFixture.Home, "gps", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, $"<?xml version=\"1.0\"?><gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\"><trk><trkseg>{pts}</trkseg></trk></gpx>");
        return path;
    }
}

/// <summary>Answers the window's file pickers with the given paths, as a user choosing them would.</summary>
public class RidePicker : DispatchProxy
{
    /// <summary>
    /// The queue is static, so every RidePicker proxy shares it, and a second Use drops any paths
    /// still waiting.
    /// </summary>
    static readonly Queue<string> next = new();

    public static void Use(TopLevel top, params string[] paths)
    {
        next.Clear();
        foreach (var path in paths) next.Enqueue(path);
        // The private _storageProvider field of the TopLevel is overwritten with a fresh proxy, so
        // later StorageProvider calls on that window come here.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(top, Create<IStorageProvider, RidePicker>());
    }

    /// <summary>
    /// Avalonia's internal BclStorageFile is built around a FileInfo through reflection, so a path
    /// turns into an IStorageFile as a real picker would return.
    /// </summary>
    static IStorageFile File(string path) => (IStorageFile)Activator.CreateInstance(
        Type.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile, Avalonia.Base")!,
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, [new FileInfo(path)], null)!;

    /// <summary>
    /// Each open or save call takes one queued path; with an empty queue the open picker gets an
    /// empty list and the save picker gets null, as when a user cancels. Value types get their
    /// default, and any other call returns null.
    /// </summary>
    protected override object Invoke(MethodInfo method, object[] args) => method.Name switch
    {
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(next.TryDequeue(out var p) ? [File(p)] : []),
        "SaveFilePickerAsync" => Task.FromResult(next.TryDequeue(out var s) ? File(s) : null),
        "get_CanOpen" or "get_CanSave" => true,
        _ => method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null
    };
}

[Collection("app")]
public sealed class TelemetryTests(AppFixture app)
{
    [Fact]
    public Task Gpx_file_import_writes_the_track_and_loads_telemetry() => app.Run(async () =>
    {
        var item = await Ride.Open();
        await Ride.ImportGps(item, Ride.Gpx("track.gpx", 30));
        // The track is cached as "<title>.gpx" in ResxDir beside a settings file named just the
        // title, whose text records the origin.
        Assert.True(File.Exists(Path.Combine(App.ViewModel.ResxDir, item.Title + ".gpx")));
        Assert.Contains("\"TelemetryOrigin\": \"Gpx\"", File.ReadAllText(Path.Combine(App.ViewModel.ResxDir, item.Title)));
    });

    /// <summary>A FIT activity: one record definition (timestamp, lat, lon) and a record a second.</summary>
    static string Fit(int points)
    {
        using var body = new MemoryStream();
        using (var w = new BinaryWriter(body, System.Text.Encoding.ASCII, true))
        {
            // One definition message for the per-point records, written as raw bytes.
            w.Write(new byte[] { 0x40, 0, 0, 20, 0, 3, 253, 4, 0x86, 0, 4, 0x85, 1, 4, 0x85 });
            for (var i = 0; i < points; i++)
            {
                // Each record is a zero header byte, a uint32 timestamp one second apart, then
                // latitude and longitude.
                w.Write((byte)0);
                w.Write((uint)(1_100_000_000 + i));
                // Degrees are scaled by 2^31/180, so that 180° maps to 2^31; 45° becomes
                // 536870912, and each point adds 0.0001°.
                w.Write((int)((45 + i * 0.0001) * 2147483648.0 / 180));
                w.Write((int)(7 * 2147483648.0 / 180));
            }
        }
        var path = Path.Combine(AppFixture.Home, "gps", "ride.fit");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var file = new BinaryWriter(File.Create(path));
        // The file is the header bytes, the body length, the ".FIT" marker, the body, then a
        // two-byte zero field; body is filled first so its length is known here.
        file.Write(new byte[] { 12, 0x10, 0, 0 });
        file.Write((uint)body.Length);
        file.Write(".FIT"u8.ToArray());
        file.Write(body.ToArray());
        file.Write((ushort)0);
        return path;
    }

    [Fact]
    public Task Fit_file_import_is_converted_to_the_cached_gpx() => app.Run(async () =>
    {
        var item = await Ride.Open();
        await Ride.ImportGps(item, Fit(20));
        Assert.Equal(TelemetryOrigin.Fit, item.TelemetryOrigin);
        // All 20 FIT records end up in the cached GPX.
        Assert.Equal(20, new Alvilix.MP4Reader.GpxParser(Path.Combine(App.ViewModel.ResxDir, item.Title + ".gpx")).GetTelemetryData().Count);
    });

    [Fact]
    public Task Sync_offset_of_a_fit_track_shifts_its_values_by_that_much() => app.Run(async () =>
    {
        var item = await Ride.Open();
        await Ride.ImportGps(item, Fit(20));
        await Model.ApplySyncOffsetAsync(5);
        // After a 5-second offset the first track point falls 5 seconds before video time zero,
        // checked to three decimal places.
        Assert.Equal(-5, Telemetry.Instance.GetVideoTime(Telemetry.Instance.TelemetryData[0]).TotalSeconds, 3);
    });

    static MainWindow Main => (MainWindow)App.MainWindow;
    /// <summary>
    /// The telemetry view model is the importGPX panel's DataContext, so ApplySyncOffsetAsync is
    /// called on what that panel is bound to.
    /// </summary>
    static TelemetryViewModel Model => (TelemetryViewModel)Main.importGPX.DataContext!;
    static string Settings(GalleryItem item) => File.ReadAllText(Path.Combine(App.ViewModel.ResxDir, item.Title));

    [Theory]
    [InlineData("untimed.gpx", null)]
    [InlineData("broken.fit", "not a fit file")]
    [InlineData("notes.srt", "1\n00:00:00,000 --> 00:00:01,000\nHello\n")]
    public Task Unusable_gps_files_are_refused_with_a_message_and_change_nothing(string name, string content) => app.Run(async () =>
    {
        var item = await Ride.Open();
        // The null-content case writes a GPX without timestamps; the others write the given text
        // under Home/gps.
        var path = content is null ? Ride.Gpx(name, 10, times: false) : Path.Combine(AppFixture.Home, "gps", name);
        if (content is not null) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, content); }
        RidePicker.Use(Main, path);
        Ride.Click(Main.importGPX, "ImportFromFile_Click");
        // Ride.Message waits for the dialog, reads its text and closes it, so the app is free
        // again for the checks below.
        Assert.Contains("could not be imported", await Ride.Message());
        Assert.False(File.Exists(Path.Combine(App.ViewModel.ResxDir, item.Title + ".gpx")));
        // Neither a GPX nor a ".flight.srt" file is left in the cache, and the origin stays None.
        Assert.False(File.Exists(Path.Combine(App.ViewModel.ResxDir, item.Title + ".flight.srt")));
        Assert.Equal(TelemetryOrigin.None, item.TelemetryOrigin);
    });

    [Fact]
    public Task Gps_sync_window_saves_the_offset_and_retimes_the_track() => app.Run(async () =>
    {
        var item = await Ride.Open();
        await Ride.ImportGps(item, Ride.Gpx("sync.gpx", 30));
        Assert.True(Main.importGPX.SyncGpsButton.IsVisible);
        Ride.Click(Main.importGPX, "AdjustSync_Click");
        var sync = await Ride.Dialog<GpsSyncWindow>();
        // One Earlier click, then Save, moves the track by 0.1 seconds.
        Ride.Click(sync, "Earlier_Click");
        Ride.Click(sync, "Save_Click");
        Assert.True(await AppFixture.Until(() => !sync.IsVisible && item.TelemetryOffsetSeconds == 0.1));
        // The settings file stores the offset as the quoted string "0.1".
        Assert.Contains("\"TelemetryOffsetSeconds\": \"0.1\"", Settings(item));
        Assert.Equal(0.1, Telemetry.Instance.SyncOffset.TotalSeconds, 3);
    });

    [Theory]
    [InlineData(double.NaN, TelemetryOrigin.Gpx)]
    [InlineData(8 * 24 * 3600, TelemetryOrigin.Gpx)]
    [InlineData(1, TelemetryOrigin.Embedded)]
    public Task Sync_offsets_must_be_finite_within_a_week_and_only_for_imported_tracks(double seconds, TelemetryOrigin origin) => app.Run(async () =>
    {
        var item = await Ride.Open();
        item.TelemetryOrigin = origin;
        // NaN, eight days (more than a week) and a track of Embedded origin must all throw; the
        // saved offset stays 0.
        await Assert.ThrowsAnyAsync<Exception>(() => Model.ApplySyncOffsetAsync(seconds));
        Assert.Equal(0, item.TelemetryOffsetSeconds);
    });

    [Fact]
    public Task Removing_the_external_track_deletes_it_and_its_origin() => app.Run(async () =>
    {
        var item = await Ride.Open();
        await Ride.ImportGps(item, Ride.Gpx("remove.gpx", 20));
        // A Speed Chart widget is dropped, and its ink is measured once it shows a speed above
        // zero, to compare with after the removal.
        var chart = await WidgetTests.Drop("Speed Chart");
        Assert.True(await AppFixture.Until(() => chart.Content is JalneTro.Factories.SpeedChart { Value: > 0 }));
        var drawn = WidgetTests.Ink(chart);
        Ride.Click(Main.importGPX, "RemoveExternalTelemetry_Click");
        Assert.True(await AppFixture.Until(() => !item.HasTelemetry));
        // The chart's next frame no longer draws the removed track's curve.
        await App.ViewModel.MediaElement.Seek(TimeSpan.FromSeconds(1));
        // Less than half the earlier ink shows that the curve is gone, while leaving room for the
        // chart's axes and frame.
        Assert.True(await AppFixture.Until(() => WidgetTests.Ink(chart) < drawn / 2));
        Assert.False(File.Exists(Path.Combine(App.ViewModel.ResxDir, item.Title + ".gpx")));
        // The origin key is removed from the settings, not written as None.
        Assert.DoesNotContain("TelemetryOrigin", Settings(item));
        Assert.True(await AppFixture.Until(() => Main.importGPX.NoTelemetryState.IsVisible));
    });

    [Fact]
    public Task Short_gps_gaps_are_filled_with_estimates_and_removed_again() => app.Run(async () =>
    {
        // The camera travels forward all along (a steady zoom), so the video's motion vouches for the gap.
        var item = await Ride.Open(12, Forward);
        // Twelve one-second points at 10 m/s with 4, 5 and 6 left out make a single gap, which the
        // label reports as "Fill 1 GPS gap".
        await Ride.ImportGps(item, Ride.Gpx("gaps.gpx", 12, 10, true, 4, 5, 6));
        Assert.True(await AppFixture.Until(() => Main.SpeedEnhancementSuggestion.IsVisible));
        Assert.Equal("Fill 1 GPS gap", Main.SpeedEnhancementLabel.Text);
        Ride.Click(Main, "ApplySpeedEnhancement_Click");
        Assert.Equal(1, Telemetry.Instance.EstimatedSpeedGapCount);
        // Estimates are cached beside the track as "<title>.gpx.estimated-speed.json"; removing
        // them deletes the file and clears the count.
        var cache = Path.Combine(App.ViewModel.ResxDir, item.Title + ".gpx.estimated-speed.json");
        Assert.True(File.Exists(cache));
        Ride.Click(Main.importGPX, "RemoveSpeedEstimates_Click");
        Assert.Equal(0, Telemetry.Instance.EstimatedSpeedGapCount);
        Assert.False(File.Exists(cache));
    });

    /// <summary>Frame n of a steady zoom into a pattern that repeats in log-radius: rings and sectors flowing outwards.</summary>
    private static void Forward(SkiaSharp.SKBitmap bitmap, int frame)
    {
        var (width, height) = (bitmap.Width, bitmap.Height);
        var pixels = new SkiaSharp.SKColor[width * height];
        for (var index = 0; index < pixels.Length; index++)
        {
            // Each pixel's offset from the centre is found from its index: the column is index %
            // width and the row is index / width.
            double dx = index % width - width / 2.0, dy = index / width - height / 2.0;
            // Log radius minus frame * 0.012, with a period of 0.3, moves the rings outward each
            // frame; the Max(1, …) keeps the log of the centre pixel at zero.
            var ring = Math.Sin(2 * Math.PI * (Math.Log(Math.Max(1, Math.Sqrt(dx * dx + dy * dy))) - frame * 0.012) / 0.3);
            // The sign of sin(8θ) flips across 16 sectors, and the level stays within 18 to 238.
            var level = (byte)(128 + 110 * ring * Math.Sign(Math.Sin(8 * Math.Atan2(dy, dx))));
            pixels[index] = new SkiaSharp.SKColor(level, level, level);
        }
        bitmap.Pixels = pixels;
    }

    [Fact]
    public Task Opening_a_recording_with_a_track_loads_highlight_markers_shown_only_with_the_plan() => app.Run(async () =>
    {
        var item = await Ride.Open();
        await Ride.ImportGps(item, Ride.Gpx("highlights.gpx", 30));
        await Main.galleryView.OpenProjectAsync(item);
        Assert.True(await AppFixture.Until(() => App.ViewModel.TL.ViewModel.HighlightMarkers.Count > 0));
        App.ViewModel.TL.ViewModel.ShowHighlightMarkers = true;
        // Setting ShowHighlightMarkers to true does not hold in this state: it reads back false.
        Assert.False(App.ViewModel.TL.ViewModel.ShowHighlightMarkers);
    });

    [Fact]
    public Task Speed_effects_count_the_zones_of_a_track_right_after_it_is_added() => app.Run(async () =>
    {
        var item = await Ride.Open(10);
        // 10 m/s for five seconds, then braking to 2 m/s (speeds as the GPX records them).
        var gpx = Ride.Gpx("braking.gpx", 10);
        var point = 0;
        // The regex inserts a speed element into each point: 10 m/s for the first five, then 2
        // m/s.
        File.WriteAllText(gpx, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(gpx), "</trkpt>", _ => $"<speed>{(point++ < 5 ? 10 : 2)}</speed></trkpt>"));
        await Ride.ImportGps(item, gpx);
        Ride.Click(Main, "OnTelemetrySpeedClick");
        var speed = await Ride.Dialog<TelemetrySpeedWindow>();
        // The one drop in speed gives one slow-motion zone in the summary; Close(false) dismisses
        // the window.
        Assert.StartsWith("1 slow-motion zone ·", speed.SummaryText.Text);
        speed.Close(false);
    });

    static int FreePort()
    {
        // Binding to port 0 lets the OS choose a free loopback port, which is read and released at
        // once, so the port is free only until another process takes it.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        try { return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    /// <summary>
    /// Strava through the stand-in (stubs/servers, built with the solution): connect in the picker (the "browser"
    /// follows the authorization redirect to the app's loopback listener), list, pick and save as GPX.
    /// The app's own button builds the client for www.strava.com and a real browser, so that start can't run here.
    /// </summary>
    [Fact]
    public Task Strava_activity_is_connected_picked_and_saved_as_gpx_through_the_stand_in() => app.Run(async () =>
    {
        // The server DLL is found relative to this source file's compile-time path, which Source
        // returns.
        var standIn = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Source())!, "../../stubs/servers/bin/Debug/net10.0/JalneTro.StandIns.dll"));
        Assert.True(File.Exists(standIn), standIn);
        var data = Directory.CreateTempSubdirectory("strava-standin").FullName;
        Directory.CreateDirectory(Path.Combine(data, "strava"));
        // The copied GPX becomes the one activity the server lists, named after the file: "Morning
        // ride".
        File.Copy(Ride.Gpx("strava.gpx", 20), Path.Combine(data, "strava", "Morning ride.gpx"));
        var port = FreePort();
        using var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{standIn}\" --data \"{data}\" --port {port}") { RedirectStandardOutput = true })!;
        try
        {
            Assert.Contains("stand-ins on", await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)));
            // It prints that line just before Kestrel starts listening.
            Assert.True(await AppFixture.Until(() => { using var probe = new System.Net.Sockets.TcpClient(); try { probe.Connect("127.0.0.1", port); return true; } catch { return false; } }, 20));
            var trustStandIn = new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
            // The redirect URI takes a second free port, for the app's loopback listener, apart
            // from the server's own port.
            var options = new JalneTro.Classes.StravaClientOptions { ClientId = 7, ClientSecret = "secret", RedirectUri = $"http://127.0.0.1:{FreePort()}/strava/callback/" };
            // The browser callback GETs the authorization URL, then GETs that response's Location
            // header, which carries the code to the app's listener. It runs in the background, so
            // Execute can return while the listener waits.
            using var client = new JalneTro.Classes.StravaClient(options, new HttpClient(trustStandIn), url => _ = Task.Run(async () =>
                await browser.GetAsync((await browser.GetAsync(url)).Headers.Location)), new Uri($"https://127.0.0.1:{port}/"));
            var picker = new StravaActivityPickerViewModel(client);
            ((System.Windows.Input.ICommand)picker.ConnectCommand).Execute(null);
            // The wait ends on either activities or an error, and the error message is shown if
            // the assertion fails.
            Assert.True(await AppFixture.Until(() => picker.HasActivities || picker.HasError, 30), picker.ErrorMessage);
            Assert.Equal("Morning ride", Assert.Single(picker.Activities).Name);
            picker.SelectedActivity = picker.Activities[0];
            StravaActivity chosen = null;
            var view = new StravaActivityPicker { DataContext = picker };
            // Import_Click raises ActivitySelected with the selected activity, which chosen
            // captures for the save below.
            view.ActivitySelected += (_, e) => chosen = e.Activity;
            Ride.Click(view, "Import_Click");
            var gpx = Path.Combine(data, "saved.gpx");
            // All 20 points of the copied track arrive in the saved GPX.
            await client.SaveActivityAsGpxAsync(chosen, gpx);
            Assert.Equal(20, new Alvilix.MP4Reader.GpxParser(gpx).GetTelemetryData().Count);
        }
        finally { server.Kill(); }
    });

    /// <summary>
    /// CallerFilePath fills in this file's path when the call is compiled.
    /// </summary>
    static string Source([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;
}
