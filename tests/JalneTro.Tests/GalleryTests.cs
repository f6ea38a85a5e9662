/*
 * End-to-end tests of the gallery that drive the running app through the HubSteps base: they
 * import made videos by drop, by picker or through Project, then check gallery items, cache files,
 * merged chapters, combined videos, the info panel and timeline inserts. Most tests wait on UI
 * state with AppFixture.Until, not on fixed delays, because imports and opens finish
 * asynchronously. Gpmf, Klv, Ints and Box build raw bytes for a GPS metadata payload and MP4
 * boxes. AddGpmfTrack then writes that payload into an existing file as an extra track, so that an
 * import finds GPS embedded in the video.
 */
using System.Buffers.Binary;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.VisualTree;
using Alvilix.Metrics;
using JalneTro.Classes;
using JalneTro.Updates;
using JalneTro.Views;
using Newtonsoft.Json.Linq;

namespace JalneTro.Tests;

[Collection("app")]
public sealed class GalleryTests(AppFixture app) : HubSteps(app)
{
    [Fact]
    public Task Import_adds_the_video_with_its_cover_and_frames_once() => Run(async () =>
    {
        // Video makes the recording before the workspace exists, so the drop below has a real file
        // to import.
        var video = Video("import.mp4");
        var project = await Vm.CreateWorkspaceAsync("Import");
        // Hiding the hub and picking the first menu entry brings the gallery forward; the wait
        // that follows needs nonzero bounds, or TranslatePoint would map the drop point onto an
        // unlaid-out control.
        Vm.IsProjectHubVisible = false;
        Window.menuList.SelectedIndex = 0;
        Assert.True(await AppFixture.Until(() => Window.galleryView.IsEffectivelyVisible && Window.galleryView.Bounds.Width > 0));
        // The file dropped on the gallery.
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(HubPicker.File(video)));
        var at = Window.galleryView.TranslatePoint(new Point(20, 20), Window)!.Value;
        // A DragEnter is sent before the Drop so the target has seen the drag before the drop
        // arrives, as a real pointer would cause.
        Window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
        Window.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);
        // Waiting for IsInProgress to clear, not only for the item to appear, matters because the
        // cover and frame files checked below are written during that progress.
        Assert.True(await AppFixture.Until(() => Vm.GalleryItems.Count == 1 && !Vm.GalleryItems[0].IsInProgress));
        var item = Vm.GalleryItems[0];
        // The title is the file name without its extension, and a plain made video has no
        // telemetry of any origin.
        Assert.Equal(("import", false, TelemetryOrigin.None), (item.Title, item.HasTelemetry, item.TelemetryOrigin));
        // Assert.Same shows that the gallery and the project hold one shared item object rather
        // than two copies.
        Assert.Same(item, project.MediaItems.Single());
        // The cover is cached as "<title>.jpg", and frames go into a folder named "_<title>"
        // beside it.
        Assert.True(File.Exists(Path.Combine(Cache, "import.jpg")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(Cache, "_import")));
        // The usage report queues the import's outcome.
        Assert.Contains("import_completed", File.ReadAllText(Path.Combine(UserData.Root, "insights.json")));
        // The same file again, through the Import command's picker, is refused.
        HubPicker.Into(Window, [video]);
        // The picker is preloaded with the same path; the command shows a dialog, which is closed
        // with OK, and the gallery still holds a single item.
        await Vm.Commands.ImportItemCommand.ExecuteAsync();
        Press(await Dialog(), "OK");
        Assert.Single(Vm.GalleryItems);
    });

    [Fact]
    public Task Camera_gps_is_read_into_a_gpx_at_import() => Run(async () =>
    {
        // Gpmf(0) is passed to Video to give the camera file an embedded GPS track, which import
        // turns into "camera.gpx" in the cache.
        await Project("Camera GPS", Video("camera.mp4", Gpmf(0)));
        var item = Assert.Single(Vm.GalleryItems);
        Assert.Equal((true, TelemetryOrigin.Embedded), (item.HasTelemetry, item.TelemetryOrigin));
        // Two points are expected because the GPS5 entry in Gpmf holds exactly two fixes.
        Assert.Equal(2, new Alvilix.MP4Reader.GpxParser(Path.Combine(Cache, "camera.gpx")).GetTelemetryData().Count);
    });

    [Theory]
    [InlineData("0007", true)]
    [InlineData("0006", false)]
    public Task Chapters_of_one_recording_are_merged_into_one_item(string recording, bool gpsInBoth) => Run(async () =>
    {
        // Picked out of order; the planner puts chapter 01 first. The track is merged only when every chapter has one.
        string second = Video($"GX02{recording}.mp4", gpsInBoth ? Gpmf(1) : null), first = Video($"GX01{recording}.mp4", Gpmf(0));
        // The second chapter is passed first; the merged file is still named after GX01 and lists
        // GX01 first in its sources.
        await Project("Chapters", second, first);
        var item = Assert.Single(Vm.GalleryItems);
        Assert.Equal((Path.Combine(Dir, $"GX01{recording}_merged.mp4"), true), (item.VideoFilePath, File.Exists(item.VideoFilePath)));
        Assert.Equal([first, second], item.SourceVideoFilePaths);
        // The range around two seconds allows for encoder rounding of the two joined chapters.
        Assert.InRange(Helpers.MediaConcatenator.Duration(item.VideoFilePath), 1.8, 2.3);
        var gpx = Path.Combine(Cache, $"GX01{recording}_merged.gpx");
        // With "0006" only chapter 01 carries GPS, so the merged item has no telemetry and no
        // merged GPX is written at all.
        Assert.Equal((gpsInBoth, gpsInBoth), (item.HasTelemetry, File.Exists(gpx)));
        // Four points means two fixes from each chapter, laid end to end.
        if (gpsInBoth) Assert.Equal(4, new Alvilix.MP4Reader.GpxParser(gpx).GetTelemetryData().Count);
    });

    [Theory]
    [InlineData("GP020007.mp4,GOPR0007.mp4,GP010007.mp4", "GOPR0007.mp4,GP010007.mp4,GP020007.mp4", true)]
    [InlineData("GX010008.mp4,GX020007.mp4", "GX020007.mp4,GX010008.mp4", false)]
    [InlineData("clip10.mp4,clip2.mp4", "clip2.mp4,clip10.mp4", false)]
    public void Chapter_planner_orders_files_and_merges_only_one_recording(string picked, string ordered, bool merge)
    {
        // Order takes full paths; only the file names are compared below, so Dir plays no part in
        // the ordering.
        var paths = Helpers.MediaChapterPlanner.Order(picked.Split(',').Select(name => Path.Combine(Dir, name)));
        Assert.Equal(ordered.Split(','), paths.Select(Path.GetFileName));
        // Case one: GOPR, GP01 and GP02 share recording 0007 and merge. Case two: two recordings,
        // ordered by recording number, are not merged. Case three: numbered clips sort 2 before 10
        // and are not merged.
        Assert.Equal(merge, Helpers.MediaChapterPlanner.ShouldMergeAsChapters(paths));
    }

    [Fact]
    public Task Files_of_different_recordings_are_imported_one_by_one() => Run(async () =>
    {
        await Project("Two rides", Video("GX010008.mp4"), Video("GX010009.mp4"));
        // Two recordings become two items, and the gallery lists them in the reverse of the order
        // passed to Project.
        Assert.Equal(["GX010009", "GX010008"], Vm.GalleryItems.Select(item => item.Title));
    });

    [Fact]
    public Task Combine_from_the_editor_joins_chosen_recordings_into_a_new_video() => Run(async () =>
    {
        await Project("Combine", Video("combine-a.mp4"), Video("combine-b.mp4"));
        // Press finds the "Combine" control by its text and opens CombineVideosWindow;
        // HubPicker.Into then answers that window's save picker with the output path.
        Press(Window, "Combine");
        var window = Assert.IsType<CombineVideosWindow>(await Dialog());
        var output = Path.Combine(Dir, "combined.mp4");
        HubPicker.Into(window, [output]);
        // Every check box is ticked, so every gallery item is joined.
        foreach (var check in window.GetVisualDescendants().OfType<CheckBox>()) check.IsChecked = true;
        Press(window, "Combine videos");
        // Up to 60 seconds are allowed, because the window closes only after the join has
        // finished.
        Assert.True(await AppFixture.Until(() => !window.IsVisible, 60));
        var item = Vm.GalleryItems.Single(item => item.VideoFilePath == output);
        Assert.InRange(item.DurationSeconds, 1.8, 2.3);
        // The timeline file saved for the new item is read back; clips follow the gallery's order,
        // which puts combine-b first.
        var clips = JObject.Parse(File.ReadAllText(ProjectRepository.GetTimelinePath(Cache, item)))["Tracks"]![0]!["Clips"]!;
        Assert.Equal(["combine-b", "combine-a"], clips.Select(clip => (string)clip["Name"]));
    });

    [Fact]
    public Task Combining_onto_an_existing_file_is_refused() => Run(async () =>
    {
        await Project("Combine twice", Video("again-a.mp4"), Video("again-b.mp4"));
        var taken = Video("taken.mp4");
        // ImportCombined is called directly with a target that already exists; the IOException
        // asks for a new filename and no item is added.
        var error = await Assert.ThrowsAsync<IOException>(() => new Helpers.ImportHelper().ImportCombined([.. Vm.GalleryItems], taken, CancellationToken.None));
        Assert.Contains("new filename", error.Message);
        Assert.Equal(2, Vm.GalleryItems.Count);
    });

    [Fact]
    public Task Info_panel_shows_the_open_video() => Run(async () =>
    {
        // DatedFlv turns the made video into an FLV that carries a date, which the panel is
        // expected to show.
        await Project("Info", AppFixture.DatedFlv(Video("info.mp4"), Path.Combine(Dir, "info.flv")));
        await Window.galleryView.OpenProjectAsync(Vm.GalleryItems.Single());
        // The side panel is chosen by the "Info" tag on its menu entry; exactly one panel in
        // sidePanelHost is visible afterwards.
        Window.menuList.SelectedItem = Window.menuList.Items.OfType<ListBoxItem>().First(item => "Info".Equals(item.Tag));
        var info = Assert.IsType<VideoInfo>(Window.sidePanelHost.Children.Single(panel => panel.IsVisible));
        string[] Texts() => [.. info.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text)];
        // Texts gathers every TextBlock's text anew on each call, so the wait can see the title
        // appear once the panel has filled in.
        Assert.True(await AppFixture.Until(() => Texts().Contains("info")));
        Assert.Contains("320 x 240", Texts());
        Assert.Contains("May 1, 2024, 10:20", Texts());
        // Another open describes the video once, however many selections came before it.
        var described = 0;
        // The handler is attached only after the first open, so only the second open is counted;
        // exactly one DataContext change must follow it.
        info.DataContextChanged += (_, _) => described++;
        await Window.galleryView.OpenProjectAsync(Vm.GalleryItems.Single());
        Assert.True(await AppFixture.Until(() => described > 0));
        Assert.Equal(1, described);
        // The menu is set back to its first entry so the next test starts from the gallery.
        Window.menuList.SelectedIndex = 0;
    });

    [Fact]
    public Task Gallery_thumbnail_dragged_onto_the_timeline_is_inserted_into_it_and_takes_a_gps_track() => Run(async () =>
    {
        await Project("Insert", Video("base.mp4"), Video("dropped.mp4"));
        var baseItem = Vm.GalleryItems.Single(item => item.Title == "base");
        var dropped = Vm.GalleryItems.Single(item => item.Title == "dropped");
        await Window.galleryView.OpenProjectAsync(baseItem);
        Window.menuList.SelectedIndex = 0;
        Assert.True(await AppFixture.Until(() => Window.TimelineHolder.Children.OfType<Timeline>().Any(t => t.ViewModel is not null) && Window.galleryView.IsEffectivelyVisible));
        // The headless platform has no drag source: Avalonia's in-process one (X11's) carries the drag.
        var source = typeof(Window).Assembly.GetType("Avalonia.Platform.InProcessDragSource")!;
        // AvaloniaLocator.CurrentMutable.Bind<IPlatformDragSource>() is called through reflection,
        // and ToTransient<InProcessDragSource>() then makes the locator create that type. This has
        // to happen before the mouse press so that a drag has a source to start from.
        var bind = typeof(AvaloniaLocator).GetMethod("Bind")!.MakeGenericMethod(source.GetInterfaces().Single(type => type.Name == "IPlatformDragSource"))
            .Invoke(typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null), null)!;
        bind.GetType().GetMethod("ToTransient")!.MakeGenericMethod(source).Invoke(bind, null);
        // The item's first Button is the thumbnail, and it is found through its ListBoxItem whose
        // DataContext is the dropped gallery item.
        var thumbnail = Window.galleryView.GetVisualDescendants().OfType<ListBoxItem>().Single(item => item.DataContext == dropped).GetVisualDescendants().OfType<Button>().First();
        var from = thumbnail.TranslatePoint(new Point(thumbnail.Bounds.Width / 2, 30), Window)!.Value;
        var to = Window.TimelineHolder.TranslatePoint(new Point(5, 5), Window)!.Value;
        Window.MouseDown(from, MouseButton.Left);
        // A 10-pixel move with the button held is made before heading to the timeline, so the drag
        // begins on the thumbnail.
        Window.MouseMove(from + new Point(10, 10), RawInputModifiers.LeftMouseButton);
        Window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        Window.MouseUp(to, MouseButton.Left);
        // Inserting makes a new item titled "<base> + <dropped>", which becomes the selection; the
        // render can take up to 60 seconds.
        Assert.True(await AppFixture.Until(() => Vm.SelectedGalleryItem?.Title == "base + dropped", 60));
        var result = Vm.SelectedGalleryItem;
        // The open resets and reloads the telemetry, so the track is imported once it has finished.
        Assert.True(await AppFixture.Until(() => Vm.TL?.ViewModel?.SourcePath == result.VideoFilePath));
        // The new video is rendered under Cache/Recordings with a "Timeline-" name prefix.
        Assert.StartsWith(Path.Combine(Cache, "Recordings", "Timeline-"), result.VideoFilePath);
        Assert.InRange(Helpers.MediaConcatenator.Duration(result.VideoFilePath), 1.8, 2.3);
        // Its track is kept under the video file's name, and loads again when it is reopened.
        await Ride.ImportGps(result, Ride.Gpx("inserted.gpx", 5));
        Assert.True(File.Exists(Path.Combine(Cache, Path.GetFileNameWithoutExtension(result.VideoFilePath) + ".gpx")));
        await Window.galleryView.OpenProjectAsync(baseItem);
        // Opening base and then result again shows the GPX is found by the video file's name and
        // loaded with the telemetry.
        await Window.galleryView.OpenProjectAsync(result);
        Assert.True(await AppFixture.Until(() => Vm.SelectedGalleryItem == result && Telemetry.Instance.TelemetryData?.Count > 0));
    });

    // A GoPro GPMF metadata track ('meta' handler, 'gpmd' samples) added to a made video: one
    // second holding two 3D fixes, 0.001° of latitude apart per chapter.
    static byte[] Gpmf(int chapter)
    {
        // Each entry is a four-character key, a type char, a size byte, a 16-bit big-endian repeat
        // count and the data. The data is then padded to a multiple of four: -data.Length & 3
        // gives 2 for 6 bytes and 0 for 8.
        static byte[] Klv(string key, char type, int size, int repeat, byte[] data) =>
            [.. Encoding.ASCII.GetBytes(key), (byte)type, (byte)size, (byte)(repeat >> 8), (byte)repeat, .. data, .. new byte[-data.Length & 3]];
        // Nest puts already-encoded entries under a key with type '\0', size 1 and the total byte
        // length as repeat count.
        static byte[] Nest(string key, params byte[][] entries) { byte[] data = [.. entries.SelectMany(entry => entry)]; return Klv(key, '\0', 1, data.Length, data); }
        // At the SCAL of 10000000, the two fixes sit 10000 raw units (0.001°) apart, and each
        // further chapter starts 20000 units higher, so chapter 1 carries on past chapter 0.
        var lat = 470000000 + chapter * 20000;
        return Nest("DEVC", Nest("STRM", Klv("GPSU", 'U', 16, 1, Encoding.ASCII.GetBytes($"240501123{chapter}00.000")),
            Klv("GPSF", 'L', 4, 1, Ints(3)), Klv("SCAL", 'l', 4, 5, Ints(10000000, 10000000, 1000, 1000, 100)),
            Klv("GPS5", 'l', 20, 2, Ints(lat, 80000000, 400000, 10000, 1000, lat + 10000, 80000000, 401000, 12000, 1200))));
    }

    /// <summary>
    /// Each value is cast to uint and written as four big-endian bytes, so negatives wrap; Ints(3)
    /// gives 00 00 00 03.
    /// </summary>
    static byte[] Ints(params long[] values) => [.. values.SelectMany(value => { var bytes = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)value); return bytes; })];
    /// <summary>
    /// An MP4 box is a 32-bit size that counts its own 8-byte header, then the type, then the
    /// parts; a 100-byte payload gives a size of 108.
    /// </summary>
    static byte[] Box(string type, params byte[][] parts) => [.. Ints(8 + parts.Sum(part => part.Length)), .. Encoding.ASCII.GetBytes(type), .. parts.SelectMany(part => part)];

    internal static void AddGpmfTrack(string path, byte[] payload)
    {
        var file = File.ReadAllBytes(path);
        // The scan steps from box to box by each box's size until it reaches "moov"; at is left at
        // moov's start.
        var at = 0;
        while (Encoding.ASCII.GetString(file, at + 4, 4) != "moov") at += (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at));
        // The new moov holds all the bytes from just past the old moov header to the end of the
        // file, then a trak whose one sample is the payload. mdhd's timescale 1000 and duration
        // 1000 make that sample one second long, and stco stores where the sample starts.
        byte[] Moov(long offset) => Box("moov", file[(at + 8)..], Box("trak", Box("mdia",
            Box("mdhd", Ints(0, 0, 0, 1000, 1000, 0)), Box("hdlr", Ints(0, 0), Encoding.ASCII.GetBytes("meta"), Ints(0, 0, 0), [0]),
            Box("minf", Box("stbl", Box("stsd", Ints(0, 1), Box("gpmd", new byte[8])), Box("stts", Ints(0, 1, 1, 1000)),
                Box("stsc", Ints(0, 1, 1, 1, 1)), Box("stsz", Ints(0, 0, 1, payload.Length)), Box("stco", Ints(0, 1, offset)))))));
        // Moov(0) is built once only to get its length, which does not depend on the offset. The
        // payload then begins after the bytes before moov, the new moov and mdat's 8-byte header.
        var moov = Moov(at + Moov(0).Length + 8);
        // The file is rewritten as the original bytes before moov, then the new moov, then an mdat
        // box holding the payload.
        File.WriteAllBytes(path, [.. file[..at], .. moov, .. Box("mdat", payload)]);
    }
}
