/*
 * Wraps a TelemetryHighlight for display on the timeline. It passes through its label, description
 * and source time, and maps its Kind to a fixed hex color. The owner calls UpdatePosition to turn
 * the marker's timeline time into a left margin and to set its visibility.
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
    /// Any kind not listed here, including ones added to the enum later, renders white.
    /// </summary>
    public string Color => Highlight.Kind switch
    {
        TelemetryHighlightKind.Stillness => "#F5C542",
        TelemetryHighlightKind.Returned => "#36C98F",
        TelemetryHighlightKind.Impact => "#F06060",
        TelemetryHighlightKind.Altitude => "#9B7BF5",
        TelemetryHighlightKind.Speed => "#5B8FF9",
        TelemetryHighlightKind.Track => "#B2BAC6",
        TelemetryHighlightKind.Motion => "#F28C45",
        _ => "#FFFFFF",
    };

    /// <summary>
    /// Only the left component is ever non-zero; the private setter leaves UpdatePosition as the
    /// only way to move the marker.
    /// </summary>
    public Thickness MarkerMargin
    {
        get => _markerMargin;
        private set => this.RaiseAndSetIfChanged(ref _markerMargin, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        private set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    public void UpdatePosition(double timelineSeconds, double pixelsPerSecond, bool isVisible)
    {
        // Example: 10 s at 50 px/s gives 500 - 4 = 496 px. The clamp keeps a marker near 0 s at 0
        // px instead of a negative margin.
        MarkerMargin = new Thickness(
            Math.Max(0d, timelineSeconds * pixelsPerSecond - 4d),
            0d,
            0d,
            0d);
        // The caller decides visibility; RaiseAndSetIfChanged notifies only when the value
        // actually changes.
        IsVisible = isVisible;
    }
}
