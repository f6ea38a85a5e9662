/*
 * Flags short GPS outages from telemetry timing, then decides from video motion whether each one
 * can be filled with an estimated speed profile. FindGaps scans the fixes in order and emits gaps
 * in ascending time, relative to the first fix minus offset. Estimate relies on that order: it
 * decodes frames around each gap once and collects motion samples per gap. Fit then compares each
 * gap's samples with the measured speeds at both ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alvilix.ME;
using Alvilix.Metrics;
using Alvilix.MP4Reader;

namespace JalneTro.Helpers;

/// <summary>
/// Estimates speed through prolonged missing GPS by fitting measured speed gates to plausible local motion.
/// </summary>
internal static class VideoSpeedGapEstimator
{
    internal static Gap[] FindGaps(IReadOnlyList<KLV> points, double offset, double duration)
    {
        // With fewer than six points, or an untimed first point, there is nothing to measure
        // relative times from, so no gaps are returned.
        if (points.Count < 6 || !points[0].Time.HasValue)
            return Array.Empty<Gap>();
        var start = points[0].Time!.Value;
        // Only positive intervals up to 5 s count toward the cadence, and at least five are needed
        // before the median is trusted.
        var cadences = points.Zip(points.Skip(1), (left, right) => (right.Time - left.Time)?.TotalSeconds ?? 0)
            .Where(seconds => seconds is > 0 and <= 5).Order().ToArray();
        if (cadences.Length < 5) return Array.Empty<Gap>();
        // A 1 s median cadence gives a 2.5 s threshold; very fast cadences are floored at 1.25 s.
        var minimumMissing = Math.Max(1.25, cadences[cadences.Length / 2] * 2.5);
        var result = new List<Gap>();
        var lastFix = -1;
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            // A new GPS segment discards the previous fix, so no gap spans a segment boundary.
            if (point.StartsGpsSegment) lastFix = -1;
            // Rejected points never become lastFix, so they end up inside the span between two
            // accepted fixes.
            if (point.Time is not { } current || point.GPSFix is not (null or "" or "2d" or "3d" or "dgps" or "pps")
                || point.HDOP > 500 || !double.IsFinite(point.GroundSpeed) || point.GroundSpeed is < 0 or > 400)
                continue;
            if (lastFix >= 0)
            {
                var previous = points[lastFix];
                var startRelative = (previous.Time!.Value - start).TotalSeconds - offset;
                var endRelative = (current - start).TotalSeconds - offset;
                var missing = endRelative - startRelative;
                // Ordinary jitter lasts for roughly one telemetry cadence; an actual outage is discontiguous or exceeds that interval.
                var discontinuous = i > lastFix + 1;
                // With a 2.5 s threshold, fixes at 10 s and 12 s with nothing rejected between
                // them are jitter, but the same pair with a rejected point between them is a gap;
                // slower than 5 at either end is skipped.
                if (startRelative >= 0 && endRelative <= duration && missing is >= 1 and <= 5 && (discontinuous || missing >= minimumMissing)
                    && previous.GroundSpeed >= 5 && point.GroundSpeed >= 5)
                    result.Add(new Gap(startRelative, endRelative, previous.GroundSpeed, point.GroundSpeed));
            }
            lastFix = i;
        }
        return result.ToArray();
    }

    /// <summary>Returns local-only estimates for the gaps whose motion evidence justifies one.</summary>
    internal static EstimatedSpeedGap[] Estimate(string path, double duration, Gap[] gaps, CancellationToken cancellation)
    {
        if (gaps.Length == 0) return Array.Empty<EstimatedSpeedGap>();
        var samples = gaps.Select(_ => new List<MotionSample>()).ToArray();
        var previous = new byte[144 * 80];
        var lastSlot = -2;
        var firstGap = 0;
        // Decoding stops one second after the last gap, because baselines look at most one second
        // beyond a gap.
        Utilities.ReadStoryFrames(path, Math.Min(duration, gaps[^1].End + 1), 6, 32, 144, 80, (slot, _, luma) =>
        {
            var time = slot / 6.0;
            while (firstGap < gaps.Length && time > gaps[firstGap].End + 1) firstGap++;
            // Returning before the copy keeps lastSlot stale, so the next frame in range is not
            // compared with an old frame.
            if (firstGap >= gaps.Length || time < gaps[firstGap].Start - 1) return;
            if (slot == lastSlot + 1)
            {
                var (rotation, expansion) = StoryCameraMotion.Measure(previous, luma, 144, 80);
                var pan = StoryCameraMotion.IsLikelyPan(rotation, expansion);
                var change = VisualStoryAnalyzer.RegionalMotion(previous, luma);
                // The windows of neighbouring gaps can overlap, so one sample may be added to
                // several gaps.
                for (var i = firstGap; i < gaps.Length && time >= gaps[i].Start - 1; i++)
                    samples[i].Add(new MotionSample(time, change, expansion, pan));
            }
            luma.CopyTo(previous, 0);
            lastSlot = slot;
        }, cancellation);
        return gaps.Select((gap, index) => Fit(gap, samples[index])).OfType<EstimatedSpeedGap>().ToArray();
    }

    internal static EstimatedSpeedGap? Fit(Gap gap, IReadOnlyList<MotionSample> motion)
    {
        var missing = motion.Where(sample => sample.Time > gap.Start && sample.Time < gap.End).ToArray();
        // Coverage must reach 75% of six samples per second, so a 2 s gap needs nine. More than
        // one pan, or fewer than 22% of samples with expansion at least 0.35, also rejects the
        // gap.
        if (missing.Length < (gap.End - gap.Start) * 6 * 0.75
            || missing.Count(sample => sample.Pan) >= 2
            || missing.Count(sample => sample.Expansion >= 0.35f) < missing.Length * 0.22)
            return null;
        // Takes the median change of non-pan samples in a window, and gives none when there are
        // under three samples or the median is below 3.
        double? baseline(double start, double end)
        {
            var values = motion.Where(sample => sample.Time >= start && sample.Time <= end && !sample.Pan)
                .Select(sample => sample.Change).Order().ToArray();
            return values.Length >= 3 && values[values.Length / 2] >= 3 ? values[values.Length / 2] : null;
        }
        var beforeBaseline = baseline(gap.Start - 1, gap.Start);
        var afterBaseline = baseline(gap.End, gap.End + 1);
        if (beforeBaseline is not { } preGap || afterBaseline is not { } postGap)
            return null;
        // Each scale converts visual change into speed at one edge of the gap.
        var beforeScale = gap.Before / preGap;
        var afterScale = gap.After / postGap;
        // Scales of 4 and 9 are rejected because 9 exceeds twice 4; 4 and 7 pass.
        if (Math.Max(beforeScale, afterScale) > 2 * Math.Min(beforeScale, afterScale))
            return null;
        var duration = gap.End - gap.Start;
        // Two points per second, rounded up: a 2.2 s gap gives 5 subdivisions and 6 values.
        var subdivisions = (int)Math.Ceiling(duration * 2);
        var values = new double[subdivisions + 1];
        values[0] = gap.Before;
        values[^1] = gap.After;
        for (var i = 1; i < subdivisions; i++)
        {
            var portion = (double)i / subdivisions;
            var time = gap.Start + portion * duration;
            if (baseline(time - .5, time + .5) is not { } local) return null;
            var estimate = local * (beforeScale + portion * (afterScale - beforeScale));
            var scheduled = gap.Before + portion * (gap.After - gap.Before);
            // With Before 20 and After 30, the midpoint is scheduled at 25, and the motion
            // estimate must fall between 10 and 40.
            if (estimate > Math.Min(400, scheduled * 1.6) || estimate < scheduled * .4) return null;
            // The stored value is the linear interpolation; the motion estimate only checks it.
            values[i] = scheduled;
        }
        return new EstimatedSpeedGap(gap.Start, gap.End, values);
    }

    internal sealed record Gap(double Start, double End, double Before, double After);
    internal readonly record struct MotionSample(double Time, float Change, float Expansion, bool Pan = false);
}
