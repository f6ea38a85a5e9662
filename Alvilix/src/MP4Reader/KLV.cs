namespace Alvilix.MP4Reader;

/// <summary>
/// One GPS sample, from the camera's GPMF track or from a GPX file.
/// </summary>
public sealed class KLV
{
    /// <summary>UTC time of the fix; null when the source gave none.</summary>
    public DateTime? Time { get; set; }
    /// <summary>Seconds into the video; null for samples not read from a video.</summary>
    public double? MediaTime { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
    /// <summary>Metres.</summary>
    public double Alt { get; set; }
    /// <summary>False when the source gave no altitude (a GPX point without ele); Alt is then 0.</summary>
    public bool HasElevation { get; set; } = true;
    /// <summary>2D speed in km/h.</summary>
    public double GroundSpeed { get; set; }
    /// <summary>Dilution of precision times 100, as GPMF's GPSP stores it (under 500 is good).</summary>
    public double HDOP { get; set; }
    /// <summary>The GPX fix names: none, 2d, 3d, dgps, pps; null when unknown.</summary>
    public string GPSFix { get; set; }
    /// <summary>The first sample of a track segment; gaps are never bridged across it.</summary>
    public bool StartsGpsSegment { get; set; }
}
