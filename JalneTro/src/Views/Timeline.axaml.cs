using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using AvaloniaTimeline = Avalonia.Controls.UserControl;
using Avalonia.Threading;
using Alvilix.ME;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.ViewModels;
#if LEGACY_PENDING_EFFECTS
using static JalneTro.PLV.AppHelper;
using JalneTro.Handlers;
#endif
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;

// we have name conflicts with Avalonia. Use Aliases to use both frameworks in the same file

using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Color = Avalonia.Media.Color;
using Point = Avalonia.Point;
using Size = Avalonia.Size;
using Cursor = Avalonia.Input.Cursor;

namespace JalneTro.Views
{
    public partial class Timeline : AvaloniaTimeline
    {
        internal void RefreshSmartCutsReview(bool refreshContent = true)
        {
            if (_smartCutsReview is null) return;
            if (refreshContent)
            {
                _smartCutsPreviewSpeedPlan = _vm?.RemapSpeedPlan(_smartCutsReview.PreviewPlan);
                SyncSmartCutsAudio(_smartCutsReview);
            }
            var previewDuration = _smartCutsReview.PreviewPlan.PlannedDuration;
            var clips = _smartCutsReview.PreviewPlan.Segments.Count; var selected = _smartCutsReview.Ranges[_selectedSmartCut];
            SmartCutsReviewHint.IsVisible = previewDuration == _smartCutsReview.Duration && _smartCutsReview.Ranges.Count == 1
                && _smartCutsReview.PreviewPlan.DetectedMomentCount == 0 || _smartCutsReview.HasSingleHighlight && clips <= 1;
            SmartCutsReviewHint.Text = previewDuration == _smartCutsReview.Duration && _smartCutsReview.Ranges.Count == 1
                && _smartCutsReview.PreviewPlan.DetectedMomentCount == 0
                ? "No shorter edit suggested. The full video is selected."
                : "One highlight found. Select a skipped range to preview or keep it.";
            SmartCutsSummary.Text = $"{FormatSmartCutTime(_smartCutsReview.Duration)} → {FormatSmartCutTime(previewDuration)} · {clips} {(clips == 1 ? "clip" : "clips")}";
            var stable = !_smartCutsPlayerBusy && !_applyingSmartCuts && _draggedSmartCutBoundary < 0;
            SmartCutsClipPosition.Text = selected.Keep ? $"Clip {_smartCutsReview.Ranges.Take(_selectedSmartCut+1).Count(range => range.Keep)} of {clips}" : "Skipped range";
            SmartCutsKeepToggle.IsEnabled = stable; SmartCutsKeepToggle.IsChecked = selected.Keep;
            var titlesAllowed = _smartCutsReview.PreviewPlan.Treatment.ShowGeneratedTitles;
            SmartCutsShowTitles.IsChecked = titlesAllowed; SmartCutsTitleDivider.IsVisible = titlesAllowed; SmartCutsEditTitleButton.IsVisible = titlesAllowed;
            SmartCutsEditTitleButton.IsEnabled = titlesAllowed && selected.Keep && stable;
            if (!titlesAllowed || !selected.Keep) SmartCutsTitleEditor.IsVisible = false;
            SmartCutsPreviousButton.IsEnabled = !_smartCutsPlayerBusy && _smartCutsReview.FindAdjacentKeptRange(_selectedSmartCut, false) != null;
            SmartCutsNextButton.IsEnabled = !_smartCutsPlayerBusy && _smartCutsReview.FindAdjacentKeptRange(_selectedSmartCut, true) != null;
            SmartCutsApplyButton.IsEnabled = clips > 0 && !_smartCutsPlayerBusy && !_applyingSmartCuts;
            SmartCutsPreviewButton.IsEnabled = clips > 0 && !_smartCutsPlayerBusy;
            SmartCutsOriginalButton.IsEnabled = !_smartCutsPlayerBusy;
            SmartCutsCancelButton.IsEnabled = !_smartCutsPlayerBusy;
            SmartCutsOriginalButton.Classes.Set("activePreview", !_previewSmartCuts);
            SmartCutsPreviewButton.Classes.Set("activePreview", _previewSmartCuts);
            if (refreshContent)
            {
                SmartCutsRanges.Display(_smartCutsReview.Ranges, _smartCutsReview.Duration, _selectedSmartCut);
                UpdateSmartCutsScale();
            }
        }

        void OnSmartCutsShowTitles(object? sender, RoutedEventArgs e)
        {
            if (_smartCutsReview is null || _applyingSmartCuts) return;
            _smartCutsReview.SetShowTitles(SmartCutsShowTitles.IsChecked == true);
            RefreshSmartCutsReview();
            RestartClipTitles();
            if (_previewSmartCuts && TopLevel.GetTopLevel(this) is MainWindow window)
                window.UpdateStoryTreatment(_smartCutsReview.SourceToPreviewTime(_smartCutsPosition), _smartCutsReview.PreviewPlan);
        }

        void OnEditSmartCutsTitle(object? sender, RoutedEventArgs e)
        {
            if (_smartCutsReview is null || !SmartCutsEditTitleButton.IsEnabled) return;
            SmartCutsTitleBox.Text = _smartCutsReview.Ranges[_selectedSmartCut].Title;
            SmartCutsTitleEditor.IsVisible = true; SmartCutsTitleBox.Focus(); SmartCutsTitleBox.SelectAll();
        }

        void OnDoneEditingSmartCutsTitle(object? sender, RoutedEventArgs e)
        {
            SmartCutsTitleEditor.IsVisible = false; SmartCutsEditTitleButton.Focus();
        }

        void UpdateSmartCutsTitle(string? title)
        {
            // The editor must be visible, so assigning the box text in OnEditSmartCutsTitle before
            // it is shown doesn't write the title back.
            if (_smartCutsReview is null || !SmartCutsTitleEditor.IsVisible || _applyingSmartCuts) return;
            _smartCutsReview.SetTitle(_selectedSmartCut, title ?? string.Empty);
        }

        void UpdateSmartCutsScale()
        {
            if (_smartCutsReview is null) return;
            var width = SmartCutsRanges.Bounds.Width;
            SmartCutsRuler.PixelsPerSecond = width / _smartCutsReview.Duration.TotalSeconds;
            UpdateSmartCutsPlayhead(_smartCutsPosition);
        }

        void UpdateSmartCutsPlayhead(TimeSpan sourceTime)
        {
            _smartCutsPosition = sourceTime;
            // The playhead stays at least 2 px inside the right edge. Math.Max keeps the upper
            // bound from going below 0 before layout, because Math.Clamp throws when min exceeds
            // max.
            var x = Math.Clamp(SmartCutsRanges.ToX(sourceTime), 0, Math.Max(0, SmartCutsRanges.Bounds.Width - 2));
            SmartCutsPlayhead.RenderTransform = new Avalonia.Media.TranslateTransform(x, 0);
            // While a boundary is dragged, the selection stays on the dragged range and only the
            // playhead moves.
            if (_draggedSmartCutBoundary >= 0 || _smartCutsReview is null) return;
            var index = _smartCutsReview.RangeIndexAt(sourceTime);
            // This runs on every playback update, so the ranges are only redrawn when the playhead
            // crosses into another range.
            if (index == _selectedSmartCut) return;
            _selectedSmartCut = index; SmartCutsTitleEditor.IsVisible = false;
            SmartCutsRanges.Display(_smartCutsReview.Ranges, _smartCutsReview.Duration, index);
            // Ranges were just redrawn and nothing else changed, so the full content refresh is
            // skipped.
            RefreshSmartCutsReview(false);
        }

        static string FormatSmartCutTime(TimeSpan time)
        {
            // Rounds to the nearest 100 ms using Math.Round's default round-half-to-even. For
            // example 65.04 s gives "1:05.0" and 3725.46 s gives "1:02:05.5".
            var rounded = TimeSpan.FromMilliseconds(Math.Round(time.TotalMilliseconds / 100d) * 100d);
            return rounded.ToString(rounded.TotalHours >= 1 ? @"h\:mm\:ss\.f" : @"m\:ss\.f");
        }

        /// <summary>
        /// Every await can outlive the review, the player or the source, so callers recheck all
        /// three after each await.
        /// </summary>
        bool IsCurrentReview(SmartCutsReview review, MediaElement player) =>
            review == _smartCutsReview && App.ViewModel?.MediaElement == player && Equals(player.Source, _smartCutsSource);

        internal TimeSpan MapSmartCutsPreviewTime(TimeSpan sourceTime) =>
            _smartCutsReview is { } review
                ? review.SourceToPreviewTime(sourceTime)
                : sourceTime;

        // During automatic playback MediaElement keeps a bounded boundary, while
        // this control skips a range without creating another player. Manual
        // controls, seeking, source changes, and range dragging keep input as owner.
        internal void FollowSmartCutsPlayback(MediaElement player, TimeSpan sourceTime)
        {
            // Ticks are ignored during a player operation or a drag, so they don't compete with an
            // in-flight seek.
            if (_smartCutsReview is not { } review || !IsCurrentReview(review, player)
                || _smartCutsPlayerBusy || _draggedSmartCutBoundary >= 0) return;
            // Outside preview, or when paused, no cut is prepared ahead.
            if (!_previewSmartCuts || !player.IsPlaying)
            {
                player.SetPlaybackCutLookahead(null);
                UpdateSmartCutsPlayhead(sourceTime); return;
            }
            // Returning sourceTime means no jump is needed yet, another time means jump there, and
            // null pauses playback.
            var next = review.NextPlaybackPosition(sourceTime);
            if (next == sourceTime)
            {
                // Source time advances SpeedRatio times faster than wall time, so at 2x the
                // lookahead covers twice the source span.
                var window = MediaElement.PlaybackCutPreparationWindow
                    * player.SpeedRatio;
                player.SetPlaybackCutLookahead(review.UpcomingPlaybackJump(
                    sourceTime, window, MediaElement.MinimumPreparedCutGap));
                UpdateSmartCutsPlayhead(sourceTime);
                return;
            }
            // The task is discarded because MoveSmartCutsPlayerAsync catches its own exceptions. A
            // null play with a time is an automatic jump that leaves the play state as it is.
            if (next != null) _ = MoveSmartCutsPlayerAsync(review, next, null);
            else _ = MoveSmartCutsPlayerAsync(review, null, false);
        }

        void SyncSmartCutsAudio(SmartCutsReview review)
        {
            // Audio ranges are applied only on Windows and macOS. Elsewhere this does nothing.
            if (!System.OperatingSystem.IsWindows() && !System.OperatingSystem.IsMacOS()) return;
            var player = App.ViewModel?.MediaElement; if (player == null) return;
            player.ClipVolume = 1;
            // In preview only kept ranges are audible. Passing null plays the full audio for the
            // original.
            player.SetAudioPlaybackRanges(_previewSmartCuts
                ? review.Ranges.Where(range => range.Keep)
                    .Select(range => new Alvilix.ME.Common.AudioPlaybackRange(
                        range.Start, range.End, 1)) : null);
        }

        /// <summary>
        /// play true plays, false pauses, and null keeps the current state. The busy flag makes a
        /// call that arrives during another one return without acting.
        /// </summary>
        async Task MoveSmartCutsPlayerAsync(SmartCutsReview review, TimeSpan? sourceTime, bool? play)
        {
            if (App.ViewModel?.MediaElement is not { } player || !IsCurrentReview(review, player) || _smartCutsPlayerBusy) return;
            SyncSmartCutsAudio(review);
            // Automatic jumps skip the content refresh so jumps during playback stay light.
            var automaticJump = play == null && sourceTime != null;
            _smartCutsPlayerBusy = true;
            RefreshSmartCutsReview(!automaticJump);
            try
            {
                // Playing from a new position while already playing pauses first, so the seek runs
                // on a paused player and Play resumes after it.
                if (play == false || (play == true && player.IsPlaying && sourceTime != null))
                    await player.Pause();
                if (sourceTime is { } seek && IsCurrentReview(review, player))
                {
                    // A plain Seek is tried only for user-driven moves. A failed automatic jump is
                    // logged and left as it is.
                    var ok = await player.SeekPlaybackCut(seek);
                    if (!ok && !automaticJump && IsCurrentReview(review, player))
                        ok = await player.Seek(seek);
                    if (!ok)
                    {
                        if (automaticJump && IsCurrentReview(review, player))
                            App.Log.Warn($"Smart Cuts preview could not jump to {seek.TotalSeconds:F3}s.");
                        // The finally block still runs and clears the busy flag.
                        return;
                    }
                    if (IsCurrentReview(review, player)) UpdateSmartCutsPlayhead(seek);
                }
                if (play == true && IsCurrentReview(review, player)) await player.Play();
            }
            catch (Exception exception)
            {
                App.Log.Warn("Smart Cuts preview could not update playback.", exception);
            }
            finally
            {
                if (IsCurrentReview(review, player))
                {
                    _smartCutsPlayerBusy = false; RefreshSmartCutsReview(!automaticJump);
                }
            }
        }

        internal async Task ToggleSmartCutsPlaybackAsync()
        {
            if (App.ViewModel?.MediaElement is not { } player || _smartCutsReview is not { } review
                || !IsCurrentReview(review, player)) return;
            if (player.IsPlaying) { await MoveSmartCutsPlayerAsync(review, null, false); return; }
            // In preview, playback resumes at the next kept position, or restarts at the first
            // segment when none remains. In the original, it restarts at zero once the media has
            // ended.
            var next = _previewSmartCuts
                ? review.NextPlaybackPosition(player.Position)
                  ?? review.PreviewPlan.Segments.FirstOrDefault()?.SourceStart
                : (TimeSpan?)(player.HasMediaEnded ? TimeSpan.Zero : player.Position);
            // Already at the target and not ended: play without seeking. A null target, meaning a
            // preview with no segments, does nothing.
            if (next != null)
                await MoveSmartCutsPlayerAsync(review,
                    next == player.Position && !player.HasMediaEnded
                        ? null : next, true);
        }

        async void OnSmartCutsOriginal(object? sender, RoutedEventArgs e)
        {
            if (_smartCutsReview is not { } review) return;
            // Set before moving so SyncSmartCutsAudio inside the move clears the audio ranges.
            _previewSmartCuts = false;
            await MoveSmartCutsPlayerAsync(review, TimeSpan.Zero, true);
        }

        async void OnSmartCutsPreview(object? sender, RoutedEventArgs e)
        {
            if (_smartCutsReview is not { } review || review.PreviewPlan.Segments.FirstOrDefault() is not { } segment) return;
            // Set before moving so only kept ranges are audible when playback starts.
            _previewSmartCuts = true;
            await MoveSmartCutsPlayerAsync(review, segment.SourceStart, true);
        }

        async Task InspectSmartCutAsync(int index, TimeSpan sourceTime)
        {
            if (_smartCutsReview is not { } review || _smartCutsPlayerBusy) return;
            SmartCutsTitleEditor.IsVisible = false;
            // Set before the move so the refresh it triggers shows the new selection.
            _selectedSmartCut = index;
            // A skip is reviewable, but never represented by accidentally previewing its source.
            if (!review.Ranges[index].Keep)
                _previewSmartCuts = false;
            // Inspecting always pauses on the chosen time.
            await MoveSmartCutsPlayerAsync(review, sourceTime, false);
        }

        async void OnPreviousSmartCut(object? sender, RoutedEventArgs e)
        {
            if (_smartCutsReview?.FindAdjacentKeptRange(_selectedSmartCut, false) is { } index && _smartCutsReview is { } review)
                await InspectSmartCutAsync(index, review.Ranges[index].Start);
        }

        async void OnNextSmartCut(object? sender, RoutedEventArgs e)
        {
            if (_smartCutsReview?.FindAdjacentKeptRange(_selectedSmartCut, true) is { } index && _smartCutsReview is { } review)
                await InspectSmartCutAsync(index, review.Ranges[index].Start);
        }
        void OnToggleSmartCut(object? sender, RoutedEventArgs e)
        {
            if (_smartCutsReview is not { } review || _smartCutsPlayerBusy || _applyingSmartCuts) return;
            // The range under the playhead is toggled, and the selection resyncs to it first.
            _selectedSmartCut = review.RangeIndexAt(_smartCutsPosition);
            review.ToggleRange(_selectedSmartCut);
            RefreshSmartCutsReview();
            RestartClipTitles();
        }

        async void OnSmartCutsRulerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (_smartCutsReview is null || !e.GetCurrentPoint(SmartCutsRulerHost).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            await InspectSmartCutAtAsync(SmartCutsRanges.ToSourceTime(e.GetPosition(SmartCutsRulerHost).X));
        }

        async void OnSmartCutsRangePressed(object? sender, PointerPressedEventArgs e)
        {
            if (_smartCutsReview is not { } review || !e.GetCurrentPoint(SmartCutsRanges).Properties.IsLeftButtonPressed) return;
            var point = e.GetPosition(SmartCutsRanges);
            var boundary = GetSmartCutBoundary(review, point.X);
            e.Handled = true;
            if (boundary < 0)
            {
                await InspectSmartCutAtAsync(SmartCutsRanges.ToSourceTime(point.X));
                return;
            }
            SmartCutsTitleEditor.IsVisible = false;
            _selectedSmartCut = review.RangeIndexAt(boundary == _selectedSmartCut ? review.Ranges[boundary].Start : review.Ranges[boundary - 1].End);
            _draggedSmartCutBoundary = boundary;
            // Keeps the grabbed point's distance from the boundary. Pressing at x=203 on a
            // boundary at x=200 gives an offset of 3, so moving to 250 puts the boundary at 247.
            _smartCutDragOffset = point.X - SmartCutsRanges.ToX(review.Boundaries[boundary]);
            // Reset so the release can always await this, even when no pause starts because the
            // player is busy.
            _smartCutDragPause = Task.CompletedTask;
            // Capture keeps moves and the release arriving when the pointer leaves the control.
            e.Pointer.Capture(SmartCutsRanges);
            if (_smartCutsPlayerBusy) return;
            // Stored so the release waits for this pause; otherwise its own move would find the
            // player busy and return.
            _smartCutDragPause = MoveSmartCutsPlayerAsync(review, _smartCutsPosition, false);
            await _smartCutDragPause;
        }

        /// <summary>
        /// Boundary i lies between ranges i-1 and i. Only the selected range's inner edges can be
        /// grabbed within 7 px, and ties go to the left edge.
        /// </summary>
        int GetSmartCutBoundary(SmartCutsReview review, double x)
        {
            var range = review.Ranges[_selectedSmartCut];
            var left = _selectedSmartCut > 0 ? Math.Abs(x - SmartCutsRanges.ToX(range.Start)) : double.PositiveInfinity;
            var right = _selectedSmartCut + 1 < review.Ranges.Count ? Math.Abs(x - SmartCutsRanges.ToX(range.End)) : double.PositiveInfinity;
            if (Math.Min(left, right) > 7) return -1;
            return left <= right ? _selectedSmartCut : _selectedSmartCut + 1;
        }

        Task InspectSmartCutAtAsync(TimeSpan sourceTime)
        {
            if (_smartCutsReview is not { } review) return Task.CompletedTask;
            return InspectSmartCutAsync(review.RangeIndexAt(sourceTime), sourceTime);
        }

        void OnSmartCutsRangeMoved(object? sender, PointerEventArgs e)
        {
            if (_smartCutsReview is not { } review) return;
            var x = e.GetPosition(SmartCutsRanges).X;
            if (_draggedSmartCutBoundary < 0)
            {
                SmartCutsRanges.Cursor = GetSmartCutBoundary(review, x) >= 0 ? TrimCursor : RangeCursor;
                return;
            }
            var sourceTime = SmartCutsRanges.ToSourceTime(x - _smartCutDragOffset);
            // The playhead follows the time MoveBoundary returns, not the raw pointer time.
            UpdateSmartCutsPlayhead(review.MoveBoundary(_draggedSmartCutBoundary, sourceTime));
            RefreshSmartCutsReview();
        }

        async void OnSmartCutsRangeReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_draggedSmartCutBoundary < 0 || _smartCutsReview is not { } review) return;
            var sourceTime = _smartCutsPosition;
            // Cleared before awaiting so playback updates and playhead selection resume.
            _draggedSmartCutBoundary = -1;
            e.Pointer.Capture(null);
            e.Handled = true;
            await _smartCutDragPause;
            await MoveSmartCutsPlayerAsync(review, sourceTime, false);
            if (_smartCutsReview == review) RestartClipTitles();
        }

        void OnSmartCutsRangeCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            // Losing capture ends the drag without the final seek done on release.
            if (_draggedSmartCutBoundary >= 0) { _draggedSmartCutBoundary = -1; RestartClipTitles(); }
        }

#if LEGACY_PENDING_EFFECTS
        // Older Cancel/Apply handlers of the pending-effect editing model (TransitionHandler,
        // AppHelper.Cut/Deselect), which is not in the tree. The Cancel and Apply buttons use
        // OnSmartCutsHideRequested and OnSmartCutsChanged (Timeline.SmartCuts.cs), which apply the
        // review through TimelineViewModel.ApplyStoryPlan.
        async void OnCancelSmartCuts(object? sender, RoutedEventArgs e)
        {
            if (_smartCutsReview is not { } review) return;
            // Cleared first so any in-flight player move sees the review as no longer current.
            _smartCutsReview = null;
            if (TopLevel.GetTopLevel(this) is MainWindow window)
                window.HideStoryTreatment();
            UpdateTransitionVisibility();
            if (App.ViewModel?.MediaElement is { } player && Equals(player.Source, _smartCutsSource))
            {
                if (System.OperatingSystem.IsWindows() || System.OperatingSystem.IsMacOS()) player.SetAudioPlaybackRanges(null);
                player.SpeedRatio = 1;
                await player.Seek(review.AnchorSourceTime); if (_smartCutsWasPlaying) await player.Play();
            }
        }

        async void OnApplySmartCuts(object? sender, RoutedEventArgs e)
        {
            if (_smartCutsReview is not { } review) return;
            var previewPlan = _smartCutsReview.PreviewPlan;
            // Captured before any await. In preview the current playhead is kept; otherwise
            // playback returns to the original anchor.
            TimeSpan? sourceAnchor = _previewSmartCuts ? _smartCutsPosition : review.AnchorSourceTime;
            var appliedTransition = Transition;
            _applyingSmartCuts = true; RefreshSmartCutsReview();
            try
            {
                await Cut();
                // Continues only if Cut left a Cut effect starting at 0 and this review is still
                // active; the finally block still ends the review.
                if (_smartCutsReview != review || TransitionHandler.pendingEffects?.Type != EffectType.Cut
                    || TransitionHandler.pendingEffects.SourceStart != 0)
                    return;
                if (appliedTransition is { } transition
                    && !TransitionHandler.pendingEffects.ApplyTransition(transition)) return;
                TransitionHandler.pendingEffects.StorySegmentsJson =
                    StorySegment.SerializeList(previewPlan.Segments);
                TransitionHandler.pendingEffects.ApplyStoryPresentation(
                    previewPlan.Treatment.ShowGeneratedTitles,
                    previewPlan.Treatment.PersistsHighlightCaption);
                TransitionHandler.pendingEffects.ApplyTelemetryTreatment(
                    previewPlan.TelemetryTreatment, previewPlan.Jumps);
                // Jumps longer than the budget become "m:ss.f-m:ss.f" text, e.g. 12.0–95.5 s gives
                // "0:12.0-1:35.5".
                var cappedSkips = previewPlan.Jumps
                    .Where(jump => jump.Duration > MediaElement.PlaybackCutJumpBudget)
                    .Select(jump => $"{FormatSmartCutTime(TimeSpan.FromSeconds(jump.SourceStart))}-{FormatSmartCutTime(TimeSpan.FromSeconds(jump.SourceEnd))}");
                if (!TransitionHandler.pendingEffects.ApplyPlaybackCutPresentation(cappedSkips))
                {
                    // If the presentation is refused, the story segments written above are removed
                    // from the pending effect.
                    TransitionHandler.pendingEffects.StorySegmentsJson = "";
                    return;
                }
                await Deselect();
                if (sourceAnchor is { } newAnchor && App.ViewModel?.MediaElement is { } player)
                await player.Seek(previewPlan.SourceToPreviewTime(newAnchor));
                RestartClipTitles();
            }
            finally
            {
                // The review ends whether the apply succeeded, aborted or threw, unless another
                // review has replaced it.
                _applyingSmartCuts = false; if (_smartCutsReview == review) { _smartCutsReview = null; if (TopLevel.GetTopLevel(this) is MainWindow window) window.HideStoryTreatment(); UpdateTransitionVisibility(); }
            }
        }

#endif

        void UpdateTransitionMarkers()
        {
            TransitionMarkers.Children.Clear();
            TransitionBands.Children.Clear();
            if (ViewModel is not { PixelsPerSecond: > 0 } timeline)
            {
                UpdateTransitionVisibility();
                return;
            }

            foreach (var cut in timeline.CutBoundaries)
            {
                var x = cut.Time.TotalSeconds * timeline.PixelsPerSecond;
                var transition = cut.Transition;
                if (transition != null)
                {
                    // Width is the shortest of 1.5 s, the transition length and the cut's maximum
                    // length, at least 2 px. A 2 s transition limited to 1 s at 50 px/s gives a 50
                    // px band centred on the cut.
                    var bandWidth = Math.Max(2, Math.Min(Math.Min(1.5, transition.Seconds), cut.MaximumLength.TotalSeconds) * timeline.PixelsPerSecond);
                    var band = new Avalonia.Controls.Border
                    {
                        Width = bandWidth, Height = 46, CornerRadius = new CornerRadius(3),
                        Background = new Avalonia.Media.SolidColorBrush(Color.FromArgb(90, 164, 201, 249)),
                        BorderBrush = new Avalonia.Media.SolidColorBrush(Color.FromArgb(180, 164, 201, 249)),
                        BorderThickness = new Thickness(1), IsHitTestVisible = false
                    };
                    Canvas.SetLeft(band, x - bandWidth / 2);
                    TransitionBands.Children.Add(band);
                }

                var marker = new Button { Height = 22, Padding = new Thickness(0),
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
                if (transition is not null)
                {
                    marker.Width = 22; marker.Background = Avalonia.Media.Brush.Parse("#496793");
                    marker.Content = new PathIcon { Width = 13, Height = 13,
                        Data = Avalonia.Media.StreamGeometry.Parse("M 1,2 L 6.5,6.5 L 1,11 Z M 12,2 L 6.5,6.5 L 12,11 Z") };
                    var name = CutTransition.Name(transition.Kind);
                    ToolTip.SetTip(marker, name);
                    AutomationProperties.SetName(marker, name);
                    marker.Click += (_, _) => CreateTransitionMenu(timeline, cut).ShowAt(marker);
                    Canvas.SetLeft(marker, x - marker.Width / 2);
                }
                else ConfigurePlainCutMarker(marker, x, timeline.TotalDuration.TotalSeconds * timeline.PixelsPerSecond, timeline, cut);
                TransitionMarkers.Children.Add(marker);
            }
            UpdateTransitionVisibility();
        }

        void UpdateTransitionVisibility()
        {
            // Markers are hidden during a Smart Cuts review or when there are none, and bands
            // follow the markers.
            TransitionMarkers.IsVisible = !IsReviewingSmartCuts && TransitionMarkers.Children.Count > 0;
            TransitionBands.IsVisible = TransitionMarkers.IsVisible;
        }
    }
}
