using JalneTro.Models;

namespace JalneTro.Helpers;

/// <summary>
/// The title a kept clip shows when no generated title arrives, named after its highlight.
/// </summary>
internal static class SmartCutsTitles
{
    internal static string Fallback(TelemetryHighlightKind? kind) => kind switch
    {
        TelemetryHighlightKind.MaximumSpeed => "Top speed",
        TelemetryHighlightKind.Acceleration => "Full throttle",
        TelemetryHighlightKind.Braking => "Hard braking",
        TelemetryHighlightKind.Climb => "The climb",
        TelemetryHighlightKind.Descent => "The descent",
        TelemetryHighlightKind.Stop => "Pulling over",
        _ => "Highlight"
    };
}
