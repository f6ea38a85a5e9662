/*
 * Checks that the app opens a visible, loaded main window with its gallery view and keeps user
 * data under the fixture's home folder.
 */
using JalneTro.Updates;

namespace JalneTro.Tests;

[Collection("app")]
public sealed class StartTests(AppFixture app)
{
    [Fact]
    public Task App_starts_to_the_main_window_with_the_project_hub() => app.Run(async () =>
    {
        Assert.True(await AppFixture.Until(() => app.Window.IsVisible && app.Window.IsLoaded));
        Assert.NotNull(app.Window.galleryView);
        Assert.StartsWith(AppFixture.Home, UserData.Root);
    });
}
