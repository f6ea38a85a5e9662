using System.Globalization;
using System.Xml.Linq;

namespace Alvilix.MP4Reader;

public enum ExportFormat
{
    GPX,
}

public static class Export
{
    internal static readonly XNamespace Gpx = "http://www.topografix.com/GPX/1/1";
    /// <summary>Holds the sample's video time, so playback can follow the media clock.</summary>
    internal static readonly XNamespace Extension = "urn:alvilix:telemetry";

    /// <summary>
    /// Writes the samples read by <see cref="MP4MetadataReader.ProcessGPMFTelemetry"/> as GPX 1.1.
    /// Returns false, writing nothing, when the video has no GPS samples.
    /// </summary>
    public static bool ExportToFile(MP4MetadataReader reader, string path, ExportFormat format)
    {
        var points = reader.Telemetry;
        if (format != ExportFormat.GPX || points.Count == 0) return false;
        var track = new XElement(Gpx + "trk");
        XElement segment = null;
        foreach (var point in points)
        {
            if (segment == null || point.StartsGpsSegment) track.Add(segment = new XElement(Gpx + "trkseg"));
            // Speed in m/s after the time, as the other GPX writers here place it; hdop is the plain DOP.
            segment.Add(new XElement(Gpx + "trkpt",
                new XAttribute("lat", Text(point.Lat)),
                new XAttribute("lon", Text(point.Lon)),
                new XElement(Gpx + "ele", Text(point.Alt)),
                point.Time is { } time ? new XElement(Gpx + "time", time.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)) : null,
                new XElement(Gpx + "speed", Text(point.GroundSpeed / 3.6)),
                string.IsNullOrEmpty(point.GPSFix) ? null : new XElement(Gpx + "fix", point.GPSFix),
                new XElement(Gpx + "hdop", Text(point.HDOP / 100)),
                point.MediaTime is { } media ? new XElement(Gpx + "extensions", new XElement(Extension + "mediaTime", Text(media))) : null));
        }
        new XDocument(new XElement(Gpx + "gpx",
            new XAttribute("version", "1.1"),
            new XAttribute("creator", "Alvilix"),
            new XAttribute(XNamespace.Xmlns + "alvilix", Extension.NamespaceName),
            track)).Save(path);
        return true;
    }

    private static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
