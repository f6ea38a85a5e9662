using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalneTro.Classes;
using JalneTro.Models;
using JalneTro.ViewModels;

namespace JalneTro.Views;

using JalneTro.Helpers;

public partial class Timeline : UserControl
{
    private async void OnSmartCutsChanged(object? sender, RoutedEventArgs? e)
    {
        var player = App.ViewModel?.MediaElement;
        var vm = _vm;
        var review = _smartCutsReview;
        if (vm is null || player is null || review is null ||
            _applyingSmartCuts || _smartCutsPlayerBusy ||
            review.PreviewPlan.Segments.Count == 0)
        {
            return;
        }

        _applyingSmartCuts = true;
        SmartCutsTools.IsEnabled = false;
        try
        {
            if (!await SubscriptionPrompt.RequireAsync(this, "story.adaptive",
                    "Smart Cuts selects and arranges highlights from your footage."))
                return;
            // The subscription prompt awaits user input, so the review or view model may have been
            // replaced meanwhile. Compare against the values captured at entry before touching the
            // timeline.
            if (!IsCurrentReview(review, player) || !ReferenceEquals(_vm, vm))
                return;

            // Make the pending edit concrete before switching timelines. If the
            // review changed while the player was stopping, nothing below runs.
            await player.Pause();
            if (!IsCurrentReview(review, player))
                return;

            if (!vm.ApplyStoryPlan(review.PreviewPlan))
                return;

            CloseSmartCutsReview();
            await vm.RequestSeekAsync(TimeSpan.Zero);
            Focus();

            // Story mode owns Play/Undo/Redo visibility. Refresh through the
            // containing window rather than exposing a duplicate public button
            // API on the timeline.
            (TopLevel.GetTopLevel(this) as MainWindow)?.RefreshButtons();
        }
        finally
        {
            // Runs on every early return too, so the tools are never left disabled or the
            // re-entrancy flag left set.
            _applyingSmartCuts = false;
            SmartCutsTools.IsEnabled = true;
            RefreshSmartCutsReview(true);
        }
    }

    private async void OnSmartCutsHideRequested(object? sender, RoutedEventArgs? e)
    {
        var review = _smartCutsReview;
        if (review is null || _smartCutsPlayerBusy || _applyingSmartCuts)
            return;
        // Previews stop before the player moves back, so the seek is not treated as a preview.
        _previewSmartCuts = false;
        await MoveSmartCutsPlayerAsync(review, _smartCutsPreviousPosition, false);
        // Hiding awaited the player, so close only if no other review opened meanwhile.
        if (ReferenceEquals(review, _smartCutsReview))
        {
            CloseSmartCutsReview();
            Focus();
        }
    }

    // The flat review describes the current mixed Story structure in source
    // time.
    private async Task BeginSmartCutsReviewAsync(StoryPlan plan)
    {
        var player = App.ViewModel?.MediaElement;
        if (_vm is null ||
            player is null ||
            !player.IsSeekable ||
            player.Source is null ||
            plan.SourceDuration <= TimeSpan.Zero ||
            _vm.GetSmartCutsUnavailableReason(out _) is not null)
        {
            return;
        }

        var review = new SmartCutsReview(plan);
        // A Story-built excerpt may label a Story beat. Preserve that label
        // rather than showing a synthetic "Segment n".
        if (_vm.ActiveStoryPlan is { } currentPlan)
            for (var i = 0; i < review.Ranges.Count; i++)
            {
                var range = review.Ranges[i];
                // A Story segment matches only when its source start and end are both exactly
                // equal to the range's.
                var segment = currentPlan.Segments.FirstOrDefault(segment =>
                    segment.SourceStart == range.Start &&
                    segment.SourceEnd == range.End);
                // Only kept ranges take a Story label. Cut ranges keep their default title.
                if (segment is not null && range.Keep)
                    review.SetTitle(i, segment.Label);
            }
        _smartCutsReview = review;
        _vm.SmartCutsReview = review;
        _smartCutsSource = player.Source;
        // Hiding the review seeks back to this position.
        _smartCutsPreviousPosition = player.Position;
        _smartCutsPosition = player.Position;
        // FindIndex gives -1 when no range is kept. Clamping to 0 then selects the first range.
        _selectedSmartCut = Math.Max(0, review.Ranges.ToList()
            .FindIndex(range => range.Keep));
        _previewSmartCuts = review.PreviewPlan.Segments.Count > 0;
        var sourceClip = new ClipViewModel(
            _vm.VideoName ?? "Original video",
            TimeSpan.Zero,
            review.Duration,
            "#24364E")
        {
            SourceDuration = review.Duration,
            SourcePath = player.Source.LocalPath
        };

        SmartCutsSourceClip.DataContext = sourceClip;
        SmartCutsRuler.TotalDuration = review.Duration;
        SetSmartCutsVisible(true);
        // Entering review must reveal the timeline's controls.
        ApplyTimelineCollapsed(false);
        RefreshSmartCutsReview(true);
        SmartCutsRanges.Focus();
        await MoveSmartCutsPlayerAsync(
            review,
            review.Ranges[_selectedSmartCut].Start,
            false);
        // The player move awaits, so titles restart only if this review is still the open one.
        if (ReferenceEquals(_smartCutsReview, review))
            RestartClipTitles();
    }

    private async void OnSmartCutsRangesPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_smartCutsReview is null || _applyingSmartCuts)
            return;

        var point = e.GetCurrentPoint(SmartCutsRanges);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        // Marked handled before the busy check, so a press while the player is busy is swallowed
        // rather than reaching parent controls.
        e.Handled = true;
        if (_smartCutsPlayerBusy)
            return;
        SmartCutsRanges.Focus();

        var x = e.GetPosition(SmartCutsRanges).X;
        // A negative result means x is not close enough to any boundary.
        var boundary = GetSmartCutBoundary(_smartCutsReview, x);

        // Away from a boundary, a click inspects the clip under the pointer
        // instead of starting a drag.
        if (boundary < 0)
        {
            await InspectSmartCutAtAsync(SmartCutsRanges.ToSourceTime(x));
            return;
        }

        // Stop the title worker and ignore previews until this keep/cut
        // change is accepted or dismissed.
        StopClipTitles();
        _previewSmartCuts = false;

        _draggedSmartCutBoundary = boundary;
        var selectedStart = _smartCutsReview.Ranges[boundary].Start;
        // Keeps the grab point's distance from the boundary so the cut does not jump under the
        // pointer. For example, pressing at x = 105 on a boundary drawn at 100 stores an offset of
        // 5.
        _smartCutDragOffset = x - SmartCutsRanges.ToX(selectedStart);

        UpdateSmartCutsPlayhead(selectedStart);
        e.Pointer.Capture(SmartCutsRanges);
        // Capture is immediate; pausing media is not.
        _smartCutDragPause = MoveSmartCutsPlayerAsync(
            _smartCutsReview,
            null,
            false);
    }

#if LEGACY_TRANSITION_MARKER
    // Older transition menu (Fade/Dissolve only) and marker: Timeline.cs holds the full
    // CreateTransitionMenu, and UpdateTransitionMarkers/ConfigurePlainCutMarker draw the markers.
    private static MenuFlyout CreateTransitionMenu(TimelineViewModel vm, TimelineViewModel.CutBoundary cut) {
        var transition = cut.Transition ?? new CutTransition();
        // The editor must also be able to remove an existing Fade/Dissolve.
        var menu = new MenuFlyout { Placement = PlacementMode.Pointer };
        var none = new MenuItem { Header = "None" };
        none.Click += (_, _) => vm.SetCutTransition(cut, null, 0);
        menu.Items.Add(none);
        foreach (var kind in new[] { CutTransitionKind.Fade, CutTransitionKind.Dissolve })
        {
            var item = new MenuItem { Header = kind.Label() };
            // Changing the kind keeps the current duration, or 0.5 s when the cut has none.
            item.Click += (_, _) => vm.SetCutTransition(cut, kind, cut.Transition?.Seconds ?? .5);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        foreach (var seconds in new[] { .25, .5, 1d })
        {
            var item = new MenuItem { Header = $"{seconds:0.##} seconds" };
            // A duration choice keeps the current kind. For a cut without a transition, this is
            // the kind of a default CutTransition.
            item.Click += (_, _) => vm.SetCutTransition(cut, transition.Kind, seconds);
            menu.Items.Add(item);
        }
        return menu;
    }

    // Draws and controls a transition between two clips.
    private void CreateTransitionMarker(TimelineViewModel timeline, TimelineViewModel.CutBoundary cut,
        double x, double trackHeight)
    {
        // Unlike a short boundary marker, Fade/Dissolve needs the full clip
        // height and a generous target.
        const double markerWidth = 16;
        var trackWidth = timeline.TotalTrackWidth;
        var transition = cut.Transition ?? new CutTransition();
        var caption = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#E0253C")),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Width = 82, Height = 24, Margin = new Thickness(-3, 0, 0, 0),
            [ToolTip.TipProperty] = GetTransitionDescription(cut),
            Child = new TextBlock
            {
                Text = $"{transition.Kind.Label()} {transition.Seconds:0.##}s",
                Foreground = Brushes.White, FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        var marker = new Button {
            Width = markerWidth, Height = trackHeight,
            [ToolTip.TipProperty] = caption[ToolTip.TipProperty],
            Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = true,
            [Canvas.LeftProperty] = Math.Clamp(x - markerWidth / 2, 0,
                Math.Max(0, trackWidth - markerWidth)),
            [Canvas.TopProperty] = 0d,
            Content = new Border { Width = 2, Height = trackHeight, Background = Brushes.White }
        };

        ApplyTransitionAccessibility(timeline, cut, marker);
        var pointerOver = false;
        var menuOpen = false;
        void UpdatePresentation()
        {
            var expanded = pointerOver || marker.IsFocused || menuOpen;
            marker.Width = expanded ? 98 : 16;
            marker.Content = expanded ? caption : new Border { Width = 2, Height = trackHeight, Background = Brushes.White };
            marker.ZIndex = expanded ? 1 : 0;
            // Width changes when expanded, so the left edge is recomputed to stay centred on the
            // cut.
            Canvas.SetLeft(marker, Math.Clamp(x - marker.Width / 2, 0,
                Math.Max(0, trackWidth - marker.Width)));
        }

        marker.PointerEntered += (_, _) => { pointerOver = true; UpdatePresentation(); };
        marker.PointerExited += (_, _) => { pointerOver = false; UpdatePresentation(); };
        marker.GotFocus += (_, _) => UpdatePresentation();
        marker.LostFocus += (_, _) => UpdatePresentation();
        marker.Click += (_, _) => {
            // Built on each click so the menu reflects the cut's transition at that moment.
            var menu = CreateTransitionMenu(timeline, cut);
            // The pointer usually leaves the marker while the menu is open. This flag keeps the
            // caption shown until the menu closes.
            menuOpen = true;
            UpdatePresentation();
            menu.Closed += (_, _) => { menuOpen = false; UpdatePresentation(); };
            menu.ShowAt(marker);
        };
        timeline.MarkerLayer.Children.Add(marker);
    }
#endif
}
