/*
 * Computes playback speed for a timeline with slow-motion zones and converts timeline positions to
 * output time. EvaluateRate returns 1.0 outside zones and, inside one, dips along a full cosine
 * cycle to the zone's MinimumRate at its midpoint. MapTimelineToOutput walks zones in start order,
 * adding gap time one-for-one and zone time as the integral of 1/rate from IntegrateZone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneTro.Models
{
    public sealed record TelemetrySpeedPlan(
        bool SlowMotionEnabled,
        bool AccelerationRampsEnabled,
        TelemetrySpeedIntensity Intensity,
        TimeSpan TimelineDuration,
        IReadOnlyList<TelemetrySpeedZone> Zones);

    public static class TelemetrySpeedTreatment
    {
        public static double EvaluateRate(TelemetrySpeedPlan plan, TimeSpan timelineTime)
        {
            if (plan == null || plan.Zones.Count == 0) return 1.0;
            // When zones overlap, the first match in list order wins; both zone ends are
            // inclusive.
            TelemetrySpeedZone zone = plan.Zones.FirstOrDefault(item => timelineTime >= item.Start && timelineTime <= item.End);
            if (zone == null || zone.Duration <= TimeSpan.Zero) return 1.0;
            double normalized = Math.Clamp((timelineTime - zone.Start).TotalSeconds / zone.Duration.TotalSeconds, 0, 1);
            // Zero-velocity cosine ease: no step in speed and constant acceleration amplitude across the segment.
            double ease = 0.5 - 0.5 * Math.Cos(normalized * Math.PI * 2.0);
            // Example: MinimumRate 0.25 at the midpoint gives normalized 0.5, ease 1 and rate
            // 0.25; at either zone edge ease is 0 and rate returns to 1.0.
            return 1.0 - (1.0 - zone.MinimumRate) * ease;
        }

        public static TimeSpan MapTimelineToOutput(TelemetrySpeedPlan plan, TimeSpan timelineTime)
        {
            // Non-positive times, and plans without zones, map to themselves.
            if (plan == null || plan.Zones.Count == 0 || timelineTime <= TimeSpan.Zero) return timelineTime;
            double input = Math.Max(0, timelineTime.TotalSeconds);
            double output = 0;
            double cursor = 0;
            foreach (TelemetrySpeedZone zone in plan.Zones.OrderBy(item => item.Start))
            {
                // Clamping to the input time cuts off any zone part beyond the position being
                // mapped.
                double from = Math.Clamp(zone.Start.TotalSeconds, 0, input);
                double to = Math.Clamp(zone.End.TotalSeconds, 0, input);
                // Time between the previous cursor and this zone plays at rate 1.
                if (from > cursor) output += from - cursor;
                if (to > from) output += IntegrateZone(zone, from, to);
                cursor = Math.Max(cursor, to);
                if (cursor >= input) break;
            }
            // Time after the last zone up to the input position also plays at rate 1.
            if (cursor < input) output += input - cursor;
            return TimeSpan.FromSeconds(output);
        }

        /// <summary>
        /// Applies Simpson's rule with an even 24 intervals to 1/rate over the span.
        /// </summary>
        private static double IntegrateZone(TelemetrySpeedZone zone, double from, double to)
        {
            const int samples = 24;
            double step = (to - from) / samples;
            double duration = 0;
            for (int index = 0; index <= samples; index++)
            {
                double seconds = from + step * index;
                double normalized = Math.Clamp((seconds - zone.Start.TotalSeconds) / zone.Duration.TotalSeconds, 0, 1);
                double ease = 0.5 - 0.5 * Math.Cos(normalized * Math.PI * 2.0);
                double rate = 1.0 - (1.0 - zone.MinimumRate) * ease;
                double weight = index == 0 || index == samples ? 1 : index % 2 == 0 ? 2 : 4; // Simpson's rule
                // Flooring the rate at 0.05 caps the stretch at 20 times.
                duration += weight / Math.Max(0.05, rate);
            }
            // Example: a constant rate of 0.5 over 2 s yields 4 s of output.
            return duration * step / 3.0;
        }
    }
}
