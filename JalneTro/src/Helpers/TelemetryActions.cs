using Alvilix.MP4Reader;

namespace JalneTro.Helpers;

/// <summary>Decisions the main window takes on the loaded telemetry.</summary>
internal static class TelemetryActions
{
    /// <summary>Below 5 km/h camera speed is noise (the GPMF reader's threshold too).</summary>
    private const double MovingKmh = 5;
    private const double MinimumTravelSeconds = 3;

    /// <summary>
    /// True when the camera's own samples show it travelling, moving at MovingKmh or more over at
    /// least MinimumTravelSeconds, even without a usable GPS fix: a GPX or FIT track of the trip
    /// is then worth suggesting. Null or empty telemetry gives false.
    /// </summary>
    internal static bool HasUsefulEmbeddedTravelEvidence(IReadOnlyList<KLV>? points)
    {
        var moving = points?.Where(point => point.Time.HasValue && double.IsFinite(point.GroundSpeed) && point.GroundSpeed >= MovingKmh)
            .Select(point => point.Time!.Value).ToArray() ?? [];
        return moving.Length >= 2 && (moving.Max() - moving.Min()).TotalSeconds >= MinimumTravelSeconds;
    }
}
