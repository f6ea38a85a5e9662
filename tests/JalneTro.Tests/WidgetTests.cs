/*
 * Headless UI tests drive the editor's main window the way a user would: each test opens a ride
 * inside app.Run, then adds an overlay from the Text panel or by replaying a drag-and-drop of a
 * catalog card's name onto the widgets container. The helpers read the static window and view
 * model from App, so every test works against one shared window. Checks cover the content type the
 * view gets, whether it draws pixels in an offscreen render, the widget config and its timeline
 * clip, and the widgets file saved under the resource directory. AppFixture.Until polls these
 * because layout, rendering and saving complete later than the action that starts them.
 */
using Alvilix.Metrics;
using Alvilix.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using JalneTro.Classes;
using JalneTro.Factories;
using JalneTro.ViewModels;
using JalneTro.Views;
using Avalonia.VisualTree;

namespace JalneTro.Tests;

[Collection("app")]
public sealed class WidgetTests(AppFixture app)
{
    static MainWindow Main => (MainWindow)App.MainWindow;
    static MainWindowViewModel Vm => App.ViewModel;
    /// <summary>
    /// Gives an empty string until the widgets file exists, so Contains checks simply fail and the
    /// polling goes on instead of throwing.
    /// </summary>
    static string Saved(GalleryItem item) => File.Exists(ProjectRepository.GetWidgetPath(Vm.ResxDir, item)) ? File.ReadAllText(ProjectRepository.GetWidgetPath(Vm.ResxDir, item)) : "";

    /// <summary>
    /// First throws if no menu item carries the tag, which fails the test at once.
    /// </summary>
    static void Panel(string tag) =>
        Main.menuList.SelectedItem = Main.menuList.Items.OfType<ListBoxItem>().First(i => Equals(i.Tag, tag));

    /// <summary>Drags a catalog card's name onto the overlay canvas, as Widget_PointerPressed does.</summary>
    internal static async Task<WidgetView> Drop(string name)
    {
        // Opens the Stickers panel and waits until at least one card is listed before any drop is
        // tried.
        Panel("Stickers");
        Assert.True(await AppFixture.Until(() => Vm.WidgetCards.Count > 0));
        // Success is a new WidgetView appearing, not an absolute count, so this still works when
        // overlays already exist, as in the loop that drops two flight metrics.
        var before = Main.WidgetsContainer.Children.OfType<WidgetView>().Count();
        var data = new DataTransfer();
        // The payload is only the card's name as plain text.
        data.Add(DataTransferItem.CreateText(name));
        // Beside the Stabilize button in the corner (a drop over it is not on the canvas).
        var at = Main.WidgetsContainer.TranslatePoint(new Point(60, 20), Main)!.Value;
        // Dropped again while the editor is still settling (e.g. the video-switch cover over the canvas).
        Assert.True(await AppFixture.Until(() =>
        {
            // The whole enter, over and drop sequence is sent again on each poll until a new view
            // appears.
            foreach (var kind in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
                Main.DragDrop(at, kind, data, DragDropEffects.Copy, RawInputModifiers.None);
            return Main.WidgetsContainer.Children.OfType<WidgetView>().Count() > before;
        }));
        // The newest child is taken as the dropped view.
        var view = Main.WidgetsContainer.Children.OfType<WidgetView>().Last();
        // The view's content is filled in after it is added, so callers can only check its
        // concrete type once this wait succeeds.
        Assert.True(await AppFixture.Until(() => view.Content is WidgetBase));
        return view;
    }

    /// <summary>Pixels a control draws (alpha above zero), rendered on its own.</summary>
    internal static int Ink(Control control)
    {
        // The size comes from Bounds truncated to int; callers test Bounds.Width > 0 before Ink in
        // the same condition, so a view that has not been laid out is never rendered.
        using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize((int)control.Bounds.Width, (int)control.Bounds.Height));
        bitmap.Render(control);
        using var png = new MemoryStream();
        // The bitmap is saved as PNG bytes and decoded with SkiaSharp into an array of colours
        // whose alpha can be counted.
        bitmap.Save(png);
        using var pixels = SkiaSharp.SKBitmap.Decode(png.ToArray());
        // Any nonzero alpha counts, antialiased edges included; the 100 and 50 thresholds in the
        // tests are minimum pixel counts.
        return pixels.Pixels.Count(p => p.Alpha > 0);
    }

    /// <summary>
    /// Single throws unless exactly one adorner in the container's layer belongs to this view.
    /// </summary>
    static Adorner AdornerOf(WidgetView view) =>
        Avalonia.Controls.Primitives.AdornerLayer.GetAdornerLayer(Main.WidgetsContainer)!.Children.OfType<Adorner>().Single(a => a.Control == view);

    /// <summary>
    /// Looks the handle up by name among the adorner's visual descendants; First throws if it is
    /// not there.
    /// </summary>
    static T Part<T>(Adorner adorner, string name) where T : Control =>
        adorner.GetVisualDescendants().OfType<T>().First(c => c.Name == name);

    [Fact]
    public Task Text_overlay_from_the_text_panel_draws_and_is_saved_with_a_timed_clip() => app.Run(async () =>
    {
        var item = await Ride.Open();
        Panel("Text");
        Main.OverlayTextInput.Text = "Hello ride";
        // Raising Click directly runs the Done handler without pointer input.
        Main.OverlayTextDone.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var view = Main.WidgetsContainer.Children.OfType<WidgetView>().Single(v => v.Type == "Text");
        // Waits for the content, a layout size and more than 100 drawn pixels.
        Assert.True(await AppFixture.Until(() => view.Content is TextWidget && view.Bounds.Width > 0 && Ink(view) > 100));
        var config = Vm.WidgetConfigs[view.ID];
        // The config's TimelineId must match the WidgetId of some clip on the timeline.
        Assert.Contains(Vm.TL.ViewModel.Tracks.SelectMany(t => t.Clips), c => c.WidgetId == config.TimelineId);
        Assert.True(await AppFixture.Until(() => File.Exists(ProjectRepository.GetWidgetPath(Vm.ResxDir, item)) && Saved(item).Contains("Hello ride")));
        // Clicked again later, it hands its text to the Text panel, where it is edited.
        Main.SelectOverlay(null);
        // Clearing the selection leaves the text input null.
        Assert.Null(Main.OverlayTextInput.Text);
        // A zero vector presses and releases at one point inside the view, which works as a click.
        Drag(At(view, 20, 20), default);
        Assert.Equal("Hello ride", Main.OverlayTextInput.Text);
        Main.OverlayTextInput.Text = "Hello hill";
        Assert.True(await AppFixture.Until(() => Saved(item).Contains("Hello hill")));
    });

    [Fact]
    public Task Dropping_a_catalog_widget_adds_it_over_the_video_and_saves_it() => app.Run(async () =>
    {
        var item = await Ride.Open();
        var view = await Drop("Speedometer");
        Assert.IsType<Speedometer>(view.Content);
        Assert.Equal("Speedometer", Vm.WidgetConfigs[view.ID].Type);
        Assert.True(await AppFixture.Until(() => File.Exists(ProjectRepository.GetWidgetPath(Vm.ResxDir, item)) && Saved(item).Contains("Speedometer")));
    });

    /// <summary>Presses at a point in the window, drags by a vector in two moves and lets go, as a mouse does.</summary>
    static void Drag(Point from, Vector by)
    {
        // Moving halfway and then the full distance gives the handlers an intermediate position;
        // with a zero vector this is a plain click.
        Main.MouseDown(from, MouseButton.Left);
        Main.MouseMove(from + by / 2, RawInputModifiers.LeftMouseButton);
        Main.MouseMove(from + by, RawInputModifiers.LeftMouseButton);
        Main.MouseUp(from + by, MouseButton.Left);
    }

    /// <summary>
    /// The mouse helpers take window coordinates, so local points are mapped to Main; the ! throws
    /// if the mapping fails.
    /// </summary>
    static Point At(Control control, double x, double y) => control.TranslatePoint(new Point(x, y), Main)!.Value;

    [Fact]
    public Task Overlay_is_selected_moved_resized_and_rotated_with_the_pointer_and_deleted() => app.Run(async () =>
    {
        var item = await Ride.Open();
        var view = await Drop("Digital Speed");
        var config = Vm.WidgetConfigs[view.ID];
        var adorner = AdornerOf(view);
        var corner = Part<Avalonia.Controls.Primitives.Thumb>(adorner, "PART_BottomRight");
        // Deselecting first hides the corner handle, which proves the next drag is what selects
        // the view.
        Main.SelectOverlay(null);
        Assert.True(await AppFixture.Until(() => !corner.IsEffectivelyVisible));
        var (x, width) = (config.X, view.Width);
        // Dragging from the centre by (15, 10) both selects and moves the view, so the handle
        // shows and X grows.
        Drag(At(view, view.Bounds.Width / 2, view.Bounds.Height / 2), new Vector(15, 10));
        Assert.True(corner.IsEffectivelyVisible && config.X > x);
        // The handle must be laid out before a point on it can be pressed.
        Assert.True(await AppFixture.Until(() => corner.Bounds.Width > 0));
        // Pulling the bottom-right handle by (20, 10) must widen the view.
        Drag(At(corner, 5, 5), new Vector(20, 10));
        Assert.True(view.Width > width);
        var rotate = Part<Border>(adorner, "PART_Rotate");
        Assert.True(await AppFixture.Until(() => rotate.Bounds.Width > 0));
        // From the handle below the centre round to the right of it: a quarter turn back.
        var from = At(rotate, 8, 8);
        // The vector is the target minus the start, so the release lands 200 px right of the
        // view's centre.
        Drag(from, At(view, view.Bounds.Width / 2 + 200, view.Bounds.Height / 2) - from);
        Assert.Equal(-90, config.Rotation);
        // The view must carry a RotateTransform with the same angle as the config.
        Assert.Equal(-90, Assert.IsType<Avalonia.Media.RotateTransform>(view.RenderTransform).Angle);
        // The saved JSON writes the angle with a decimal part, hence "-90.0".
        Assert.True(await AppFixture.Until(() => Saved(item).Contains("\"Rotation\":-90.0")));
        ((MenuItem)adorner.ContextMenu!.Items[0]!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.DoesNotContain(Vm.TL.ViewModel.Tracks.SelectMany(t => t.Clips), c => c.WidgetId == config.TimelineId);
        // Saved flagged deleted (widgets.json keeps its entries, as the IDs index it).
        Assert.True(await AppFixture.Until(() => config.IsDeleted && Saved(item).Contains("\"IsDeleted\":true")));
    });

    [Fact]
    public Task Selecting_an_overlay_fills_its_properties_and_a_unit_change_is_saved() => app.Run(async () =>
    {
        var item = await Ride.Open();
        var view = await Drop("Speedometer");
        // The unit combo box is found by having an "MPH" item, not by a name.
        var unit = Main.WidgetProps.GetVisualDescendants().OfType<ComboBox>().First(c => c.Items.OfType<ComboBoxItem>().Any(i => Equals(i.Content, "MPH")));
        unit.SelectedIndex = 1;
        // PropName and PropValue are parallel lists; the UNIT value holds the options followed by
        // the chosen index, so index 1 gives "KM/H,MPH,1".
        Assert.Equal("KM/H,MPH,1", Vm.WidgetConfigs[view.ID].PropValue[Vm.WidgetConfigs[view.ID].PropName.IndexOf("UNIT")]);
        Assert.True(await AppFixture.Until(() => Saved(item).Contains("KM/H,MPH,1")));
    });

    /// <summary>
    /// Each case pairs a catalog card name with the widget class its drop must create.
    /// </summary>
    [Theory]
    [InlineData("Speedometer", typeof(Speedometer))]
    [InlineData("Digital Speed", typeof(SpeedDigital))]
    [InlineData("Altimeter", typeof(Altimeter))]
    [InlineData("Digital Elevation", typeof(ElevationDigital))]
    [InlineData("Total Distance", typeof(TotalDistance))]
    [InlineData("Distance Progress", typeof(DistanceProgressWidget))]
    [InlineData("GPS Path", typeof(GPSPath))]
    [InlineData("Speed Chart", typeof(SpeedChart))]
    [InlineData("Timer", typeof(TimerWidget))]
    [InlineData("Compass", typeof(CompassWidget))]
    public Task Each_gauge_draws_from_an_imported_track(string card, Type kind) => app.Run(async () =>
    {
        var item = await Ride.Open();
        await Ride.ImportGps(item, Ride.Gpx("gauge.gpx", 30));
        var view = await Drop(card);
        Assert.IsType(kind, view.Content);
        Assert.True(await AppFixture.Until(() => view.Bounds.Width > 0 && Ink(view) > 50));
    });

    [Fact]
    public Task Sticker_drop_adds_a_three_second_clip_from_the_playhead() => app.Run(async () =>
    {
        await Ride.Open(10);
        var view = await Drop("Go");
        Assert.IsType<ImageWidget>(view.Content);
        var clip = Vm.TL.ViewModel.Tracks.SelectMany(t => t.Clips).Single(c => c.WidgetId == Vm.WidgetConfigs[view.ID].TimelineId);
        // The tuple compares start and length together: the clip starts at zero and lasts three
        // seconds.
        Assert.Equal((TimeSpan.Zero, TimeSpan.FromSeconds(3)), (clip.Start, clip.Duration));
        Assert.True(await AppFixture.Until(() => view.Bounds.Width > 0 && Ink(view) > 50));
    });

    [Fact]
    public Task Drone_metrics_need_an_imported_dji_srt_and_then_draw() => app.Run(async () =>
    {
        var item = await Ride.Open();
        // Before any SRT file is imported, neither flight metric can be added.
        Assert.False(FlightMetricWidget.CanAdd("Horizon", Vm.ResxDir, item.VideoFilePath));
        Assert.False(FlightMetricWidget.CanAdd("VerticalSpeed", Vm.ResxDir, item.VideoFilePath));
        var srt = Path.Combine(AppFixture.Home, "gps", "flight.srt");
        Directory.CreateDirectory(Path.GetDirectoryName(srt)!);
        // Writes 30 numbered subtitle entries, each 100 ms long; for i = 12 the time line reads
        // 00:00:01,200 --> 00:00:01,300. Invariant formatting keeps the decimal points fixed
        // whatever the culture.
        File.WriteAllText(srt, string.Concat(Enumerable.Range(0, 30).Select(i => FormattableString.Invariant(
            $"{i + 1}\n00:00:{i / 10:00},{i % 10 * 100:000} --> 00:00:{(i + 1) / 10:00},{(i + 1) % 10 * 100:000}\nFrameCnt: {i + 1} [latitude: 45.{i:000}] [longitude: 7.0] [rel_alt: {10 + i} abs_alt: {110 + i}] [aircraft_pitch: {i % 7 - 3}] [aircraft_roll: {i % 5 - 2}] [vertical_speed: 1.5]\n\n"))));
        // The picker is pointed at the SRT path before the import click, so the import handler
        // receives this file.
        RidePicker.Use(Main, srt);
        Ride.Click(Main.importGPX, "ImportFromFile_Click");
        // The import writes a copy named after the video's base name plus ".flight.srt" into the
        // resource directory.
        Assert.True(await AppFixture.Until(() => File.Exists(Path.Combine(Vm.ResxDir, Path.GetFileNameWithoutExtension(item.VideoFilePath) + ".flight.srt"))));
        // The flight import leaves the ride's TelemetryOrigin at None.
        Assert.Equal(TelemetryOrigin.None, item.TelemetryOrigin);
        Assert.True(FlightMetricWidget.CanAdd("Horizon", Vm.ResxDir, item.VideoFilePath));
        Assert.True(FlightMetricWidget.CanAdd("VerticalSpeed", Vm.ResxDir, item.VideoFilePath));
        // Card names contain a space ("Vertical Speed"), while CanAdd takes "VerticalSpeed".
        foreach (var card in new[] { "Horizon", "Vertical Speed" })
        {
            var view = await Drop(card);
            Assert.IsType<FlightMetricWidget>(view.Content);
            Assert.True(await AppFixture.Until(() => view.Bounds.Width > 0 && Ink(view) > 50));
        }
    });

    /// <summary>The circle basemap comes from a headless Chrome (Playwright) loading map tiles; with no tile here it is null and the path draws alone.</summary>
    [Fact]
    public Task Gps_path_circle_style_draws_with_or_without_the_browser_basemap() => app.Run(async () =>
    {
        var item = await Ride.Open();
        await Ride.ImportGps(item, Ride.Gpx("circle.gpx", 30));
        var view = await Drop("GPS Path");
        var style = Main.WidgetProps.GetVisualDescendants().OfType<ComboBox>().First(c => c.Items.OfType<ComboBoxItem>().Any(i => Equals(i.Content, "Circle")));
        style.SelectedIndex = 2;
        // Reflection reads the private _circleCapture task; the wait requires it to be completed,
        // so drawing is checked only once the basemap attempt has finished.
        var capture = typeof(GPSPath).GetField("_circleCapture", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        // This call passes 30 as Until's second argument, unlike the other waits in this class.
        Assert.True(await AppFixture.Until(() => (view.Content as Control)?.Bounds.Width > 0 && capture.GetValue(view.Content) is Task { IsCompleted: true } && Ink(view) > 50, 30));
    });

    [Fact]
    public Task Image_widget_takes_the_picked_image_and_saves_its_path() => app.Run(async () =>
    {
        var item = await Ride.Open();
        var view = await Drop("Image");
        var png = Path.Combine(AppFixture.Home, "logo.png");
        // Writes a 64 by 64 solid-colour PNG into the test home for the picker to return.
        using (var bitmap = new SkiaSharp.SKBitmap(64, 64))
        {
            bitmap.Erase(SkiaSharp.SKColors.OrangeRed);
            File.WriteAllBytes(png, bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        }
        RidePicker.Use(Main, png);
        // The Replace button is found by its exact content text, icon included.
        Main.WidgetProps.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "↻  Replace")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var config = Vm.WidgetConfigs[view.ID];
        // The config stores the full path, while the saved file is checked only for the file name.
        Assert.True(await AppFixture.Until(() => config.PropValue[config.PropName.IndexOf("Image")] == png && Saved(item).Contains("logo.png") && Ink(view) > 50));
    });
}
