/*
 * Code-behind for the timeline editor: it collapses and expands the track area, turns playhead
 * drags into throttled seeks, maps keyboard shortcuts and toolbar buttons onto TimelineViewModel
 * edits, and runs a smart-cuts review mode. A drag uses shared fields in a fixed order: press
 * starts a pause, each move awaits that pause before seeking, and release bumps the seek version,
 * does a final seek and restores the player flags. Choosing a plan in the story dialog opens the
 * review, which swaps the visible panels and can generate clip titles in the background.
 * CloseSmartCutsReview is the single teardown for that review.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalneTro.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalneTro.Accounts;
using JalneTro.Classes;
using JalneTro.Controls;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.Rendering;

namespace JalneTro.Views;

public partial class Timeline : UserControl
{
    /// <summary>
    /// True from a left-button press on the playhead until its release; move events are ignored
    /// outside that window.
    /// </summary>
    private bool _isDraggingPlayhead;
    /// <summary>
    /// The view model whose PropertyChanged is currently hooked; kept so the handler can be
    /// detached when DataContext changes.
    /// </summary>
    private TimelineViewModel? _vm;
    private Grid? _contentGrid;
    private Border? _playhead;

    /// <summary>
    /// Incremented by every drag move and by release; a move only seeks if its captured version is
    /// still the latest after awaiting the pause, so stale seeks are dropped.
    /// </summary>
    private long _dragSeekVersion;
    /// <summary>
    /// The pause started on press; moves and release await it so no scrub seek runs before playback
    /// has paused.
    /// </summary>
    private Task? _pauseForScrubTask;
    /// <summary>
    /// Cancels the running title-generation pass; StopClipTitles clears and cancels it.
    /// </summary>
    private CancellationTokenSource? _clipTitleCancellation;
    private SmartCutsReview? _smartCutsReview;
    private Uri? _smartCutsSource;
    private TimeSpan _smartCutsPreviousPosition;
    private TimeSpan _smartCutsPosition;
    /// <summary>
    /// -1 means no smart cut is selected; the same convention applies to the dragged boundary
    /// below.
    /// </summary>
    private int _selectedSmartCut = -1;
    private int _draggedSmartCutBoundary = -1;
    private double _smartCutDragOffset;
    private Task _smartCutDragPause = Task.CompletedTask;
    /// <summary>
    /// Gates SmartCutsPlaybackPlan and SmartCutsPlaybackSpeedPlan; while false both return null.
    /// </summary>
    private bool _previewSmartCuts;
    private TelemetrySpeedPlan? _smartCutsPreviewSpeedPlan;
    private bool _smartCutsPlayerBusy;
    private bool _applyingSmartCuts;
    internal GalleryItem? Recording { get; set; }

    public TimelineViewModel? ViewModel => DataContext as TimelineViewModel;

    private void OnToggleTimeline(object? sender, RoutedEventArgs e)
    {
        // A visible scroll area means the timeline is expanded, so this click collapses it, and
        // the reverse; the new state is also saved as the preference.
        var collapsed = Scroll.IsVisible;
        ApplyTimelineCollapsed(collapsed);
        UserPreferences.TimelineCollapsed = collapsed;
    }

    private void ApplyTimelineCollapsed(bool collapsed)
    {
        Scroll.IsVisible = !collapsed;
        (TopLevel.GetTopLevel(this) as MainWindow)?.SetTimelineCollapsed(collapsed);
        // The tooltip and automation name below describe the action the button will perform next,
        // not the current state.
        TimelineToggleIcon.Data = Geometry.Parse(TimelineToggleGlyph.Data(!collapsed));
        var label = collapsed ? "Show timeline" : "Hide timeline";
        ToolTip.SetTip(TimelineToggleButton, label);
        AutomationProperties.SetName(TimelineToggleButton, label);
    }

    private async void OnArrangeClipsClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var dialog = new ArrangeClipsWindow(ViewModel);
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Column 0 is a 40 px gutter for the start trim handle, or zero width when hidden.
    /// </summary>
    internal void SetStartTrimGutter(bool visible)
        => TrimViewport.ColumnDefinitions[0].Width = new GridLength(visible ? 40 : 0);

    /// <summary>
    /// Fits the whole duration into the content width, e.g. 800 px over 40 s gives 20 px per
    /// second. A zero duration or width sets 0 rather than dividing by zero.
    /// </summary>
    private void UpdatePixelsPerSecond()
    {
        if (ViewModel == null) return;

        var duration = ViewModel.TotalDuration.TotalSeconds;

        var viewportWidth = ContentGrid.Bounds.Width;

        if (duration <= 0 || viewportWidth <= 0)
        {
            ViewModel.PixelsPerSecond = 0;
            return;
        }

        ViewModel.PixelsPerSecond = viewportWidth / duration;
    }

    /// <summary>
    /// The old review is closed and the old view model unhooked before the new one is attached, so
    /// only the current model drives the view; the derived visuals are then recomputed.
    /// </summary>
    private void OnDataContextChanged(object sender, EventArgs e)
    {
        CloseSmartCutsReview();

        if (_vm is not null)
            _vm.PropertyChanged -= OnVmPropertyChanged;

        _vm = ViewModel;

        if (_vm is not null)
            _vm.PropertyChanged += OnVmPropertyChanged;

        UpdatePixelsPerSecond();
        UpdatePlayheadVisual();
        UpdateTransitionMarkers();
        App.ViewModel?.RefreshPreviewTime();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The preview time readout depends on both the playhead and the content end.
        if (e.PropertyName is nameof(TimelineViewModel.Playhead)
            or nameof(TimelineViewModel.ContentEnd))
            App.ViewModel?.RefreshPreviewTime();
        if (e.PropertyName == nameof(TimelineViewModel.Playhead))
        {
            UpdatePlayheadVisual();
        }
        else if (e.PropertyName == nameof(TimelineViewModel.PixelsPerSecond))
        {
            UpdatePlayheadVisual();
            UpdateTransitionMarkers();
            // Track panels lay out clips from the pixel scale, so each is re-measured when it
            // changes.
            foreach (var track in TrackItemsControl.GetVisualDescendants().OfType<TimelineTrackPanel>())
            {
                track.InvalidateMeasure();
                track.InvalidateArrange();
            }
        }
        else if (e.PropertyName == nameof(TimelineViewModel.CutBoundaries))
        {
            UpdateTransitionMarkers();

            // Only the timeline the app currently uses asks the media element to redraw its frame.
            if (App.ViewModel?.TL == this)
                App.ViewModel.MediaElement?.RefreshVideoFrame();
        }
    }

    private void UpdatePlayheadVisual()
    {
        // NaN or infinite scales would give an unusable offset; e.g. a playhead at 2.5 s at 20 px
        // per second translates the marker 50 px.
        if (_vm == null || double.IsNaN(_vm.PixelsPerSecond) || double.IsInfinity(_vm.PixelsPerSecond)) return;

        var x = _vm.Playhead.TotalSeconds * _vm.PixelsPerSecond;
        if (_playhead != null)
            _playhead.RenderTransform = new TranslateTransform(x, 0);
    }

    /// <summary>
    /// Checks a position in seconds against the base video track: false before the first clip,
    /// after the last, or inside a gap. With clips 0–5 s and 8–12 s, 6 s is rejected and 9 s
    /// allowed.
    /// </summary>
    private bool CanMovePlayhead(double position)
    {
        var clips = _vm?.Tracks
            .FirstOrDefault(t => t.IsBaseVideo)?
            .Clips
            .Select(c => new TimeRange(c.Start, c.End))
            .OrderBy(r => r.Start)
            .ToList();

        if (clips?.Count > 0)
        {
            if (position < clips.First().Start.TotalSeconds ||
                position > clips.Last().End.TotalSeconds)
            {
                return false;
            }
        }

        // Clips are sorted by start, so a position past one clip's end and before the next one's
        // start lies in a gap.
        for (int i = 0; i < clips!.Count - 1; i++)
        {
            var current = clips[i];
            var next = clips[i + 1];

            if (position > current.End.TotalSeconds)
            {
                if (position < next.Start.TotalSeconds)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only a left press starts a drag. The pointer is captured so moves and the release still
    /// arrive off the playhead, and the pause is started without awaiting so the handler returns at
    /// once.
    /// </summary>
    private void OnPlayheadPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm == null) return;

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _isDraggingPlayhead = true;

            if (sender is IInputElement element)
                e.Pointer.Capture(element);

            e.Handled = true;

            App.ViewModel!.MediaElement!.IsTimelineSeek = true;

            _pauseForScrubTask = PauseForScrubAsync();

            _vm.CanMovePlayhead = false;
        }
    }

    private static async Task PauseForScrubAsync() =>
        await App.ViewModel!.MediaElement!.Pause();

    /// <summary>
    /// Pointer x is divided by the pixel scale to get seconds. Positions in gaps are ignored,
    /// others are clamped to the content, and the marker moves immediately while the seek waits for
    /// the pause.
    /// </summary>
    private async void OnPlayheadPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDraggingPlayhead || _vm is null)
            return;

        var p = e.GetPosition(ContentGrid);
        var position = p.X / _vm.PixelsPerSecond;

        if (!CanMovePlayhead(position))
            return;

        _vm.CanMovePlayhead = false;

        position = ClampToContent(position);

        var timelineTime = TimeSpan.FromSeconds(position);

        _vm.Playhead = timelineTime;
        
        // Captured before awaiting; a newer move or the release changes the counter and this seek
        // is skipped.
        var seekVersion = ++_dragSeekVersion;

        try
        {
            await _pauseForScrubTask!;

            if (!_isDraggingPlayhead ||
                seekVersion != _dragSeekVersion)
                return;

            await _vm.RequestSeekAsync(timelineTime);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Release bumps the version to discard pending move seeks, seeks to the final playhead, polls
    /// every 10 ms until the player stops seeking, then pauses again.
    /// </summary>
    private async void OnPlayheadPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isDraggingPlayhead)
            return;

        _isDraggingPlayhead = false;
        _dragSeekVersion++;

        e.Pointer.Capture(null);

        try
        {
            await _pauseForScrubTask!;
            await _vm!.RequestSeekAsync(_vm.Playhead);

            while (App.ViewModel!.MediaElement!.IsSeeking)
                await Task.Delay(10);

            await App.ViewModel.MediaElement.Pause();
        }
        finally
        {
            App.ViewModel!.MediaElement!.IsTimelineSeek = false;

            _vm!.CanMovePlayhead = true;

            (App.MainWindow as MainWindow)?.RefreshButtons();
        }
    }

    public void Undo(object? sender, RoutedEventArgs e) => ViewModel?.Undo();
    public void Redo(object? sender, RoutedEventArgs e) => ViewModel?.Redo();

    private void OnTimelineKeyDown(object? sender, KeyEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // During review, keys only finish title editing (Enter or Escape in the title box) or hide
        // the review (Escape); the editing shortcuts below are skipped.
        if (IsReviewingSmartCuts)
        {
            if (SmartCutsTitleBox.IsFocused)
            {
                if (e.Key is Key.Enter or Key.Escape)
                {
                    OnDoneEditingSmartCutsTitle(sender, e);
                    e.Handled = true;
                }

                return;
            }

            if (e.Key == Key.Escape)
            {
                OnSmartCutsHideRequested(sender, e);
                e.Handled = true;
            }

            return;
        }

        var commandModifier = e.KeyModifiers.HasFlag(KeyModifiers.Control);

        // Shift is excluded so that Ctrl+Shift+Z reaches the redo branch. Each shortcut is marked
        // handled even when there is nothing to undo or redo.
        if (commandModifier
            && !e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            && e.Key == Key.Z)
        {
            if (ViewModel.CanUndo)
            {
                ViewModel.Undo();
            }

            e.Handled = true;
            return;
        }

        if (commandModifier && e.Key == Key.Y)
        {
            if (ViewModel.CanRedo)
            {
                ViewModel.Redo();
            }

            e.Handled = true;
            return;
        }

        if (commandModifier
            && e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            && e.Key == Key.Z)
        {
            if (ViewModel.CanRedo)
            {
                ViewModel.Redo();
            }

            e.Handled = true;
            return;
        }

        if (e.Key == Key.Delete)
        {
            ViewModel.DeleteSelectedClips();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clamps to between 0 and ContentEnd, e.g. 34.2 s becomes 30 s when content ends at 30 s, and
    /// -1 s becomes 0. A non-positive ContentEnd leaves only the lower bound, and no view model
    /// yields 0.
    /// </summary>
    private double ClampToContent(double seconds)
    {
        if (_vm is null)
        {
            return 0;
        }

        if (seconds < 0)
        {
            seconds = 0;
        }

        var end = _vm.ContentEnd;

        if (end > TimeSpan.Zero
            && seconds > end.TotalSeconds)
        {
            seconds = end.TotalSeconds;
        }

        return seconds;
    }

    private void OnSplitAtPlayheadClick(object? sender, RoutedEventArgs e) => _vm?.SplitSelectedClipAtPlayhead();

    private async void OnResetTimelineClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null || !_vm.CanResetTimeline)
        {
            return;
        }

        // Playback is paused before the base video is replaced with the original clips, then the
        // playhead returns to zero.
        if (App.ViewModel?.MediaElement != null)
        {
            await App.ViewModel.MediaElement.Pause();
        }

        _vm.ResetBaseVideoToOriginal();
        await _vm.RequestSeekAsync(TimeSpan.Zero);

        (App.MainWindow as MainWindow)?.RefreshButtons();
    }

    private void OnTrimStartClick(object? sender, RoutedEventArgs e) => _vm?.TrimStartToPlayhead();

    private void OnTrimEndClick(object? sender, RoutedEventArgs e) => _vm?.TrimEndToPlayhead();

    private void DeleteClip(object? sender, RoutedEventArgs e) => _vm?.DeleteSelectedClips();

    private async void OnCreateStoryClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is not TimelineViewModel timeline
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var dialog = new StoryTemplateWindow(timeline);
        // The modal flag and dimming overlay stay set for the dialog's lifetime; the finally
        // clears them even if the dialog throws.
        App.ViewModel!.IsModalOpen = true;
        App.ViewModel.OpacityGrid.IsVisible = true;

        try
        {
            await dialog.ShowDialog<bool>(owner);
        }
        finally
        {
            App.ViewModel.IsModalOpen = false;
            App.ViewModel.OpacityGrid.IsVisible = false;
        }

        // DataContext may have changed during the dialog, so the review only opens for the same
        // view model and when the dialog produced a plan.
        if (!ReferenceEquals(_vm, timeline)
            || dialog.SuggestedCuts is not StoryPlan plan)
        {
            return;
        }

        await BeginSmartCutsReviewAsync(plan);
    }

    private void StopClipTitles()
    {
        // The field is cleared before the old source is cancelled; each generation pass keeps its
        // own captured source, so cancelling stops only that pass.
        var existing = _clipTitleCancellation;
        _clipTitleCancellation = null;
        existing?.Cancel();
        SmartCutsTitleStatusPanel.IsVisible = false;
        SmartCutsRetryTitles.IsVisible = false;
    }

    private void OnRetryClipTitles(object? sender, RoutedEventArgs e) => RestartClipTitles();

    private void RestartClipTitles()
    {
        StopClipTitles();

        var accounts = CloudAccountClient.Current;
        var review = _smartCutsReview;

        // Titles are generated only for an open review whose treatment shows titles, with a
        // signed-in grant that has story.adaptive access and a readable local source file;
        // otherwise this returns silently.
        if (review is null
            || _vm is not TimelineViewModel timeline
            || !review.PreviewPlan.Treatment.ShowGeneratedTitles
            || accounts.CurrentGrant is not { } grant
            || !PlanAccess.Has(grant, "story.adaptive")
            || _smartCutsSource is not { IsFile: true } source
            || SmartCutsSource.Read(source.LocalPath, review.Duration) is not { } runtimeSource)
        {
            return;
        }

        // Only kept ranges without a user-edited title are processed, paired with their original
        // index so results map back to the right range.
        var ranges = review.Ranges
            .Select((range, index) => (range, index))
            .Where(item => item.range.Keep && item.range.EditedTitle is null)
            .ToArray();

        if (ranges.Length == 0)
        {
            return;
        }

        var operation = new CancellationTokenSource();

        async Task Generate()
        {
            var unavailable = false;

            SmartCutsTitleStatus.Text = "Writing clip titles...";
            SmartCutsRetryTitles.IsVisible = false;
            SmartCutsTitleStatusPanel.IsVisible = true;

            try
            {
                // All ranges run in parallel. Each starts from the fallback title for its kind and
                // keeps it when generation fails for any reason other than cancellation, which
                // also sets the retry flag.
                await Task.WhenAll(ranges.Select(async item =>
                {
                    var output = ProjectRecordings.Clips(timeline);
                    var frame = SmartCutsClipPreview.FramePath(source, output, item.index);
                    var title = SmartCutsTitles.Fallback(item.range.Kind);
                    var units = 0;

                    try
                    {
                        (title, units) = await StoryClipTitleAssistant.GenerateAsync(
                            accounts, review.Story, grant, runtimeSource,
                            item.range, item.index + 1, ranges.Length,
                            frame, operation.Token);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        unavailable = true;
                        App.Log.Warn("Timeline clip title generation failed", exception);
                    }

                    // The title is applied only when not cancelled. Usage is recorded only when
                    // that succeeds and the timeline still shows this same review.
                    if (operation.IsCancellationRequested
                        || !SmartCutsReview.ClipTitle(review, item.index, title)
                        || !ReferenceEquals(timeline.SmartCutsReview, review))
                    {
                        return;
                    }

                    if (units > 0)
                    {
                        accounts.RecordUsage(units);
                    }
                }));
            }
            catch (OperationCanceledException)
            {
            }

            // After cancellation the panels are left as StopClipTitles set them. Otherwise the
            // status hides, and retry appears only if some title failed.
            if (!operation.IsCancellationRequested)
            {
                SmartCutsTitleStatusPanel.IsVisible = false;
                SmartCutsRetryTitles.IsVisible = unavailable;
            }
        }

        // The source is stored before the pass starts, so a stop or restart can cancel it; the
        // task itself is not awaited.
        _clipTitleCancellation = operation;
        _ = Generate();
    }

    internal bool IsReviewingSmartCuts => _smartCutsReview is not null;
    internal StoryPlan? SmartCutsPlaybackPlan => _previewSmartCuts ? _smartCutsReview?.PreviewPlan : null;
    internal TelemetrySpeedPlan? SmartCutsPlaybackSpeedPlan => _previewSmartCuts ? _smartCutsPreviewSpeedPlan : null;

    /// <summary>
    /// The normal editing UI and the review UI are toggled as exact opposites.
    /// </summary>
    private void SetSmartCutsVisible(bool visible)
    {
        TimelineTools.IsVisible = !visible;
        SourceRuler.IsVisible = !visible;
        TimelineMarkersHost.IsVisible = !visible;
        TrackItemsControl.IsVisible = !visible;
        UpdateTransitionVisibility();
        Playhead.IsVisible = !visible;

        SmartCutsTools.IsVisible = visible;
        SmartCutsRulerHost.IsVisible = visible;
        SmartCutsFilmstrip.IsVisible = visible;
        SmartCutsPlayhead.IsVisible = visible;

        App.ViewModel?.RefreshPreviewTime();
    }

    /// <summary>
    /// Does nothing without an open review. Otherwise it stops titles, clears the player's cut
    /// lookahead, detaches the review from the view model only if it is this one, and resets every
    /// review field.
    /// </summary>
    internal void CloseSmartCutsReview()
    {
        if (_smartCutsReview is null)
            return;

        StopClipTitles();

        App.ViewModel?.MediaElement?.SetPlaybackCutLookahead(null);
        if (_vm?.SmartCutsReview == _smartCutsReview) _vm!.SmartCutsReview = null;
        _smartCutsReview = null;
        _smartCutsPreviewSpeedPlan = null;
        _smartCutsSource = null;
        _previewSmartCuts = false;
        _smartCutsPlayerBusy = false;
        _applyingSmartCuts = false;
        _draggedSmartCutBoundary = -1;
        _smartCutDragPause = Task.CompletedTask;
        SmartCutsTitleEditor.IsVisible = false;
        SmartCutsSourceClip.DataContext = null;
        // After the editing panels return, audio ranges are re-synced and the scale and playhead
        // recomputed for the normal timeline.
        SetSmartCutsVisible(false);
        _vm?.SyncAudioPlaybackRanges();
        UpdatePixelsPerSecond();
        UpdatePlayheadVisual();
    }
}
