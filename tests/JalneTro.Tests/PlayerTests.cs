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
        Assert.True(await AppFixture.Until(() => media.IsPlaying && media.Position > TimeSpan.FromSeconds(0.3), 10));
        Editor.Click(Editor.Window.playBtn);
        Assert.True(await AppFixture.Until(() => !media.IsPlaying, 5));
        await vm.RequestSeekAsync(TimeSpan.FromSeconds(2.5));
        Assert.True(await AppFixture.Until(() => Math.Abs(media.Position.TotalSeconds - 2.5) < 0.2, 5));
        Editor.Click(Editor.Tool(Editor.Window, "Stop"));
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
        Editor.Click(Menu("Rotate right"));
        Assert.True(await AppFixture.Until(() => item.VideoRotationDegrees == 90 && Editor.Window.rotateVideoBtn.IsEnabled, 10));
        Editor.Click(Menu("Rotate 180°"));
        Assert.True(await AppFixture.Until(() => item.VideoRotationDegrees == 270 && Editor.Window.rotateVideoBtn.IsEnabled, 10));
        Editor.Click(Menu("Rotate left"));
        Assert.True(await AppFixture.Until(() => item.VideoRotationDegrees == 180 && Editor.Window.rotateVideoBtn.IsEnabled, 10));
        var saved = (await ProjectRepository.LoadAndMigrateAsync(App.ViewModel.ResxDir)).First(i => i.ProjectId == item.ProjectId);
        Assert.Equal(180, saved.VideoRotationDegrees);
        Editor.Click(Menu("Reset rotation"));
        Assert.True(await AppFixture.Until(() => item.VideoRotationDegrees == 0, 10));
    });

    [Fact]
    public Task Framing_is_applied_and_kept_with_the_project() => app.Run(async () =>
    {
        await Editor.Open(app, "pl-framing");
        var item = App.ViewModel.SelectedGalleryItem;
        Editor.Click(Editor.Tool(Editor.Window, "Flip horizontally"));
        Assert.True(await AppFixture.Until(() => item.Framing?.FlipHorizontal == true && Editor.Window.framingToolbar.IsEnabled, 10));
        Editor.Window.canvasSizePicker.SelectedItem = "1:1";
        Assert.True(await AppFixture.Until(() => item.Framing?.Ratio == "1:1" && App.ViewModel.MediaElement.NaturalVideoWidth == App.ViewModel.MediaElement.NaturalVideoHeight
            && Editor.Window.framingToolbar.IsEnabled, 10));
        var saved = (await ProjectRepository.LoadAndMigrateAsync(App.ViewModel.ResxDir)).First(i => i.ProjectId == item.ProjectId);
        Assert.Equal(item.Framing, saved.Framing);
    });
}
