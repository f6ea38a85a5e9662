namespace JalneTro.Rendering;

/// <summary>Widget state, flattened.</summary>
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
    double AltimeterTrackWidth = 18);
