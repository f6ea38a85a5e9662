using Alvilix.MP4Reader;
using JalneTro.Storytelling;

namespace JalneTro.Helpers;

/// <summary>
/// Turns a recording's KLV telemetry into the storytelling library's samples.
/// </summary>
internal static class TelemetryStoryAdapter
{
    /// <summary>
    /// Points without a time are dropped; times count from the first timed point. GroundSpeed is
    /// km/h and Alt metres.
    /// </summary>
    public static IReadOnlyList<TelemetrySample>? Convert(IReadOnlyList<KLV>? telemetry)
    {
        if (telemetry is null)
            return null;
        var timed = telemetry.Where(point => point.Time.HasValue).ToList();
        if (timed.Count == 0)
            return Array.Empty<TelemetrySample>();
        var origin = timed.Min(point => point.Time!.Value);
        return timed.Select(point => new TelemetrySample(point.Time!.Value - origin, point.GroundSpeed, point.Alt)).ToList();
    }
}
