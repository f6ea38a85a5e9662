using System.Globalization;
using System.Xml.Linq;

namespace Alvilix.MP4Reader;

/// <summary>
/// Reads the timed track points of a GPX file (any GPX version, any namespace). Speeds are km/h,
/// distances metres; a point without a speed gets the speed of its distance and time.
/// </summary>
public sealed class GpxParser
{
    private readonly List<KLV> points = [];

    /// <param name="readEmbeddedSpeed">Also collect the camera's own speed samples on the video's time line.</param>
    /// <param name="fallbackTelemetryProvider">The video's embedded telemetry, asked for only when the file
    /// has no timed points, or when embedded speed is wanted and the file carries no video times.</param>
    public GpxParser(string path, bool readEmbeddedSpeed = false, Func<IReadOnlyList<KLV>> fallbackTelemetryProvider = null)
    {
        // Points whose speed the source recorded, as opposed to derived here.
        var recorded = new HashSet<KLV>();
        if (File.Exists(path)) Read(path, recorded);
        IReadOnlyList<KLV> fallback = null;
        if (points.Count == 0 && fallbackTelemetryProvider != null)
        {
            fallback = fallbackTelemetryProvider() ?? [];
            points.AddRange(fallback);
            recorded.UnionWith(fallback);
        }
        DeriveSpeeds(recorded);
        if (readEmbeddedSpeed)
            EmbeddedSpeedSamples = SpeedSamples(points, recorded)
                ?? (fallback == null && fallbackTelemetryProvider?.Invoke() is { } embedded ? SpeedSamples(embedded, null) : null)
                ?? [];
    }

    /// <summary>Video seconds and km/h, in time order; empty unless every sample has a rising video time.</summary>
    public (double Time, double Speed)[] EmbeddedSpeedSamples { get; } = [];

    public List<KLV> GetTelemetryData() => points;

    public double GetMaxAltitude() => points.Count == 0 ? 0 : points.Max(point => point.Alt);

    public double GetMinAltitude() => points.Count == 0 ? 0 : points.Min(point => point.Alt);

    public double GetMaxSpeed() => points.Count == 0 ? 0 : points.Max(point => point.GroundSpeed);

    /// <summary>Metres along each segment; the jump between segments is not counted.</summary>
    public double GetTotalDinstance() =>
        points.Zip(points.Skip(1)).Where(pair => !pair.Second.StartsGpsSegment).Sum(pair => Distance(pair.First, pair.Second));

    private void Read(string path, HashSet<KLV> recorded)
    {
        XElement segment = null;
        foreach (var element in XDocument.Load(path).Descendants().Where(element => element.Name.LocalName == "trkpt"))
        {
            string Value(string name) => element.Descendants().FirstOrDefault(child => child.Name.LocalName == name)?.Value.Trim();
            double? Number(string name) => double.TryParse(Value(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
            double? Attribute(string name) => double.TryParse((string)element.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
            // Only points with a position and a readable time are usable.
            if (Attribute("lat") is not { } lat || Attribute("lon") is not { } lon
                || !DateTime.TryParse(Value("time"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time))
                continue;
            var point = new KLV
            {
                Lat = lat,
                Lon = lon,
                Alt = Number("ele") ?? 0,
                HasElevation = Number("ele") != null,
                Time = time,
                MediaTime = Number("mediaTime"),
                // GPX speed is m/s; hdop is kept as DOP times 100, the camera's unit.
                GroundSpeed = Number("speed") * 3.6 ?? 0,
                HDOP = Number("hdop") * 100 ?? 0,
                GPSFix = Value("fix"),
                StartsGpsSegment = element.Parent != segment,
            };
            segment = element.Parent;
            if (Number("speed") != null) recorded.Add(point);
            points.Add(point);
        }
    }

    private void DeriveSpeeds(HashSet<KLV> recorded)
    {
        for (var index = 0; index < points.Count; index++)
        {
            if (recorded.Contains(points[index])) continue;
            // From the previous point of the segment, or for a segment's first point, to the next one.
            var (from, to) = !points[index].StartsGpsSegment && index > 0 ? (index - 1, index)
                : index + 1 < points.Count && !points[index + 1].StartsGpsSegment ? (index, index + 1) : (index, index);
            var seconds = (points[to].Time - points[from].Time)?.TotalSeconds;
            points[index].GroundSpeed = seconds > 0 ? Distance(points[from], points[to]) / seconds.Value * 3.6 : 0;
        }
    }

    private static (double Time, double Speed)[] SpeedSamples(IReadOnlyList<KLV> samples, HashSet<KLV> recorded)
    {
        if (samples.Count == 0 || samples.Any(point => point.MediaTime is not { } time || !double.IsFinite(time))
            || samples.Zip(samples.Skip(1)).Any(pair => pair.First.MediaTime >= pair.Second.MediaTime))
            return null;
        return [.. samples.Where(point => recorded == null || recorded.Contains(point))
            .Select(point => (point.MediaTime!.Value, point.GroundSpeed))];
    }

    /// <summary>Great-circle distance in metres (haversine, mean Earth radius).</summary>
    private static double Distance(KLV from, KLV to)
    {
        var deltaLat = (to.Lat - from.Lat) * Math.PI / 180;
        var deltaLon = (to.Lon - from.Lon) * Math.PI / 180;
        var a = Math.Pow(Math.Sin(deltaLat / 2), 2)
            + Math.Cos(from.Lat * Math.PI / 180) * Math.Cos(to.Lat * Math.PI / 180) * Math.Pow(Math.Sin(deltaLon / 2), 2);
        return 2 * 6371000 * Math.Asin(Math.Sqrt(Math.Min(1, a)));
    }
}
