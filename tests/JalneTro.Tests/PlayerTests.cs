/*
 * Drives the editor's player through the headless app: play, pause, stop and seek on the shared
 * media element, the rotation menu, and flip and canvas framing. The rotation and framing results
 * are also checked in the project as reloaded from ProjectRepository. Each test opens its own
 * project through the Editor or Ride helpers, clicks controls, and waits with AppFixture.Until
 * because playback and framing update asynchronously.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using JalneTro.Classes;

namespace JalneTro.Tests;

[Collection("app")]
public sealed class PlayerTests(AppFixture app)
{
    [Fact]
    public Task Play_pause_stop_and_seek_drive_the_player() => app.Run(async () =>
    {
        var vm = await Editor.Open(app, "pl-play");
        var media = App.ViewModel.MediaElement;
        Editor.Click(Editor.Window.playBtn);
        // The first click starts playback, and the check waits until more than 0.3 s has played.
        Assert.True(await AppFixture.Until(() => media.IsPlaying && media.Position > TimeSpan.FromSeconds(0.3), 10));
        Editor.Click(Editor.Window.playBtn);
        Assert.True(await AppFixture.Until(() => !media.IsPlaying, 5));
        // A seek counts as reached when the position is within 0.2 s of 2.5 s.
        await vm.RequestSeekAsync(TimeSpan.FromSeconds(2.5));
        Assert.True(await AppFixture.Until(() => Math.Abs(media.Position.TotalSeconds - 2.5) < 0.2, 5));
        Editor.Click(Editor.Tool(Editor.Window, "Stop"));
        // Stop must both halt playback and return the position to zero.
        Assert.True(await AppFixture.Until(() => media.Position == TimeSpan.Zero && !media.IsPlaying, 5));
    });

    [Fact]
    public Task Rotation_menu_rotates_the_source_and_saves_it_in_the_project() => app.Run(async () =>
    {
        await Editor.Open(app, "pl-rotate");
        var item = App.ViewModel.SelectedGalleryItem;
        MenuItem Menu(string header) => ((MenuFlyout)Editor.Window.rotateVideoBtn.Flyout).Items.OfType<MenuItem>().First(m => m.Header as string == header);
        // A second turn while the first is still applying is dropped.
        Editor.Click(Menu("Rotate right"));
        // Clicked while the first turn is applying, so the expected angle is 90 and not 180.
        Editor.Click(Menu("Rotate right"));
        // Waiting for the button to be enabled again ensures the next click is not dropped as
        // well.
        Assert.True(await AppFixture.Until(() => item.VideoRotationDegrees == 90 && Editor.Window.rotateVideoBtn.IsEnabled, 10));
        Editor.Click(Menu("Rotate 180°"));
        // 90 plus 180 gives 270, and the left turn then brings it to 180.
        Assert.True(await AppFixture.Until(() => item.VideoRotationDegrees == 270 && Editor.Window.rotateVideoBtn.IsEnabled, 10));
        Editor.Click(Menu("Rotate left"));
        Assert.True(await AppFixture.Until(() => item.VideoRotationDegrees == 180 && Editor.Window.rotateVideoBtn.IsEnabled, 10));
        // Reloading from the repository confirms the angle was saved, not just set on the item.
        var saved = (await ProjectRepository.LoadAndMigrateAsync(App.ViewModel.ResxDir)).First(i => i.ProjectId == item.ProjectId);
        Assert.Equal(180, saved.VideoRotationDegrees);
        Editor.Click(Menu("Reset rotation"));
        Assert.True(await AppFixture.Until(() => item.VideoRotationDegrees == 0, 10));
    });

    [Fact]
    public Task Flip_and_a_square_canvas_reframe_the_preview_and_are_kept_with_the_project() => app.Run(async () =>
    {
        // Red on the left, blue on the right.
        var item = await Ride.Open(draw: (bitmap, _) =>
        {
            bitmap.Erase(SkiaSharp.SKColors.Blue);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            // The left half is painted red over a blue frame, so a flip puts blue on the left.
            canvas.DrawRect(0, 0, bitmap.Width / 2, bitmap.Height, new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Red });
        });
        var media = App.ViewModel.MediaElement;
        Editor.Click(Editor.Tool(Editor.Window, "Flip horizontally"));
        Assert.True(await AppFixture.Until(() => item.Framing?.FlipHorizontal == true && Editor.Window.framingToolbar.IsEnabled));
        Editor.Window.canvasSizePicker.SelectedItem = "1:1";
        Assert.True(await AppFixture.Until(() => item.Framing.Ratio == "1:1" && Editor.Window.framingToolbar.IsEnabled));
        Editor.Click(Editor.Window.frameFillButton);
        // Fill on a 1:1 canvas must give the media element a square natural size.
        Assert.True(await AppFixture.Until(() => item.Framing.Fill && media.NaturalVideoWidth == media.NaturalVideoHeight), $"{item.Framing} {media.NaturalVideoWidth}x{media.NaturalVideoHeight}");
        // The preview as drawn: its first picture column on the left is now blue.
        SkiaSharp.SKColor Left()
        {
            using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize((int)media.Bounds.Width, (int)media.Bounds.Height));
            bitmap.Render(media);
            using var png = new MemoryStream();
            bitmap.Save(png);
            using var pixels = SkiaSharp.SKBitmap.Decode(png.ToArray());
            // Scans the middle row for the first pixel bright enough in red or blue, skipping
            // darker background to reach the picture's first column.
            return Enumerable.Range(0, pixels.Width).Select(x => pixels.GetPixel(x, pixels.Height / 2)).FirstOrDefault(p => p.Red + p.Blue > 200);
        }
        Assert.True(await AppFixture.Until(() => Left() is { Blue: > 150, Red: < 100 }));
        var saved = (await ProjectRepository.LoadAndMigrateAsync(App.ViewModel.ResxDir)).First(i => i.ProjectId == item.ProjectId);
        // The whole framing, flip, ratio and fill, must match the saved project.
        Assert.Equal(item.Framing, saved.Framing);
    });
}
