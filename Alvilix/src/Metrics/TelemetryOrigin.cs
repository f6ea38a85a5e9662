namespace Alvilix.Metrics;

/// <summary>
/// Where a video's GPS track came from. The sidecar JSON stores these names (and the gallery item
/// their numbers), so names and order are a file format: add new ones at the end.
/// </summary>
public enum TelemetryOrigin
{
    None,
    Embedded,
    GoPro,
    Dji,
    DjiEnhanced,
    Gpx,
    Fit,
    Strava,
    ImportedGpx,
    FitImport,
    StravaImport,
    DerivedFromSpeed,
    DerivedFromGpsPath,
    ExtractedFromVideo,
    Bundled,
    Archive,
    Imported,
}
