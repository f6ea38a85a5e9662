/*
 * Parses a subtitle-style flight log into timed DroneSample records, one per kept timestamped cue,
 * from the name: value fields and attitude or climb text before the next cue. Read thins and
 * filters cues, derives ground speed from consecutive coordinates and keeps altitudes in lists
 * parallel to the samples. FillMissingVerticalSpeeds then uses those lists to estimate missing
 * climb rates.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalneTro.Rendering;

public sealed record DroneSample(double Time, double Speed, double Altitude,
    double? Latitude, double? Longitude, bool HasElevation, double? VerticalSpeed, double? AircraftPitch, double? AircraftRoll);
public static partial class DroneSrt
{
    /// <summary>
    /// Matches a cue start such as "00:01:02,500 --&gt;", which Read turns into 60 + 2 + 0.5 = 62.5
    /// s.
    /// </summary>
    [GeneratedRegex(@"^(\d{2,}):([0-5]\d):([0-5]\d)[,.](\d{3})\s+-->", RegexOptions.Multiline)]
    private static partial Regex Cue();
    [GeneratedRegex(@"(?<![\w.])([a-z_]+)\s*:\s*([-+]?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex Field();
    [GeneratedRegex(@"(?<!\w)F\.PRY\s*\(\s*([-+]?\d+(?:\.\d+)?)°?\s*,\s*([-+]?\d+(?:\.\d+)?)°?\s*,", RegexOptions.IgnoreCase)]
    private static partial Regex AircraftAttitude();
    [GeneratedRegex(@"(?<!\w)V\.S\s*([-+]?\d+(?:\.\d+)?)\s*m/s", RegexOptions.IgnoreCase)]
    private static partial Regex RecordedClimb();
    public static DroneSample[]? Read(string path)
    {
        using var reader = new StreamReader(path);
        int first;
        // Leading whitespace is skipped one character at a time. A first visible '<' makes Read
        // return null, and any other first character is put back in front of the rest.
        do first = reader.Read(); while (first is >= 0 && char.IsWhiteSpace((char)first)); if (first == '<') return null;
        var text = (first < 0 ? "" : ((char)first).ToString()) + reader.ReadToEnd();
        var cues = Cue().Matches(text);
        var samples = new List<DroneSample>();
        var rise = new List<double?>();
        var absolute = new List<double?>();
        for (var i = 0; i < cues.Count; i++)
        {
            var cue = cues[i];
            var time = Parse(cue.Groups[1].Value) * 3600 + Parse(cue.Groups[2].Value) * 60 + Parse(cue.Groups[3].Value) + Parse(cue.Groups[4].Value) / 1000;
            // Cues less than 0.099 s after the last kept sample, or before it, are dropped, so the
            // speed divisor is always positive.
            if (!double.IsFinite(time) || samples.Count > 0 && time - samples[^1].Time < .099) continue;
            var end = i + 1 < cues.Count ? cues[i + 1].Index : text.Length;
            var body = text[(cue.Index + cue.Length)..end];
            Dictionary<string, double> fields = new(StringComparer.OrdinalIgnoreCase);
            // A repeated name keeps its last value, and Get treats a value beyond its limit as
            // absent.
            foreach (Match field in Field().Matches(body)) fields[field.Groups[1].Value] = Parse(field.Groups[2].Value);
            double? Get(string key, double limit) => fields.TryGetValue(key, out var value) && double.Abs(value) <= limit ? value : null;
            var above = Get("rel_alt", 20000);
            var sea = Get("abs_alt", 20000);
            var attitude = AircraftAttitude().Match(body);
            var climb = RecordedClimb().Match(body);
            var aircraftPitch = Get("aircraft_pitch", 90) ?? (attitude.Success ? Parse(attitude.Groups[1].Value) : null);
            var aircraftRoll = Get("aircraft_roll", 180) ?? (attitude.Success ? Parse(attitude.Groups[2].Value) : null);
            var vertical = Get("vertical_speed", 100) ?? (climb.Success ? Parse(climb.Groups[1].Value) : null);
            // A cue is kept only with attitude or climb text, both pitch and roll fields, or
            // rel_alt alongside a FrameCnt or SrtCnt counter.
            if (!attitude.Success && !climb.Success && (aircraftPitch is null || aircraftRoll is null) &&
                (above is null || !fields.ContainsKey("FrameCnt") && !fields.ContainsKey("SrtCnt"))) continue;
            if (above is null && sea is null && aircraftPitch is null && vertical is null) continue;
            var latitude = Get("latitude", 90);
            var longitude = Get("longitude", 180);
            var speed = 0.0;
            // Speed stays 0 unless both samples have coordinates. Otherwise a flat-earth distance
            // becomes km/h, with the longitude step wrapped into ±180° and scaled by the cosine of
            // the mean latitude: 0.0001° of latitude in 1 s is about 11.1 m, so about 40 km/h.
            if (samples.LastOrDefault() is { Latitude: { } lat, Longitude: { } lon } && latitude is { } la && longitude is { } lo)
            {
                var a = (la - lat) * double.Pi / 180;
                var b = Math.IEEERemainder(lo - lon, 360) * double.Pi / 180 * Math.Cos((la + lat) * double.Pi / 360);
                speed = Math.Sqrt(a * a + b * b) * 6_371_000 * 3.6 / (time - samples[^1].Time);
            }
            rise.Add(above);
            absolute.Add(sea);
            // Altitude prefers abs_alt over rel_alt and falls back to 0 with HasElevation false.
            // The F.PRY and V.S fallbacks bypassed Get's limits, so they are range-checked here.
            samples.Add(new(time, speed, sea ?? above ?? 0, latitude, longitude, sea is not null || above is not null,
                vertical is { } vertical0 && Math.Abs(vertical0) <= 100 ? vertical0 : null,
                aircraftPitch is { } pitch && Math.Abs(pitch) <= 90 ? pitch : null,
                aircraftRoll is { } roll && Math.Abs(roll) <= 180 ? roll : null));
            if (samples.Count > 10_000) throw new ArgumentException("Use a shorter drone telemetry recording.");
        }
        if (samples.Count < 2) throw new ArgumentException("No supported flight telemetry was found. Try a DJI SRT with altitude or aircraft attitude.");
        FillMissingVerticalSpeeds(samples, rise, absolute);
        return [.. samples];
    }
    /// <summary>
    /// Estimates a climb rate for each sample that lacks one, using the samples within 0.75 s
    /// either side: the altitude change between the window's ends, relative altitude first, divided
    /// by its span. For example, rel_alt 50 at 9.3 s and 57 at 10.7 s gives 5 m/s. Spans under 0.2
    /// s and rates over 100 m/s leave it empty.
    /// </summary>
    private static void FillMissingVerticalSpeeds(List<DroneSample> points, List<double?> relative, List<double?> absolute)
    {
        for (int left = 0, right = 0, center = 0; center < points.Count; center++)
        {
            while (left < center && points[center].Time - points[left].Time > .75) left++;
            right = Math.Max(center, right);
            while (right + 1 < points.Count && points[right + 1].Time - points[center].Time <= .75) right++;
            var interval = points[right].Time - points[left].Time;
            if (points[center].VerticalSpeed is null && interval >= .2)
            {
                double? rise = relative[right] is { } higher && relative[left] is { } lower ? higher - lower :
                    absolute[right] is { } highAbsolute && absolute[left] is { } lowAbsolute ? highAbsolute - lowAbsolute : null;
                if (rise is { } fromAltitude && Math.Abs(fromAltitude / interval) <= 100) points[center] = points[center] with { VerticalSpeed = fromAltitude / interval };
            }
        }
    }
    /// <summary>
    /// Uses the invariant culture so a '.' decimal parses the same under any locale.
    /// </summary>
    private static double Parse(string value) => double.Parse(value, CultureInfo.InvariantCulture);
}
