/*
 * Describes speed zones along a timeline and evaluates them. EvaluateRate gives the playback rate
 * at a timeline time, dipping smoothly inside a zone. MapTimelineToOutput converts timeline time
 * to output time by integrating 1/rate over the zones.
 */
using System.Text.Json.Serialization;

namespace JalneTro.Models;

public sealed record TelemetrySpeedPlan(
    bool SlowMotionEnabled,
    bool AccelerationRampsEnabled,
    TelemetrySpeedIntensity Intensity,
    TimeSpan TimelineDuration,
    IReadOnlyList<TelemetrySpeedZone> Zones);

public static class TelemetrySpeedTreatment
{
    public static double EvaluateRate(TelemetrySpeedPlan? plan, TimeSpan timelineTime)
    {
        if (plan is null || plan.Zones.Count is 0) return 1d;
        // The first zone in list order containing the time wins, and overlapping zones are not
        // combined.
        var zone = plan.Zones.FirstOrDefault(item =>
            timelineTime >= item.Start && timelineTime <= item.End);
        if (zone is null || zone.Duration <= TimeSpan.Zero) return 1d;
        var progress = Math.Clamp(
            (timelineTime - zone.Start).TotalSeconds / zone.Duration.TotalSeconds, 0, 1);
        // The shape is 0 at the zone edges and 1 at the midpoint, so with MinimumRate 0.25 the
        // rate is 0.25 at the middle and 0.625 at a quarter of the way through.
        var shape = 0.5 - 0.5 * Math.Cos(progress * Math.PI * 2);
        return 1 - (1 - zone.MinimumRate) * shape;
    }

    public static TimeSpan MapTimelineToOutput(TelemetrySpeedPlan? plan, TimeSpan timelineTime)
    {
        if (plan is null || plan.Zones.Count is 0 || timelineTime <= TimeSpan.Zero) return timelineTime;
        var target = Math.Max(0, timelineTime.TotalSeconds);
        var cursor = 0.0;
        var output = 0.0;
        foreach (var zone in plan.Zones.OrderBy(item => item.Start))
        {
            // The cursor skips parts already covered by an earlier zone, and time outside all
            // zones counts one to one.
            var from = Math.Clamp(Math.Max(zone.Start.TotalSeconds, cursor), 0, target);
            var to = Math.Clamp(zone.End.TotalSeconds, 0, target);
            if (from > cursor) output += from - cursor;
            if (to > from) output += IntegrateZone(zone, from, to);
            cursor = Math.Max(cursor, to);
            if (cursor >= target) break;
        }
        if (cursor < target) output += target - cursor;
        return TimeSpan.FromSeconds(output);
    }

    // Simpson integration of 1/rate over one zone clamped to [from, to].
    private static double IntegrateZone(TelemetrySpeedZone zone, double from, double to)
    {
        // Simpson's rule needs an even step count.
        const int steps = 24;
        var width = (to - from) / steps;
        var sum = 0.0;
        for (var i = 0; i <= steps; i++)
        {
            var progress = Math.Clamp((from + width * i - zone.Start.TotalSeconds)
                / zone.Duration.TotalSeconds, 0, 1);
            var shape = 0.5 - 0.5 * Math.Cos(progress * Math.PI * 2);
            var rate = 1 - (1 - zone.MinimumRate) * shape;
            var weight = i is 0 or steps ? 1.0 : i % 2 is 1 ? 4.0 : 2.0;
            // The rate is floored at 0.05, so each sample adds at most 20 times its weight.
            sum += weight / Math.Max(0.05, rate);
        }
        // With MinimumRate 1 the weights sum to 72, so the result is 72 × width / 3 = 24 × width,
        // which is the plain span from the start to the end.
        return sum * width / 3.0;
    }
}
