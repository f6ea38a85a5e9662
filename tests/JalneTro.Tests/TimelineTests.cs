/*
 * Headless UI tests drive the video editor's timeline through its real buttons, keys and dialogs,
 * then check both the view model and the timeline.json that autosave writes. The Editor helper
 * opens a freshly generated recording the way the gallery does, finds tool buttons by tooltip, and
 * raises click and key events directly on controls. Each test runs inside app.Run in the "app"
 * collection and opens its own named project with a 4-second video. It then edits the project and
 * asserts on the live state first. Only after that does it poll the saved file until the debounced
 * save holds the expected result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using JalneTro.ViewModels;
using JalneTro.Views;

namespace JalneTro.Tests;

/// <summary>Opens a fresh recording in the editor as the gallery does, and clicks the editor's controls.</summary>
internal static class Editor
{
    /// <summary>
    /// The main window of the app this test runs in. AppFixture's session rebuilds the App for each
    /// test (headless PerTest isolation), so app.Window is only the first test's window.
    /// </summary>
    public static MainWindow Window => (MainWindow)App.MainWindow;

    /// <summary>
    /// Each call builds a new video and project named by name. It imports the video, opens the
    /// matching gallery item, and then waits until the timeline's SourcePath equals that path and
    /// the media element reports open, so the returned view model is ready to edit.
    /// </summary>
    public static async Task<TimelineViewModel> Open(AppFixture app, string name, double seconds = 4)
    {
        // After the per-test rebuild the window may not be shown yet, and editing must wait for
        // NativeReady, which gets up to 30 seconds.
        if (!Window.IsVisible)
        {
            Window.Show();
            Assert.True(await ((App)Avalonia.Application.Current!).NativeReady.WaitAsync(TimeSpan.FromSeconds(30)));
        }
        var path = AppFixture.MakeVideo(Path.Combine(AppFixture.Home, "videos", name + ".mp4"), seconds);
        // As NewProject_Click: a new project, then the picked video imported into it.
        await App.ViewModel.CreateWorkspaceAsync(name);
        await App.ViewModel._ImportHelper.Import(path);
        await Window.galleryView.OpenProjectAsync(App.ViewModel.GalleryItems.First(i => i.VideoFilePath == path));
        Assert.True(await AppFixture.Until(() => App.ViewModel.TL?.ViewModel?.SourcePath == path && App.ViewModel.MediaElement.IsOpen));
        return App.ViewModel.TL.ViewModel;
    }

    /// <summary>
    /// Matches the tooltip text exactly and takes the first hit. First throws if no button has that
    /// tip, so a renamed tooltip fails the test here.
    /// </summary>
    public static Button Tool(Control root, string tip) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == tip);

    /// <summary>
    /// Raises the routed click event itself instead of simulating pointer input, so no hit testing
    /// or layout is involved. Menu items need MenuItem.ClickEvent rather than Button.ClickEvent.
    /// </summary>
    public static void Click(Control control) =>
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>
    /// Raised on the given control, normally the timeline view, so its key handlers run as they
    /// would for a real keystroke with those modifiers.
    /// </summary>
    public static void Key(Control timeline, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        timeline.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });

    /// <summary>
    /// Copies the base video track's clips into a list, so later edits don't change a list the test
    /// already holds.
    /// </summary>
    public static List<ClipViewModel> Base(TimelineViewModel vm) => vm.Tracks.First(t => t.IsBaseVideo).Clips.ToList();

    /// <summary>Waits for the debounced autosave and returns timeline.json as the next open reads it.</summary>
    public static async Task<TimelineSaveModel> Saved(TimelineViewModel vm, Func<TimelineSaveModel, bool> done)
    {
        // Holds the last read that passed done, which is what the method returns.
        TimelineSaveModel model = null;
        Assert.True(await AppFixture.Until(() =>
        {
            // A read can overlap the autosave writing the file; the IOException then counts as
            // "not yet" and the poll tries again.
            try { return File.Exists(vm.ProjectFilePath) && done(model = TimelineViewModel.ReadSaveModel(vm.ProjectFilePath)); }
            catch (IOException) { return false; }
        }, 10));
        return model;
    }
}

[Collection("app")]
public sealed class TimelineTests(AppFixture app)
{
    static TimeSpan S(double s) => TimeSpan.FromSeconds(s);

    [Fact]
    public Task Split_and_trim_at_the_playhead_save_the_clips_to_timeline_json() => app.Run(async () =>
    {
        var vm = await Editor.Open(app, "tl-split");
        var tl = App.ViewModel.TL;
        // With a 4 s video, a split at 1 s gives clips starting at 0 and 1, and the second one
        // reads its source from 1 s.
        vm.Playhead = S(1);
        Editor.Click(Editor.Tool(tl, "Split"));
        var clips = Editor.Base(vm);
        Assert.Equal([S(0), S(1)], clips.Select(c => c.Start));
        Assert.Equal(S(1), clips[1].SourceStart);
        Assert.True(clips[1].IsSelected);
        Editor.Click(Editor.Tool(tl, "Split")); // on the cut itself: no clip is strictly under the playhead
        Assert.Equal(2, Editor.Base(vm).Count);
        // The trim at 3 s shortens the second clip to timeline 1–3. The trim at 1.5 s then drops
        // its first half second, so it keeps Start 1, moves SourceStart to 1.5 and lasts 1.5 s.
        vm.Playhead = S(3);
        Editor.Click(Editor.Tool(tl, "Trim end to playhead"));
        vm.Playhead = S(1.5);
        Editor.Click(Editor.Tool(tl, "Trim start to playhead"));
        // Both conditions are needed because earlier debounced saves may hold intermediate states,
        // such as the clip before its start was trimmed.
        var saved = await Editor.Saved(vm, m => m.Tracks.First(t => t.IsBaseVideo).Clips.Count == 2 &&
                                                m.Tracks.First(t => t.IsBaseVideo).Clips[1].Duration == S(1.5));
        var second = saved.Tracks.First(t => t.IsBaseVideo).Clips[1];
        Assert.Equal((S(1), S(1.5)), (second.Start, second.SourceStart));
    });

    [Fact]
    public Task Delete_undo_redo_and_reset_through_buttons_and_keys() => app.Run(async () =>
    {
        var vm = await Editor.Open(app, "tl-delete");
        var tl = App.ViewModel.TL;
        var delete = Editor.Tool(tl, "Delete");
        // The only base clip can't go: the Delete key leaves it, with no undo step.
        vm.ClearSelection();
        Editor.Base(vm)[0].IsSelected = true;
        Editor.Key(tl, Key.Delete);
        Assert.Single(Editor.Base(vm));
        Assert.False(vm.CanUndo);

        vm.Playhead = S(1);
        Editor.Click(Editor.Tool(tl, "Split"));
        // Delete depends on the selection the split just made, so the test waits for the button to
        // become enabled before using it.
        Assert.True(await AppFixture.Until(() => delete.IsEnabled, 2));
        vm.Playhead = S(2.5);
        // Split left the second clip (1–4 s) selected; deleting it leaves the 0–1 s clip, and the
        // playhead at 2.5 s moves back to 1 s.
        Editor.Click(delete);
        var left = Assert.Single(Editor.Base(vm));
        Assert.Equal(S(1), left.Duration);
        Assert.Equal(S(1), vm.Playhead); // inside the deleted clip → end of the clip before it

        // Ctrl+Z undoes, and both Ctrl+Shift+Z and Ctrl+Y redo; each pair is checked by the clip
        // count.
        Editor.Key(tl, Key.Z, KeyModifiers.Control);
        Assert.Equal(2, Editor.Base(vm).Count);
        Editor.Key(tl, Key.Z, KeyModifiers.Control | KeyModifiers.Shift);
        Assert.Single(Editor.Base(vm));
        Editor.Key(tl, Key.Z, KeyModifiers.Control);
        Editor.Key(tl, Key.Y, KeyModifiers.Control);
        Assert.Single(Editor.Base(vm));
        Editor.Click(Editor.Tool(tl, "Undo"));
        Assert.Equal(2, Editor.Base(vm).Count);
        Assert.True(vm.CanRedo);

        Assert.True(vm.CanResetTimeline);
        // Reset restores one clip covering the whole source: SourceStart 0 and the full 4 s.
        Editor.Click(Editor.Tool(tl, "Reset all timeline edits"));
        Assert.True(await AppFixture.Until(() => Editor.Base(vm).Count == 1));
        Assert.Equal((S(0), S(4)), (Editor.Base(vm)[0].SourceStart, Editor.Base(vm)[0].Duration));
        Assert.False(vm.CanResetTimeline);
        // The predicate also requires a non-empty UndoHistory, so reset keeps undo steps in the
        // file rather than clearing them.
        var saved = await Editor.Saved(vm, m => m.Tracks.First(t => t.IsBaseVideo).Clips.Count == 1 && m.UndoHistory.Count > 0);
        // Undo history is saved with the project and survives a reopen.
        var reopened = new TimelineViewModel(_ => Task.CompletedTask);
        reopened.LoadFromSaveModel(saved);
        Assert.True(reopened.CanUndo);
        // Past MaxPersistentUndo steps, the newest are saved: undo after a reopen goes back one edit.
        for (int i = 0; i < TimelineViewModel.MaxPersistentUndo; i++) vm.PushUndoState();
        vm.Playhead = S(1);
        Editor.Click(Editor.Tool(tl, "Split"));
        vm.Playhead = S(2);
        Editor.Click(Editor.Tool(tl, "Split"));
        // Three clips means both splits are saved. Undo after the reopen gives two clips, so the
        // saved history ends at the newest step.
        saved = await Editor.Saved(vm, m => m.Tracks.First(t => t.IsBaseVideo).Clips.Count == 3);
        reopened = new TimelineViewModel(_ => Task.CompletedTask);
        reopened.LoadFromSaveModel(saved);
        reopened.Undo();
        Assert.Equal(2, Editor.Base(reopened).Count);
    });

    [Fact]
    public Task Arrange_window_moves_a_clip_earlier() => app.Run(async () =>
    {
        var vm = await Editor.Open(app, "tl-arrange");
        vm.Playhead = S(1);
        Editor.Click(Editor.Tool(App.ViewModel.TL, "Split"));
        var window = new ArrangeClipsWindow(vm);
        window.Show(Editor.Window);
        // The buttons come in row order. The first row's is disabled because the earliest clip has
        // nowhere earlier to go.
        var up = window.GetLogicalDescendants().OfType<Button>().Where(b => ToolTip.GetTip(b) as string == "Move earlier").ToList();
        Assert.False(up[0].IsEnabled);
        // Moving the second clip (source 1–4 s, 3 s long) up puts it at 0, and the 0–1 s clip then
        // starts at 3 s.
        Editor.Click(up[1]);
        window.Close();
        var clips = Editor.Base(vm);
        Assert.Equal([(S(0), S(1)), (S(3), S(0))], clips.OrderBy(c => c.Start).Select(c => (c.Start, c.SourceStart)));
        await Editor.Saved(vm, m => m.Tracks.First(t => t.IsBaseVideo).Clips.OrderBy(c => c.Start).First().SourceStart == S(1));
    });

    [Fact]
    public Task Cut_transition_is_set_on_a_cut_and_saved() => app.Run(async () =>
    {
        var vm = await Editor.Open(app, "tl-cut");
        vm.Playhead = S(2);
        Editor.Click(Editor.Tool(App.ViewModel.TL, "Split"));
        // The count is polled because the split's cut list may not update at once.
        Assert.True(await AppFixture.Until(() => vm.CutBoundaries.Count == 1, 2));
        // Any kind works here; only the length and the removal are under test.
        var kind = Enum.GetValues<JalneTro.Models.CutTransitionKind>()[0];
        vm.SetCutTransition(vm.CutBoundaries[0], kind, 0); // no length: ignored
        Assert.Empty(vm.ActiveCutTransitions);
        vm.SetCutTransition(vm.CutBoundaries[0], kind, 2);
        Assert.True(await AppFixture.Until(() => vm.ActiveCutTransitions.Length == 1, 2));
        Assert.Equal(TimeSpan.FromSeconds(0.75), vm.ActiveCutTransitions[0].HalfDuration);
        var saved = await Editor.Saved(vm, m => m.CutTransitions.Count == 1);
        // OutgoingEnd is where the outgoing clip ends, the 2 s cut.
        Assert.Equal(S(2), saved.CutTransitions[0].OutgoingEnd);
        // Half of min(2 s asked, 1.5 s cap, shorter clip 2 s); a null kind removes it again.
        vm.SetCutTransition(vm.CutBoundaries[0], null, 0);
        Assert.True(await AppFixture.Until(() => vm.ActiveCutTransitions.Length == 0, 2));
        // A click on the marker row by the cut (the playhead's line is on it) opens its menu.
        var markers = App.ViewModel.TL.FindControl<Canvas>("TransitionMarkers");
        Assert.True(await AppFixture.Until(() => markers.IsEffectivelyVisible && markers.Bounds.Width > 0, 2));
        // The point is 5 px right of the cut's x position and 11 px down the marker row, turned
        // into window coordinates for the headless mouse.
        var at = markers.TranslatePoint(new Point(2 * vm.PixelsPerSecond + 5, 11), Editor.Window).Value;
        Editor.Window.MouseDown(at, MouseButton.Left);
        Editor.Window.MouseUp(at, MouseButton.Left);
        MenuItem dip = null;
        // The menu opens asynchronously, so it is looked up among the window's visual descendants
        // until it appears.
        Assert.True(await AppFixture.Until(() => (dip = Editor.Window.GetVisualDescendants().OfType<MenuItem>().FirstOrDefault(m => m.Header as string == "Dip to Black")) != null, 2));
        Editor.Click(dip);
        // Choosing a kind from the menu sets a transition again, after the earlier null removed
        // it.
        Assert.Equal(JalneTro.Models.CutTransitionKind.DipToBlack, vm.CutBoundaries[0].Transition?.Kind);
    });

    [Fact]
    public Task Effect_buttons_add_a_video_effect_at_the_playhead() => app.Run(async () =>
    {
        var vm = await Editor.Open(app, "tl-effect");
        vm.Playhead = S(2);
        // Effect buttons are found by Tag rather than by tooltip.
        Editor.Click(Editor.Window.GetLogicalDescendants().OfType<Button>().First(b => b.Tag as string == "Vignette"));
        var effect = Assert.Single(vm.GetVideoEffects());
        // A new effect runs from the playhead to the end of the 4 s video.
        Assert.Equal((S(2), S(4)), (effect.Start, effect.End));
        Assert.True(Editor.Window.VideoEffectInspector.IsVisible);
        vm.Playhead = S(4);
        // At 4 s the playhead is at the video's end, so no effect fits and AddVideoEffect returns
        // null.
        Assert.Null(vm.AddVideoEffect(JalneTro.Models.VideoEffectKind.Flash));
        await Editor.Saved(vm, m => m.Tracks.Any(t => t.Clips.Any(c => c.VideoEffect?.Kind == JalneTro.Models.VideoEffectKind.Vignette)));
    });

    [Fact]
    public Task Speed_effects_need_the_plan_feature_but_clearing_them_does_not() => app.Run(async () =>
    {
        var vm = await Editor.Open(app, "tl-speed");
        Editor.Click(Editor.Window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Speed effects"));
        // The dialog opens as an owned window asynchronously, so it is polled before being used.
        Assert.True(await AppFixture.Until(() => Editor.Window.OwnedWindows.OfType<TelemetrySpeedWindow>().Any(), 5));
        var dialog = Editor.Window.OwnedWindows.OfType<TelemetrySpeedWindow>().Single();
        Assert.Equal("0 slow-motion zones · 0 acceleration ramps", dialog.SummaryText.Text); // no GPS in this video
        // Apply is looked up again on every call rather than kept in a variable.
        Button Apply() => dialog.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Apply effects");
        // Free user: Apply opens the upgrade window and applies nothing.
        Editor.Click(Apply());
        Assert.True(await AppFixture.Until(() => dialog.OwnedWindows.OfType<SubscriptionWindow>().Any(), 5));
        // Closing the upgrade window with false must leave the speed dialog open with nothing
        // applied and no undo step.
        dialog.OwnedWindows.OfType<SubscriptionWindow>().Single().Close(false);
        Assert.True(await AppFixture.Until(() => !dialog.OwnedWindows.Any(), 5));
        Assert.True(dialog.IsVisible);
        Assert.Null(vm.ActiveSpeedPlan);
        Assert.False(vm.CanUndo);
        // Both effects off clears the plan without asking.
        foreach (var toggle in new[] { dialog.SlowMotionToggle, dialog.RampToggle })
        {
            // The state is set first because the raised Click only reaches the dialog's click
            // handlers and does not flip IsChecked itself.
            toggle.IsChecked = false;
            Editor.Click(toggle);
        }
        Editor.Click(Apply());
        // Apply then closes the dialog and ends the modal state. It records an undo step even
        // though the plan stays null.
        Assert.True(await AppFixture.Until(() => !dialog.IsVisible && !App.ViewModel.IsModalOpen, 5));
        Assert.True(vm.CanUndo);
        Assert.Null(vm.ActiveSpeedPlan);
    });
}
