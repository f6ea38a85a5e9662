/*
 * Turns a list of telemetry samples (time, speed in km/h, altitude) into a short, time-ordered
 * list of highlights: maximum speed, telemetry gaps, acceleration and braking, climbs and
 * descents, and stops. Analyze first cleans and sorts the samples, then has BuildProfile derive
 * every threshold from the trip itself, such as the typical sampling interval, the median speed
 * and 75th-percentile motion and elevation changes. It then runs the five detectors, which share
 * that profile and append to one candidate list. Finally it trims each highlight kind to its
 * strongest entries.
 */
using JalneTro.Models;

namespace JalneTro.Storytelling;

public static class TelemetryHighlightAnalyzer
{
    public static IReadOnlyList<TelemetryHighlight> Analyze(
        IReadOnlyList<TelemetrySample> telemetry,
        MeasurementSystem measurementSystem = MeasurementSystem.Metric)
    {
        // Fewer than two usable samples give no interval to measure, so nothing is reported, not
        // even a maximum speed.
        var samples = ToSamples(telemetry);
        if (samples.Count < 2)
            return Array.Empty<TelemetryHighlight>();

        var profile = BuildProfile(samples);
        var candidates = new List<TelemetryHighlight>();
        AddMaximumSpeed(samples, candidates, measurementSystem, profile);
        AddTelemetryGaps(samples, candidates, profile);
        AddMotionChanges(samples, candidates, measurementSystem, profile);
        AddElevationChanges(samples, candidates, measurementSystem, profile);
        AddStops(samples, candidates, profile);

        // Each kind keeps at most ceil(sqrt(n)) of its strongest candidates, and at least one. For
        // example, 10 braking candidates give ceil(3.16) = 4, and 1 candidate keeps 1. Ties in
        // time are ordered by kind.
        return candidates
            .GroupBy(item => item.Kind)
            .SelectMany(group => group
                .OrderByDescending(item => item.Strength)
                .Take(Math.Max(1, (int)Math.Ceiling(Math.Sqrt(group.Count())))))
            .OrderBy(item => item.SourceTime)
            .ThenBy(item => item.Kind)
            .ToList();
    }

    private static List<Sample> ToSamples(IReadOnlyList<TelemetrySample>? telemetry)
    {
        // A null list is treated like an empty one, so Analyze returns no highlights instead of
        // throwing.
        if (telemetry == null)
            return new List<Sample>();

        // Collapse exact duplicate timestamps while preserving the original
        // input order during sorting.
        return telemetry
            .Where(point => double.IsFinite(point.SpeedKmh) && double.IsFinite(point.Altitude))
            .OrderBy(point => point.Time)
            .GroupBy(point => point.Time)
            .Select(group => group.Last())
            .Select(point => new Sample(point.Time, Math.Max(0, point.SpeedKmh), point.Altitude))
            .ToList();
    }

    /// <summary>
    /// Reports the fastest sample unless even that is at or below the stopped speed, so a trip with
    /// only zero speeds yields no maximum.
    /// </summary>
    private static void AddMaximumSpeed(
        IReadOnlyList<Sample> samples,
        ICollection<TelemetryHighlight> target,
        MeasurementSystem measurementSystem,
        AnalysisProfile profile)
    {
        var strongest = samples.MaxBy(sample => sample.SpeedKmh);
        if (strongest.SpeedKmh <= profile.StoppedSpeedKmh)
            return;

        target.Add(new TelemetryHighlight(
            TelemetryHighlightKind.MaximumSpeed,
            strongest.Time,
            "Maximum speed",
            $"Maximum speed: {FormatSpeed(strongest.SpeedKmh, measurementSystem)}",
            strongest.SpeedKmh));
    }

    /// <summary>
    /// Each interval longer than the continuity limit becomes one gap, placed at its midpoint. For
    /// example, samples at 10 s and 40 s with a 3 s limit give a 30 s gap stamped at 25 s, with
    /// strength 30.
    /// </summary>
    private static void AddTelemetryGaps(
        IReadOnlyList<Sample> samples,
        ICollection<TelemetryHighlight> target,
        AnalysisProfile profile)
    {
        for (int index = 1; index < samples.Count; index++)
        {
            var duration = samples[index].Time - samples[index - 1].Time;
            if (duration <= profile.MaximumContinuousInterval)
                continue;

            var midpoint = samples[index - 1].Time + TimeSpan.FromTicks(duration.Ticks / 2);
            target.Add(new TelemetryHighlight(
                TelemetryHighlightKind.TelemetryGap,
                midpoint,
                "Telemetry gap",
                $"No telemetry for {duration.TotalSeconds:0.#} seconds",
                duration.TotalSeconds));
        }
    }

    /// <summary>
    /// Measures the speed change over a short look-back window ending at each sample. Acceleration
    /// and braking are collected separately, so a cooldown merge never mixes the two directions.
    /// </summary>
    private static void AddMotionChanges(
        IReadOnlyList<Sample> samples,
        ICollection<TelemetryHighlight> target,
        MeasurementSystem measurementSystem,
        AnalysisProfile profile)
    {
        var accelerations = new List<TelemetryHighlight>();
        var brakingEvents = new List<TelemetryHighlight>();

        for (int end = 1; end < samples.Count; end++)
        {
            // Use at least 750 ms of observation, even at high telemetry frequencies.
            int start = end - 1;
            // The walk-back stops at the first sample, once the window spans 0.75 s, or before
            // crossing an interval longer than the continuity limit.
            while (start > 0
                && samples[end].Time - samples[start].Time < TimeSpan.FromSeconds(0.75)
                && samples[start].Time - samples[start - 1].Time <= profile.MaximumContinuousInterval)
            {
                start--;
            }

            double elapsedSeconds = (samples[end].Time - samples[start].Time).TotalSeconds;
            // A window that still covers a gap (possible when the only step back is itself a long
            // interval) is skipped rather than read as a slow speed change.
            if (elapsedSeconds <= 0 || elapsedSeconds > profile.MaximumContinuousInterval.TotalSeconds)
                continue;

            double speedDelta = samples[end].SpeedKmh - samples[start].SpeedKmh;
            // Dividing km/h by 3.6 gives m/s. For example, 0 to 18 km/h in 1 s is 5 m/s². The
            // thresholds are 75th percentiles of this trip's own values, or infinity when the trip
            // had none, which disables that kind.
            double accelerationMetresPerSecondSquared = speedDelta / 3.6 / elapsedSeconds;
            if (accelerationMetresPerSecondSquared > 0
                && accelerationMetresPerSecondSquared >= profile.AccelerationThreshold)
            {
                AddStrongest(accelerations, new TelemetryHighlight(
                    TelemetryHighlightKind.Acceleration,
                    samples[end].Time,
                    "Acceleration",
                    $"Speed increased by {FormatSpeed(Math.Abs(speedDelta), measurementSystem)} in {elapsedSeconds:0.#} s",
                    accelerationMetresPerSecondSquared),
                    profile.EventCooldown);
            }
            else if (accelerationMetresPerSecondSquared < 0
                && Math.Abs(accelerationMetresPerSecondSquared) >= profile.BrakingThreshold)
            {
                AddStrongest(brakingEvents, new TelemetryHighlight(
                    TelemetryHighlightKind.Braking,
                    samples[end].Time,
                    "Deceleration",
                    $"Speed decreased by {FormatSpeed(Math.Abs(speedDelta), measurementSystem)} in {elapsedSeconds:0.#} s",
                    Math.Abs(accelerationMetresPerSecondSquared)),
                    profile.EventCooldown);
            }
        }

        foreach (var highlight in accelerations.Concat(brakingEvents))
            target.Add(highlight);
    }

    /// <summary>
    /// Compares altitude across a sliding window of up to ElevationWindow (8 s) and records
    /// sustained climbs and descents, each stamped at the window's midpoint.
    /// </summary>
    private static void AddElevationChanges(
        IReadOnlyList<Sample> samples,
        ICollection<TelemetryHighlight> target,
        MeasurementSystem measurementSystem,
        AnalysisProfile profile)
    {
        var climbs = new List<TelemetryHighlight>();
        var descents = new List<TelemetryHighlight>();
        int start = 0;

        for (int end = 1; end < samples.Count; end++)
        {
            // Keep the current elevation window continuous; long telemetry gaps should
            // not be interpreted as a sustained climb or descent across the outage.
            if (samples[end].Time - samples[end - 1].Time > profile.MaximumContinuousInterval)
                start = end;

            // Moves the window start forward until the span is at most the elevation window, but
            // never past end.
            while (start < end
                && samples[end].Time - samples[start].Time > profile.ElevationWindow)
            {
                start++;
            }

            var elapsed = samples[end].Time - samples[start].Time;
            // Windows shorter than 60% of the elevation window (4.8 s for 8 s) are ignored. This
            // also skips the first samples after a gap reset, until enough continuous data has
            // built up.
            if (elapsed < profile.ElevationWindow * 0.6)
                continue;

            double gainMetres = samples[end].Altitude - samples[start].Altitude;
            if (gainMetres > 0 && gainMetres >= profile.ClimbThreshold)
            {
                AddStrongest(climbs, new TelemetryHighlight(
                    TelemetryHighlightKind.Climb,
                    samples[start].Time + TimeSpan.FromTicks(elapsed.Ticks / 2),
                    "Steep climb",
                    $"Climbed {FormatElevation(gainMetres, measurementSystem)} in {elapsed.TotalSeconds:0.#} s",
                    gainMetres),
                    profile.EventCooldown);
            }
            else if (gainMetres < 0 && Math.Abs(gainMetres) >= profile.DescentThreshold)
            {
                AddStrongest(descents, new TelemetryHighlight(
                    TelemetryHighlightKind.Descent,
                    samples[start].Time + TimeSpan.FromTicks(elapsed.Ticks / 2),
                    "Steep descent",
                    $"Descended {FormatElevation(Math.Abs(gainMetres), measurementSystem)} in {elapsed.TotalSeconds:0.#} s",
                    Math.Abs(gainMetres)),
                    profile.EventCooldown);
            }
        }

        foreach (var highlight in climbs.Concat(descents))
            target.Add(highlight);
    }

    /// <summary>
    /// A stop needs a moving sample (at or above the median-based moving speed) followed by a
    /// stopped sample (at or below 0 km/h). Speeds between the two thresholds neither start nor end
    /// a stop.
    /// </summary>
    private static void AddStops(
        IReadOnlyList<Sample> samples,
        ICollection<TelemetryHighlight> target,
        AnalysisProfile profile)
    {
        int stoppedStart = -1;
        bool wasMoving = false;

        for (int index = 0; index < samples.Count; index++)
        {
            if (index > 0 && samples[index].Time - samples[index - 1].Time > profile.MaximumContinuousInterval)
            {
                // Do not infer that the vehicle remained stationary across missing data.
                if (stoppedStart >= 0)
                    AddStopIfLongEnough(samples, stoppedStart, index - 1, target, profile);
                // After a gap the vehicle must be seen moving again before a new stop can begin.
                stoppedStart = -1;
                wasMoving = false;
            }

            // Reaching moving speed closes any open stop at the sample just before this one.
            if (samples[index].SpeedKmh >= profile.MovingSpeedKmh)
            {
                if (stoppedStart >= 0)
                    AddStopIfLongEnough(samples, stoppedStart, index - 1, target, profile);
                wasMoving = true;
                stoppedStart = -1;
                continue;
            }

            if (wasMoving && samples[index].SpeedKmh <= profile.StoppedSpeedKmh && stoppedStart < 0)
                stoppedStart = index;
        }

        // A stop still open at the last sample is closed at the end of the data.
        if (stoppedStart >= 0)
            AddStopIfLongEnough(samples, stoppedStart, samples.Count - 1, target, profile);
    }

    private static void AddStopIfLongEnough(
        IReadOnlyList<Sample> samples,
        int start,
        int end,
        ICollection<TelemetryHighlight> target,
        AnalysisProfile profile)
    {
        if (end < start)
            return;

        // Duration runs from the first to the last stopped sample, not up to the next moving
        // sample. For example, stopped samples at 20 s through 27 s give 7 s, which passes the 5 s
        // minimum.
        var duration = samples[end].Time - samples[start].Time;
        if (duration < profile.MinimumStopDuration)
            return;

        target.Add(new TelemetryHighlight(
            TelemetryHighlightKind.Stop,
            samples[start].Time,
            "Stop",
            $"Stopped for {duration.TotalSeconds:0.#} seconds",
            duration.TotalSeconds));
    }

    /// <summary>
    /// Candidates are compared only with the most recently kept event of the same list. One that
    /// arrives within the cooldown either replaces it, if stronger, or is dropped. Because a
    /// replacement carries its own later time, a steady run of candidates 2 s apart keeps merging
    /// into one event.
    /// </summary>
    private static void AddStrongest(List<TelemetryHighlight> target, TelemetryHighlight candidate, TimeSpan cooldown)
    {
        if (target.Count == 0 || candidate.SourceTime - target[^1].SourceTime > cooldown)
        {
            target.Add(candidate);
            return;
        }

        // Keep a single event for a smooth ramp, while preserving the strongest instant.
        if (candidate.Strength > target[^1].Strength)
            target[^1] = candidate;
    }

    /// <summary>
    /// Builds every detector threshold from this trip's own samples, so the results adapt to the
    /// sampling rate and driving style.
    /// </summary>
    private static AnalysisProfile BuildProfile(IReadOnlyList<Sample> samples)
    {
        var observationIntervals = samples
            .Zip(samples.Skip(1), (left, right) => (right.Time - left.Time).TotalSeconds)
            .Where(value => value > 0)
            .OrderBy(value => value)
            .ToList();

        // With no positive intervals the median falls back to 1 s, and the quartiles fall back to
        // the median.
        double typicalInterval = Quantile(observationIntervals, 0.5, 1);
        double intervalQ1 = Quantile(observationIntervals, 0.25, typicalInterval);
        double intervalQ3 = Quantile(observationIntervals, 0.75, typicalInterval);
        // Uses the upper outlier fence Q3 + 1.5·IQR. For example, intervals 1,1,1,1,2 s give Q1 =
        // Q3 = 1, a fence of 1, and a continuity limit of max(3·1, 1) = 3 s.
        double intervalLimit = intervalQ3 + 1.5 * Math.Max(0, intervalQ3 - intervalQ1);
        if (intervalLimit <= 0)
            intervalLimit = typicalInterval;

        var speeds = samples.Select(item => item.SpeedKmh).OrderBy(value => value).ToList();
        // Only a speed of exactly 0 counts as stopped, so a slower stretch of a steady trip is not a stop.
        double stopSpeedKmh = 0;
        // The median speed separates moving from slow. If half the samples are at 0, the median is
        // 0, so the top speed is used instead. For example, speeds 0,0,0,10 give a moving
        // threshold of 10.
        double movingSpeedKmh = Quantile(speeds, 0.5, stopSpeedKmh);
        if (movingSpeedKmh <= stopSpeedKmh)
            movingSpeedKmh = speeds.LastOrDefault();

        // Mirrors the look-back window of AddMotionChanges, but uses the fence and the 3×typical
        // cap computed here, so the threshold comes from the same kind of measurement it is later
        // compared against.
        var accelerationsMetresPerSecondSquared = new List<double>();
        for (int index = 1; index < samples.Count; index++)
        {
            int start = index - 1;
            while (start > 0
                && samples[index].Time - samples[start].Time < TimeSpan.FromSeconds(0.75)
                && (samples[start].Time - samples[start - 1].Time).TotalSeconds <= intervalLimit)
            {
                start--;
            }

            double elapsedSeconds = (samples[index].Time - samples[start].Time).TotalSeconds;
            if (elapsedSeconds <= 0 || elapsedSeconds > Math.Max(typicalInterval * 3, intervalLimit))
                continue;

            accelerationsMetresPerSecondSquared.Add(
                (samples[index].SpeedKmh - samples[start].SpeedKmh) / 3.6 / elapsedSeconds);
        }

        var positiveAccelerations = accelerationsMetresPerSecondSquared
            .Where(value => value > 0)
            .OrderBy(value => value)
            .ToList();
        var brakingMagnitudes = accelerationsMetresPerSecondSquared
            .Where(value => value < 0)
            .Select(Math.Abs)
            .OrderBy(value => value)
            .ToList();

        // Elevation motion is sustained over a longer period than speed events.
        // Scale the comparison window with the observed telemetry frequency,
        // while retaining enough distance for GPS and barometer noise.
        int elevationWindowSampleCount = Math.Clamp(
            (int)Math.Ceiling(8.0 / Math.Max(0.01, typicalInterval)),
            2,
            samples.Count);
        var elevationWindowDuration = TimeSpan.FromSeconds(8);

        var elevationChanges = new List<double>();
        for (int index = elevationWindowSampleCount; index < samples.Count; index++)
        {
            // Pairs that span more than 12 s (1.5 × 8 s) are left out, so outages do not inflate
            // the elevation statistics.
            if (samples[index].Time - samples[index - elevationWindowSampleCount].Time
                <= elevationWindowDuration * 1.5)
            {
                elevationChanges.Add(samples[index].Altitude - samples[index - elevationWindowSampleCount].Altitude);
            }
        }

        var climbs = elevationChanges.Where(value => value > 0).OrderBy(value => value).ToList();
        var descents = elevationChanges.Where(value => value < 0).Select(Math.Abs).OrderBy(value => value).ToList();

        // The event cooldown and minimum stop duration are both fixed at 5 s. The four motion
        // thresholds are 75th percentiles, so roughly the top quarter of each kind of change
        // qualifies.
        return new AnalysisProfile(
            TimeSpan.FromSeconds(Math.Max(typicalInterval * 3, intervalLimit)),
            TimeSpan.FromSeconds(5),
            elevationWindowDuration,
            TimeSpan.FromSeconds(5),
            stopSpeedKmh,
            movingSpeedKmh,
            Quantile(positiveAccelerations, 0.75, double.PositiveInfinity),
            Quantile(brakingMagnitudes, 0.75, double.PositiveInfinity),
            Quantile(climbs, 0.75, double.PositiveInfinity),
            Quantile(descents, 0.75, double.PositiveInfinity));
    }

    /// <summary>
    /// Expects values sorted in ascending order and interpolates linearly between neighbours. For
    /// example, 2,4,6,8 at 0.75 gives position 2.25 and so 6 + 2·0.25 = 6.5. An empty list returns
    /// the fallback, and a single value returns itself.
    /// </summary>
    private static double Quantile(IReadOnlyList<double> sortedValues, double probability, double fallback)
    {
        if (sortedValues.Count == 0)
            return fallback;
        if (sortedValues.Count == 1)
            return sortedValues[0];

        double position = probability * (sortedValues.Count - 1);
        int lowerIndex = (int)Math.Floor(position);
        int upperIndex = (int)Math.Ceiling(position);
        if (lowerIndex == upperIndex)
            return sortedValues[lowerIndex];

        double fraction = position - lowerIndex;
        return sortedValues[lowerIndex] +
            (sortedValues[upperIndex] - sortedValues[lowerIndex]) * fraction;
    }

    private static string FormatSpeed(double speedKmh, MeasurementSystem measurementSystem)
    {
        // 0.621371… is the km-to-mile factor. Numbers are shown to at most one decimal place in
        // the current culture.
        return measurementSystem == MeasurementSystem.Imperial
            ? $"{speedKmh * 0.621371192237334:0.#} mph"
            : $"{speedKmh:0.#} km/h";
    }

    private static string FormatElevation(double metres, MeasurementSystem measurementSystem)
    {
        // 3.28084 converts metres to feet.
        return measurementSystem == MeasurementSystem.Imperial
            ? $"{metres * 3.28084:0.#} ft"
            : $"{metres:0.#} m";
    }

    /// <summary>
    /// Speed is already clamped to 0 or above here, and Time is unique within a sample list.
    /// </summary>
    private sealed record Sample(TimeSpan Time, double SpeedKmh, double Altitude);

    /// <summary>
    /// Durations and km/h speeds; acceleration and braking thresholds are in m/s², climb and
    /// descent thresholds are in metres.
    /// </summary>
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
