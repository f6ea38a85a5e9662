/*
 * Carries the settings for drawing one widget frame, each with a default, so callers set only what
 * differs. Plot takes the same point-pair shape that SpeedChartTimeline.Build produces.
 */
namespace JalneTro.Rendering;

/// <summary>
/// Value and Roll are nullable, so a frame may carry no reading for either.
/// </summary>
public record WidgetFrame(
    string Kind = "Speedometer",
    string Style = "Glass",
    string Units = "KM/H",
    string Color = "#FFFFFF",
    double? Value = 0,
    double Min = 0,
    double Max = 100,
    double Width = 200,
    double Height = 200,
    double StartAngle = 100,
    double SweepAngle = 260,
    double TickOffset = 0,
    double LabelOffset = 0,
    double AltimeterTrackWidth = 18,
    double? Roll = null,

    double[][]? Plot = null,
    double[]? Marker = null,
    double[]? ChartCuts = null,
    string? ChartBackground = null,
    bool PlotInPixels = false,

    double ImageWidth = 0,
    double ImageHeight = 0,
    double ImageOpacity = 1,
    string? Background = null,
    string? Accent = null,
    int RouteCompletedPoints = 0,
    bool HasCircleBasemap = false);
