/*
 * Wraps one telemetry highlight for display on a timeline. It passes through the highlight's
 * label, description and source time, and maps its kind to a hex colour. It also holds a left
 * margin and a visibility flag that notify bindings when they change. UpdatePosition receives the
 * timeline seconds, the scale and the visibility from its caller, so the instance itself never
 * converts source time or decides when it is shown.
 */
using System;
using Avalonia;
using ReactiveUI;
using JalneTro.Models;

namespace JalneTro.ViewModels;

public sealed class HighlightMarkerViewModel : ReactiveObject
{
    private Thickness _markerMargin;
    private bool _isVisible;

    public HighlightMarkerViewModel(TelemetryHighlight highlight)
    {
        Highlight = highlight;
    }

    public TelemetryHighlight Highlight { get; }
    public string Label => Highlight.Label;
    public string Description => Highlight.Description;
    public TimeSpan SourceTime => Highlight.SourceTime;
    /// <summary>
    /// Any kind not listed falls back to white.
    /// </summary>
    public string Color => Highlight.Kind switch
    {
        TelemetryHighlightKind.MaximumSpeed => "#F5C542",
        TelemetryHighlightKind.Acceleration => "#36C98F",
        TelemetryHighlightKind.Braking => "#F06060",
        TelemetryHighlightKind.Climb => "#9B7BF5",
        TelemetryHighlightKind.Descent => "#5B8FF9",
        TelemetryHighlightKind.Stop => "#B2BAC6",
        TelemetryHighlightKind.TelemetryGap => "#F28C45",
        _ => "#FFFFFF"
    };

    public Thickness MarkerMargin
    {
        get => _markerMargin;
        // RaiseAndSetIfChanged notifies only when the value actually differs, so repeated updates
        // to the same position raise nothing.
        private set => this.RaiseAndSetIfChanged(ref _markerMargin, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        private set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    public void UpdatePosition(double timelineSeconds, double pixelsPerSecond, bool isVisible)
    {
        // Shifted 4 px left so the marker centres on its time, clamped at 0; e.g. 2.5 s at 40 px/s
        // gives a left margin of 96.
        MarkerMargin = new Thickness(Math.Max(0, timelineSeconds * pixelsPerSecond - 4), 0, 0, 0);
        // The margin is still recomputed while hidden, so the marker is already in place when it
        // becomes visible again.
        IsVisible = isVisible;
    }
}
