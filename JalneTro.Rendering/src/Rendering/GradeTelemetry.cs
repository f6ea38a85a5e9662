/*
 * Estimates road grade in percent for each sample from timed GPS positions and altitudes. One pass
 * sums haversine distance and numbers unbroken runs. A second pass slides a window of about ±3
 * seconds within one run and divides the altitude change by the distance covered. Samples stay
 * null when they lack a valid position, enough distance or a plausible grade.
 */
namespace JalneTro.Rendering;

public sealed record GradeSample(double Time, double Altitude, double? Latitude, double? Longitude);

public static class GradeTelemetry
{
    /// <summary>
    /// Twice Earth's mean radius in meters, so Distance needs no factor of two.
    /// </summary>
    private const double EarthRadius = 12742000d;

    public static double?[] Calculate(GradeSample[] points)
    {
        var result = new double?[points.Length];
        var distance = new double[points.Length];
        var breaks = new int[points.Length];
        for (var i = 1; i < points.Length; i++)
        {
            var previous = points[i - 1];
            var current = points[i];
            var elapsed = current.Time - previous.Time;
            var meters = Valid(previous) && Valid(current) && elapsed > 0 && elapsed <= 8 ? Distance(previous, current) : double.NaN;
            // A step is rejected when it is unmeasurable or implies more than 100 m/s.
            var bad = !double.IsFinite(meters) || meters > 100 * elapsed;
            // Each rejected step starts a new run, and equal counts mean the same run.
            breaks[i] = breaks[i - 1] + (bad ? 1 : 0);
            distance[i] = bad ? 0 : distance[i - 1] + meters;
        }

        int left = 0, right = 0;
        for (var i = 0; i < points.Length; i++)
        {
            if (!Valid(points[i])) continue;
            var time = points[i].Time;
            while (left < i && (breaks[left] != breaks[i] || points[left].Time < time - 3)) left++;
            right = Math.Max(right, i);
            while (right + 1 < points.Length && breaks[right + 1] == breaks[i] && points[right + 1].Time <= time + 3) right++;
            // Both ends lie in one run, so the distance difference is the path length.
            var run = distance[right] - distance[left];
            if (run < 12) continue;
            // For example, a 3 m rise over 50 m gives 6.0.
            var grade = 100d * (points[right].Altitude - points[left].Altitude) / run;
            if (Math.Abs(grade) <= 60) result[i] = Math.Round(grade, 1, MidpointRounding.AwayFromZero);
        }
        return result;
    }

    private static bool Valid(GradeSample point) =>
        double.IsFinite(point.Time) && double.IsFinite(point.Altitude) &&
        point.Latitude is >= -90 and <= 90 && point.Longitude is >= -180 and <= 180;

    private static double Distance(GradeSample a, GradeSample b)
    {
        var lat1 = a.Latitude!.Value * Math.PI / 180;
        var lat2 = b.Latitude!.Value * Math.PI / 180;
        var dLat = Math.Sin((lat2 - lat1) / 2);
        var dLon = Math.Sin((b.Longitude!.Value - a.Longitude!.Value) * Math.PI / 180 / 2);
        var h = dLat * dLat + Math.Cos(lat1) * Math.Cos(lat2) * dLon * dLon;
        return EarthRadius * Math.Asin(Math.Sqrt(Math.Clamp(h, 0, 1)));
    }
}
