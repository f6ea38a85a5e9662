/*
 * Classifies the GPS course inside a clip as Left, Right, Straight or Unknown. The constructor
 * sorts telemetry by time and keeps plausible fixes, storing seconds relative to the first
 * timestamped sample minus syncOffset, with coordinates in radians. Check samples a heading every
 * 0.25 s across the range, trimmed by 0.5 s at each end. HeadingAt finds the stored points nearest
 * 0.5 s before and after each sample time by calling Nearest, a binary search over _times.
 * Headings are unwrapped into continuous runs, and each run's turning is then judged.
 */
using Alvilix.MP4Reader;

namespace JalneTro.Helpers;

internal sealed class ClipTitleGps
{
    private readonly (double Time, double Latitude, double Longitude)[] _points;
    private readonly double[] _times;

    internal ClipTitleGps(IReadOnlyList<KLV>? telemetry, TimeSpan syncOffset)
    {
        var telemetryArray = telemetry?.Where(point => point.Time is not null)
            .OrderBy(point => point.Time).ToArray() ?? [];
        var origin = telemetryArray.FirstOrDefault()?.Time;
        // Only fixes marked empty, 2d or 3d with finite in-range coordinates are kept, and exactly
        // (0, 0) is dropped.
        _points = telemetryArray.Where(point => point.GPSFix is null or "" or "2d" or "3d"
            && double.IsFinite(point.Lat) && Math.Abs(point.Lat) <= 90 && double.IsFinite(point.Lon) && Math.Abs(point.Lon) <= 180 && (point.Lat != 0 || point.Lon != 0))
            .Select(point => ((point.Time!.Value - origin!.Value - syncOffset).TotalSeconds,
                point.Lat * Math.PI / 180, point.Lon * Math.PI / 180)).ToArray();
        _times = _points.Select(point => point.Time).ToArray();
    }

    internal ClipCourse Check(TimeSpan start, TimeSpan end)
    {
        if (_points.Length < 2) return ClipCourse.Unknown;
        var sides = new List<List<(double Time, double Heading)>>();
        for (var time = Math.Max(start.TotalSeconds + 0.5, _times[0]);
            time <= Math.Min(end.TotalSeconds - 0.5, _times[^1]); time += 0.25)
        {
            if (HeadingAt(time) is not { } raw) continue;
            // A gap over 0.4 s, meaning a missing heading at a 0.25 s step, starts a new run.
            if (sides.Count == 0 || time - sides[^1][^1].Time > 0.4) sides.Add([]);
            var side = sides[^1];
            // Unwrapping keeps headings continuous: a previous 170 and a raw -170 give Wrap(-340)
            // = 20, so the stored heading is 190.
            var heading = side.Count == 0 ? raw : side[^1].Heading + Wrap(raw - side[^1].Heading);
            side.Add((time, heading));
        }
        var left = false;
        var right = false;
        var stable = false;
        var anyTurn = false;
        foreach (var side in sides)
        {
            var net = side[^1].Heading - side[0].Heading;
            var minTurn = 0.0;
            var maxTurn = 0.0;
            // Turns are measured between samples 3 to 12 steps apart, which is 0.75 s to 3 s.
            for (var index = 0; index < side.Count; index++)
                for (var other = index + 3; other < side.Count && other <= index + 12; other++)
                {
                    var turn = side[other].Heading - side[index].Heading;
                    minTurn = Math.Min(minTurn, turn);
                    maxTurn = Math.Max(maxTurn, turn);
                }
            // Headings grow clockwise from north, so a left turn is a fall of at least 15 degrees,
            // both net and within some window.
            left |= net <= -15 && minTurn <= -15;
            right |= net >= 15 && maxTurn >= 15;
            anyTurn |= Math.Abs(net) >= 10 || minTurn <= -10 || maxTurn >= 10;
            // For a 10 s clip, a run is stable if it has at least 4 samples spanning 0.75 × 9 =
            // 6.75 s.
            stable |= side.Count >= 4 && side[^1].Time - side[0].Time >= 0.75 * ((end - start).TotalSeconds - 1);
        }
        // Opposite direction reversals belong to different kinds of motion, not a clean course.
        if (left != right) return left ? ClipCourse.Left : ClipCourse.Right;
        // Straight needs a stable run and no run turning 10 degrees or more.
        return stable && !anyTurn ? ClipCourse.Straight : ClipCourse.Unknown;
    }

    private double? HeadingAt(double time)
    {
        var before = Nearest(time - 0.5);
        var after = Nearest(time + 0.5);
        if (before < 0 || after < 0) return null;
        var start = _points[before];
        var end = _points[after];
        // IEEERemainder keeps the longitude difference within ±π across the antimeridian, and the
        // cosine of the mean latitude scales it to east distance.
        var east = Math.IEEERemainder(end.Longitude - start.Longitude, Math.Tau)
            * Math.Cos((start.Latitude + end.Latitude) / 2);
        var north = end.Latitude - start.Latitude;
        // At least 4 m travelled across the one-second window; shorter displacement is treated as noise.
        return Math.Sqrt(east * east + north * north) * 6371000 >= 4
            ? Math.Atan2(east, north) * 180 / Math.PI : null;
    }

    private int Nearest(double time)
    {
        var index = Array.BinarySearch(_times, time);
        if (index >= 0) return index;
        index = Math.Min(~index, _times.Length - 1);
        if (index > 0 && Math.Abs(_times[index - 1] - time) < Math.Abs(_times[index] - time)) index--;
        // The nearest sample counts only if it lies within 0.15 s of the requested time.
        return Math.Abs(_times[index] - time) <= 0.15 ? index : -1;
    }

    private static double Wrap(double angle) => Math.IEEERemainder(angle, 360);
}
