/*
 * Drives the story flow of the running app through its windows and dialogs. OpenStoryWindow opens
 * a ten-second ride with a GPS track in the gallery, clicks the timeline's Story button and waits
 * until the story window's Create button is enabled. One test turns smart cuts off, so Create goes
 * straight to the subscription prompt. The other leaves the toggle as it is, so Create hides the
 * story window and starts a smart cuts review. In both tests, declining the prompt with false must
 * leave no active story plan.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using JalneTro.Views;

namespace JalneTro.Tests;

[Collection("app")]
public sealed class StoryTests(AppFixture app)
{
    static Timeline Tl => App.ViewModel.TL;

    /// <summary>A ten-second ride with a track, and the story window opened from the timeline's Story button.</summary>
    static async Task<StoryTemplateWindow> OpenStoryWindow()
    {
        var item = await Ride.Open(10);
        await Ride.ImportGps(item, Ride.Gpx("story.gpx", 10, 12));
        await ((MainWindow)App.MainWindow).galleryView.OpenProjectAsync(item);
        Ride.Click(Tl, "OnCreateStoryClick");
        var story = await Ride.Dialog<StoryTemplateWindow>();
        Assert.True(await AppFixture.Until(() => story.CreateButton.IsEnabled));
        return story;
    }

    [Fact]
    public Task Adaptive_story_plan_is_ready_and_create_stops_at_the_upgrade_prompt() => app.Run(async () =>
    {
        var story = await OpenStoryWindow();
        story.SmartCutsToggle.IsChecked = false;
        // Setting IsChecked does not raise Click, so the routed Click event is raised by hand to
        // run the toggle's handler. Create is then awaited again before it is clicked.
        story.SmartCutsToggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await AppFixture.Until(() => story.CreateButton.IsEnabled));
        Ride.Click(story, "Create_Click");
        var prompt = await Ride.Dialog<SubscriptionWindow>();
        prompt.Close(false);
        Assert.True(await AppFixture.Until(() => !prompt.IsVisible));
        Assert.Null(Tl.ViewModel.ActiveStoryPlan);
        Assert.True(story.IsVisible);
        story.Close();
    });

    [Fact]
    public Task Smart_cuts_review_opens_and_apply_stops_at_the_upgrade_prompt_then_cancel_closes_it() => app.Run(async () =>
    {
        var story = await OpenStoryWindow();
        Ride.Click(story, "Create_Click");
        // Here Create does not reach the prompt: the story window must close and a smart cuts
        // review must appear on the timeline.
        Assert.True(await AppFixture.Until(() => !story.IsVisible && Tl.ViewModel.SmartCutsReview != null));
        Ride.Click(Tl, "OnSmartCutsChanged");
        var prompt = await Ride.Dialog<SubscriptionWindow>();
        prompt.Close(false);
        Assert.True(await AppFixture.Until(() => !prompt.IsVisible && Tl.SmartCutsTools.IsEnabled));
        Assert.Null(Tl.ViewModel.ActiveStoryPlan);
        Assert.NotNull(Tl.ViewModel.SmartCutsReview);
        // The review must survive the declined prompt and go away only when hiding it is
        // requested.
        Ride.Click(Tl, "OnSmartCutsHideRequested");
        Assert.True(await AppFixture.Until(() => Tl.ViewModel.SmartCutsReview == null));
    });
}
