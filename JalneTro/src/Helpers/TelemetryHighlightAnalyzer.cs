/*
 * Turns a media file's timed telemetry points into a short, time-ordered list of report
 * highlights: maximum speed, telemetry gaps, strong acceleration and braking, steep climbs and
 * descents, and stops. The points first become samples whose times are measured from the earliest
 * point. BuildProfile then derives every threshold from that trip's own sample statistics. Each
 * Add method appends candidate events to one shared list, and Analyze finally trims each event
 * kind to its strongest few and sorts everything by time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alvilix.MP4Reader;
using JalneTro.Models;

namespace JalneTro.Helpers;

/// <summary>
/// Finds notable movement changes from an imported media file's embedded telemetry.
/// Thresholds are adaptive per file: quantiles of that trip's own values become
/// the baseline for what counts as a meaningful acceleration/deceleration/climb/descent.
/// </summary>
internal static class TelemetryHighlightAnalyzer
{
    public static IReadOnlyList<TelemetryHighlight> Analyze(
        IReadOnlyList<KLV>? telemetry,
        MeasurementSystem measurementSystem = MeasurementSystem.Metric)
    {
        var samples = ToSamples(telemetry);
        // Fewer than two samples give no intervals to measure, so nothing is reported; this check
        // also means MaxBy in AddMaximumSpeed always has a sample to return.
        if (samples.Count < 2)
        {
            return Array.Empty<TelemetryHighlight>();
        }

        // The profile must be built before any Add method runs, because every detector reads its
        // thresholds from it.
        var profile = BuildProfile(samples);
        var results = new List<TelemetryHighlight>();

        AddMaximumSpeed(samples, results, measurementSystem, profile);
        AddTelemetryGaps(samples, results, profile);
        AddMotionChanges(samples, results, measurementSystem, profile);
        AddElevationChanges(samples, results, measurementSystem, profile);
        AddStops(samples, results, profile);

        // JalneTro is a report, not a crowded recording log. Keep the strongest
        // distinct moments per event type while preserving chronology.
        return results
            .GroupBy(item => item.Kind)
            .SelectMany(group => group
                .OrderByDescending(item => item.Strength)
                .Take(Math.Max(1, (int)Math.Ceiling(Math.Sqrt(group.Count())))))
            .OrderBy(item => item.SourceTime)
            .ThenBy(item => item.Kind)
            .ToList();
    }

    private static List<Sample> ToSamples(IReadOnlyList<KLV>? telemetry)
    {
        if (telemetry == null)
        {
            return new List<Sample>();
        }

        // Points without a timestamp are dropped, and the rest are sorted so the first one can
        // serve as the time origin.
        var timed = telemetry
            .Where(point => point.Time.HasValue)
            .OrderBy(point => point.Time)
            .ToList();
        if (timed.Count == 0)
        {
            return new List<Sample>();
        }

        var origin = timed[0].Time!.Value;
        // Negative ground speed is clamped to zero. When points share a timestamp, only the last
        // one in sorted order survives, so sample times are strictly increasing.
        return timed
            .Select(point => new Sample(
                point.Time!.Value - origin,
                Math.Max(0, point.GroundSpeed),
                point.Alt))
            .GroupBy(sample => sample.Time)
            .Select(group => group.Last())
            .OrderBy(sample => sample.Time)
            .ToList();
    }

    private static void AddMaximumSpeed(
        IReadOnlyList<Sample> samples,
        ICollection<TelemetryHighlight> target,
        MeasurementSystem measurementSystem,
        AnalysisProfile profile)
    {
        var fastest = samples.MaxBy(sample => sample.SpeedKmh)!;
        // StoppedSpeedKmh works out to 0, so a trip whose top speed is zero reports no maximum.
        if (fastest.SpeedKmh <= profile.StoppedSpeedKmh)
        {
            return;
        }

        target.Add(new TelemetryHighlight(
            TelemetryHighlightKind.MaximumSpeed,
            fastest.Time,
            "Maximum speed",
            $"Maximum speed: {FormatSpeed(fastest.SpeedKmh, measurementSystem)}",
            fastest.SpeedKmh));
    }

    private static void AddTelemetryGaps(
        IReadOnlyList<Sample> samples,
        ICollection<TelemetryHighlight> target,
        AnalysisProfile profile)
    {
        for (var index = 1; index < samples.Count; index++)
        {
            var interval = samples[index].Time - samples[index - 1].Time;
            // Intervals up to the profile's outlier fence count as normal sampling; anything
            // longer is reported, placed at the gap's midpoint and weighted by its length in
            // seconds.
            if (interval <= profile.MaximumContinuousInterval)
            {
                continue;
            }

            target.Add(new TelemetryHighlight(
                TelemetryHighlightKind.TelemetryGap,
                samples[index - 1].Time + TimeSpan.FromTicks(interval.Ticks / 2),
                "Telemetry gap",
                $"No telemetry for {interval.TotalSeconds:0.#} seconds",
                interval.TotalSeconds));
        }
    }

    private static void AddMotionChanges(
        IReadOnlyList<Sample> samples,
        ICollection<TelemetryHighlight> target,
        MeasurementSystem measurementSystem,
        AnalysisProfile profile)
    {
        var accelerations = new List<TelemetryHighlight>();
        var brakings = new List<TelemetryHighlight>();

        for (var index = 1; index < samples.Count; index++)
        {
            var seconds = (samples[index].Time - samples[index - 1].Time).TotalSeconds;
            // Zero-length steps and steps across a gap are skipped, so a jump in speed after
            // missing telemetry is not reported as acceleration.
            if (seconds <= 0 || seconds > profile.MaximumContinuousInterval.TotalSeconds)
            {
                continue;
            }

            var deltaKmh = samples[index].SpeedKmh - samples[index - 1].SpeedKmh;
            // Converts km/h per second into m/s²; for example, going from 0 to 36 km/h over 2 s is
            // 10 m/s divided by 2 s, which is 5 m/s².
            var metresPerSecondSquared = deltaKmh / 3.6 / seconds;
            if (metresPerSecondSquared > 0 &&
                metresPerSecondSquared >= profile.AccelerationThreshold)
            {
                AddStrongest(accelerations,
                    new TelemetryHighlight(
                        TelemetryHighlightKind.Acceleration,
                        samples[index].Time,
                        "Strong acceleration",
                        $"Speed increased by {FormatSpeed(Math.Abs(deltaKmh), measurementSystem)} in {seconds:0.#} s",
                        metresPerSecondSquared),
                    profile.EventCooldown);
            }
            else if (metresPerSecondSquared < 0 &&
                     Math.Abs(metresPerSecondSquared) >= profile.BrakingThreshold)
            {
                AddStrongest(brakings,
                    new TelemetryHighlight(
                        TelemetryHighlightKind.Braking,
                        samples[index].Time,
                        "Hard braking",
                        $"Speed decreased by {FormatSpeed(Math.Abs(deltaKmh), measurementSystem)} in {seconds:0.#} s",
                        Math.Abs(metresPerSecondSquared)),
                    profile.EventCooldown);
            }
        }

        // Order is irrelevant because TelemetryHighlightAnalyzer sorts the final result once.
        foreach (var highlight in accelerations.Concat(brakings))
        {
            target.Add(highlight);
        }
    }

    private static void AddElevationChanges(
        IReadOnlyList<Sample> samples,
        ICollection<TelemetryHighlight> target,
        MeasurementSystem measurementSystem,
        AnalysisProfile profile)
    {
        var climbs = new List<TelemetryHighlight>();
        var descents = new List<TelemetryHighlight>();

        // A rolling baseline avoids declaring every normal uphill/downhill moment notable.
        var start = 0;
        for (var end = 1; end < samples.Count; end++)
        {
            // Moves the window start forward until the window spans no more than ElevationWindow,
            // so it slides along the trip one end sample at a time.
            while (start < end && samples[end].Time - samples[start].Time > profile.ElevationWindow)
            {
                start++;
            }

            var duration = samples[end].Time - samples[start].Time;
            // Windows shorter than 60% of the nominal length are skipped. This covers the start of
            // the trip and the ends of gaps, where a window would hold too few seconds.
            if (duration < profile.ElevationWindow * 0.6)
            {
                continue;
            }

            // Strength is the raw altitude difference in metres across the window, and the event
            // is placed at the window's midpoint.
            var climb = samples[end].Altitude - samples[start].Altitude;
            if (climb > 0 && climb >= profile.ClimbThreshold)
            {
                AddStrongest(climbs,
                    new TelemetryHighlight(
                        TelemetryHighlightKind.Climb,
                        samples[start].Time + TimeSpan.FromTicks(duration.Ticks / 2),
                        "Steep climb",
                        $"Climbed {FormatElevation(climb, measurementSystem)} in {duration.TotalSeconds:0.#} s",
                        climb),
                    profile.EventCooldown);
            }
            else if (climb < 0 && Math.Abs(climb) >= profile.DescentThreshold)
            {
                AddStrongest(descents,
                    new TelemetryHighlight(
                        TelemetryHighlightKind.Descent,
                        samples[start].Time + TimeSpan.FromTicks(duration.Ticks / 2),
                        "Steep descent",
                        $"Descended {FormatElevation(Math.Abs(climb), measurementSystem)} in {duration.TotalSeconds:0.#} s",
                        Math.Abs(climb)),
                    profile.EventCooldown);
            }
        }

        foreach (var highlight in climbs.Concat(descents))
        {
            target.Add(highlight);
        }
    }

    private static void AddStops(
        IReadOnlyList<Sample> samples,
        ICollection<TelemetryHighlight> target,
        AnalysisProfile profile)
    {
        // stopStart is -1 while no stop is open; otherwise it is the index of the first stopped
        // sample in the current stop.
        var stopStart = -1;
        var previouslyMoving = false;

        for (var index = 0; index < samples.Count; index++)
        {
            var sample = samples[index];
            // A sample at or above the moving speed closes any open stop, which then ends at the
            // sample just before this one.
            if (sample.SpeedKmh >= profile.MovingSpeedKmh)
            {
                if (stopStart >= 0)
                {
                    AddStopIfLongEnough(samples, stopStart, index - 1, target, profile);
                }

                previouslyMoving = true;
                stopStart = -1;
                continue;
            }

            // A stop only opens after the vehicle has moved at least once, so stationary time at
            // the start of the file is never a stop. Speeds between stopped and moving neither
            // open nor close a stop.
            if (previouslyMoving && sample.SpeedKmh <= profile.StoppedSpeedKmh && stopStart < 0)
            {
                stopStart = index;
            }
        }

        // A stop still open at the end of the data runs to the last sample.
        if (stopStart >= 0)
        {
            AddStopIfLongEnough(samples, stopStart, samples.Count - 1, target, profile);
        }
    }

    private static void AddStopIfLongEnough(
        IReadOnlyList<Sample> samples,
        int start,
        int end,
        ICollection<TelemetryHighlight> target,
        AnalysisProfile profile)
    {
        if (end < start)
        {
            return;
        }

        // Duration runs from the first stopped sample to the last non-moving sample. A stop made
        // of a single sample has zero duration and fails the minimum.
        var duration = samples[end].Time - samples[start].Time;
        if (duration < profile.MinimumStopDuration)
        {
            return;
        }

        target.Add(new TelemetryHighlight(
            TelemetryHighlightKind.Stop,
            samples[start].Time,
            "Stop",
            $"Stopped for {duration.TotalSeconds:0.#} seconds",
            duration.TotalSeconds));
    }

    private static void AddStrongest(
        List<TelemetryHighlight> target,
        TelemetryHighlight candidate,
        TimeSpan cooldown)
    {
        // A candidate more than the cooldown after the last kept event starts a new event.
        // Otherwise the two are merged, and only the stronger one is kept.
        if (target.Count == 0 || candidate.SourceTime - target[^1].SourceTime > cooldown)
        {
            target.Add(candidate);
            return;
        }

        // The time check compares against the most recently kept event, which a later, stronger
        // candidate may replace. Chains of close candidates therefore merge into one event: with a
        // 10 s cooldown, candidates at 0 s, 6 s and 14 s collapse into one if each is stronger
        // than the last.
        if (candidate.Strength > target[^1].Strength)
        {
            target[^1] = candidate;
        }
    }

    private static AnalysisProfile BuildProfile(IReadOnlyList<Sample> samples)
    {
        var intervals = samples.Zip(samples.Skip(1), (left, right) => (right.Time - left.Time).TotalSeconds)
            .Where(value => value > 0)
            .OrderBy(value => value)
            .ToList();
        // When there are no positive intervals, the median falls back to 1 s, and the quartiles
        // fall back to that median.
        var medianInterval = Quantile(intervals, 0.5, 1);
        var interquartileInterval = Quantile(intervals, 0.25, medianInterval);
        var upperFenceInterval = Quantile(intervals, 0.75, medianInterval);
        // Tukey-style upper fence on sampling intervals, Q3 + 1.5 × (Q3 − Q1). With steady 1 s
        // sampling both quartiles are 1, so any interval over 1 s counts as a gap.
        var maximumContinuousSeconds = upperFenceInterval + 1.5 * Math.Max(0, upperFenceInterval - interquartileInterval);
        if (maximumContinuousSeconds <= 0)
        {
            maximumContinuousSeconds = medianInterval;
        }

        var speeds = samples.Select(item => item.SpeedKmh).OrderBy(value => value).ToList();
        var stoppedSpeedFirstQuartile = Quantile(speeds, 0.25, 0);
        var stoppedSpeedThirdQuartile = Quantile(speeds, 0.75, stoppedSpeedFirstQuartile);
        // This lower fence on speed is floored at zero, and its spread is never smaller than the
        // first quartile, so it is 0, which means only a speed of exactly zero counts as stopped.
        var stoppedSpeedKmh = Math.Max(0,
            stoppedSpeedFirstQuartile - 1.5 * Math.Max(stoppedSpeedFirstQuartile, stoppedSpeedThirdQuartile - stoppedSpeedFirstQuartile));
        // The moving speed is the median speed. If that is not above the stopped speed, for
        // example when most samples are zero, the trip's top speed is used instead.
        var movingSpeedKmh = Quantile(speeds, 0.5, stoppedSpeedKmh);
        if (movingSpeedKmh <= stoppedSpeedKmh)
        {
            movingSpeedKmh = speeds.LastOrDefault();
        }

        var accelerations = new List<double>();
        for (var index = 1; index < samples.Count; index++)
        {
            var seconds = (samples[index].Time - samples[index - 1].Time).TotalSeconds;
            // The acceleration baseline uses the same gap rule as AddMotionChanges, so thresholds
            // and detection see the same set of steps.
            if (seconds <= 0 || seconds > maximumContinuousSeconds)
            {
                continue;
            }

            accelerations.Add((samples[index].SpeedKmh - samples[index - 1].SpeedKmh) / 3.6 / seconds);
        }

        var positiveAccelerations = accelerations.Where(value => value > 0).OrderBy(value => value).ToList();
        var strongBrakings = accelerations.Where(value => value < 0).Select(Math.Abs).OrderBy(value => value).ToList();
        // The elevation step grows with the square root of the sample count and is never less than
        // 2. For example, 100 samples at a 1 s median interval give a step of 10 and a 10 s
        // window.
        var medianSourceStep = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(samples.Count)));
        var elevationWindow = TimeSpan.FromSeconds(medianInterval * medianSourceStep);
        var verticalSteps = new List<double>();
        for (var index = medianSourceStep; index < samples.Count; index++)
        {
            verticalSteps.Add(samples[index].Altitude - samples[index - medianSourceStep].Altitude);
        }

        var climbs = verticalSteps.Where(value => value > 0).OrderBy(value => value).ToList();
        var descents = verticalSteps.Where(value => value < 0).Select(Math.Abs).OrderBy(value => value).ToList();
        // For example, 100 samples at 1 s give a minimum stop of 10 s. The same value is also
        // passed as the event cooldown.
        var minimumStopDuration = TimeSpan.FromSeconds(
            medianInterval * Math.Sqrt(samples.Count));

        return new AnalysisProfile(
            TimeSpan.FromSeconds(maximumContinuousSeconds),
            minimumStopDuration,
            elevationWindow,
            minimumStopDuration,
            stoppedSpeedKmh,
            movingSpeedKmh,
            Quantile(positiveAccelerations, 0.75, double.PositiveInfinity),
            Quantile(strongBrakings, 0.75, double.PositiveInfinity),
            Quantile(climbs, 0.75, double.PositiveInfinity),
            Quantile(descents, 0.75, double.PositiveInfinity));
    }

    private static double Quantile(
        IReadOnlyList<double> sortedValues,
        double probability,
        double fallback)
    {
        // Expects values sorted in ascending order. An empty list returns the fallback, and a
        // single value is returned for any probability.
        if (sortedValues.Count == 0)
        {
            return fallback;
        }

        if (sortedValues.Count == 1)
        {
            return sortedValues[0];
        }

        // Linear interpolation between neighbouring ranks. With 4 values and p = 0.5, the position
        // is 1.5, so the result is halfway between the second and third values.
        var position = probability * (sortedValues.Count - 1);
        var lower = (int)Math.Floor(position);
        var upper = (int)Math.Ceiling(position);
        if (lower == upper)
        {
            return sortedValues[lower];
        }

        var weight = position - lower;
        return sortedValues[lower] + (sortedValues[upper] - sortedValues[lower]) * weight;
    }

    private static string FormatSpeed(double speedKmh, MeasurementSystem measurementSystem)
        => measurementSystem == MeasurementSystem.Imperial
            ? $"{speedKmh * Constants.MPH_RATE:0.#} mph"
            : $"{speedKmh:0.#} km/h";

    private static string FormatElevation(double metres, MeasurementSystem measurementSystem)
        => measurementSystem == MeasurementSystem.Imperial
            ? $"{metres * 3.28084:0.#} ft"
            : $"{metres:0.#} m";

    /// <summary>
    /// Time is measured from the first timed telemetry point, speed is never negative, and altitude
    /// is taken as given.
    /// </summary>
    private sealed record Sample(TimeSpan Time, double SpeedKmh, double Altitude);

    private sealed record AnalysisProfile(
        TimeSpan MaximumContinuousInterval,
        TimeSpan EventCooldown,
        TimeSpan ElevationWindow,
        TimeSpan MinimumStopDuration,
        double StoppedSpeedKmh,
        double MovingSpeedKmh,
        double AccelerationThreshold,
        double BrakingThreshold,
        double ClimbThreshold,
        double DescentThreshold);
}
