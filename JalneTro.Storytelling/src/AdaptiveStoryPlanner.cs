/*
 * Turns a video's length, optional telemetry and a chosen template into a StoryPlan of source-time
 * segments. CreatePlan clamps the requested length to the source and keeps the whole video as one
 * segment when it already fits, unless smart trimming was asked for. Otherwise it shifts telemetry
 * highlights into video time and scores them by template priority. It then sizes the scenes and
 * picks them either greedily by score or one per equal journey section. Optional beat snapping
 * resizes the segments before each one is stamped with a cumulative timeline start.
 */
using JalneTro.Models;

namespace JalneTro.Storytelling;

public static class AdaptiveStoryPlanner
{
    /// <summary>
    /// Floor for scene length, for the lower clamp on the target, and, doubled to 6 s, for the
    /// shortest source that may still be trimmed when it fits.
    /// </summary>
    private const double MinimumSceneSeconds = 3;
    private const double MaximumSceneSeconds = 10;
    /// <summary>
    /// Share of a fitting source kept when it is trimmed anyway: a 20 s source with a 30 s request
    /// gets a 14 s target.
    /// </summary>
    private const double ShortVideoKeepFraction = 0.70;

    public static StoryPlan CreatePlan(
        IReadOnlyList<TelemetrySample>? telemetry,
        TimeSpan sourceDuration,
        StoryTemplateKind templateKind,
        TimeSpan requestedDuration,
        MeasurementSystem measurementSystem = MeasurementSystem.Metric,
        StoryTreatment? treatment = null,
        TimeSpan telemetryOffset = default,
        bool trimWhenSourceFits = false)
    {
        // First throws InvalidOperationException when templateKind has no entry in Templates.
        var template = Templates.First(item => item.Kind == templateKind);
        treatment ??= new StoryTreatment();
        // A zero or negative source yields no segments, and the limit stays the unclamped request.
        if (sourceDuration <= TimeSpan.Zero)
            return new StoryPlan(template, requestedDuration, sourceDuration, Array.Empty<StorySegment>(), 0) { Treatment = treatment };

        var maximumSeconds = sourceDuration.TotalSeconds;
        // Example: a 60 s request on a 45 s source gives 45, and a 1 s request gives 3. For a 2 s
        // source the lower bound drops to 2, so Clamp's minimum never exceeds its maximum.
        var targetSeconds = Math.Clamp(requestedDuration.TotalSeconds, Math.Min(MinimumSceneSeconds, maximumSeconds), maximumSeconds);
        // A 0.05 s tolerance, so a 30.04 s source still counts as fitting a 30 s request.
        var sourceFitsTarget = maximumSeconds <= targetSeconds + 0.05;
        var effectiveLimit = TimeSpan.FromSeconds(targetSeconds);
        // When a fitting source is trimmed, the plan's limit reports the original request rather
        // than the clamped source length.
        if (trimWhenSourceFits && sourceFitsTarget && requestedDuration > effectiveLimit)
            effectiveLimit = requestedDuration;

        // The whole video is kept unless trimWhenSourceFits, UseSmartCuts and a source of at least
        // 6 s all hold.
        if (sourceFitsTarget && (!trimWhenSourceFits || !treatment.UseSmartCuts || maximumSeconds < MinimumSceneSeconds * 2))
            return KeepFullVideo(template, effectiveLimit, sourceDuration, treatment);

        // A sample at telemetryOffset + t maps to video time t. Samples outside 0..sourceDuration
        // after the shift are dropped before analysis, and highlight times are shifted the same
        // way and checked again. Gap highlights never become scenes.
        var highlights = TelemetryHighlightAnalyzer.Analyze(
            telemetry?.Where(point => point.Time - telemetryOffset >= TimeSpan.Zero
                && point.Time - telemetryOffset <= sourceDuration).ToArray(),
            measurementSystem)
            .Select(item => item with { SourceTime = item.SourceTime - telemetryOffset })
            .Where(item => item.SourceTime >= TimeSpan.Zero && item.SourceTime <= sourceDuration)
            .Where(item => item.Kind != TelemetryHighlightKind.TelemetryGap)
            .ToList();

        if (!treatment.UseSmartCuts)
        {
            // Without smart cuts, each highlight gets a clip of up to 3 s from its own time,
            // shortened near the end. At 58.5 s of a 60 s source the clip is 1.5 s, and a
            // highlight exactly at the end gets 0 s and is dropped. These clips skip beat snapping
            // and timeline stamping.
            var continuousSegments = highlights
                .Select(item => new StorySegment(
                    item.SourceTime,
                    TimeSpan.FromSeconds(Math.Min(3, Math.Max(0, (sourceDuration - item.SourceTime).TotalSeconds))),
                    DescribeHighlight(item),
                    item.Kind,
                    item.SourceTime))
                .Where(segment => segment.Duration > TimeSpan.Zero)
                .ToList();
            return new StoryPlan(template, effectiveLimit, sourceDuration, continuousSegments, highlights.Count)
            {
                Treatment = treatment
            };
        }

        // Fitting sources are cut down to 70% so that trimming actually shortens them.
        var effectiveTargetSeconds = sourceFitsTarget
            ? Math.Min(targetSeconds, maximumSeconds * ShortVideoKeepFraction)
            : targetSeconds;
        var candidates = CreateCandidates(highlights, templateKind, maximumSeconds);
        if (sourceFitsTarget)
        {
            // Null Kind marks the route start and destination markers, so a fitting source keeps
            // only real telemetry moments, excluding stops.
            candidates.RemoveAll(candidate => candidate.Kind is null or TelemetryHighlightKind.Stop);
        }
        // Preferred scene length per template, used only to derive the scene count.
        var minimumSceneSeconds = templateKind switch
        {
            StoryTemplateKind.QuickSocialHighlight => 5,
            StoryTemplateKind.PerformanceHighlights => 7,
            StoryTemplateKind.RouteStory => 8,
            StoryTemplateKind.FullJourneyRecap => 9,
            _ => 7
        };
        // Examples: QuickSocialHighlight at 30 s gives 6 scenes of 5 s. PerformanceHighlights at
        // 60 s gives round(8.57) = 9 scenes of about 6.67 s. Counts are capped at 10, or 14 for
        // the full recap.
        var sceneCount = Math.Max(1, (int)Math.Round(effectiveTargetSeconds / minimumSceneSeconds));
        sceneCount = Math.Min(sceneCount, templateKind == StoryTemplateKind.FullJourneyRecap ? 14 : 10);
        var sceneSeconds = effectiveTargetSeconds / sceneCount;
        // Merges scenes until each lasts at least 3 s or only one is left.
        while (sceneCount > 1 && sceneSeconds < MinimumSceneSeconds)
        {
            sceneCount--;
            sceneSeconds = effectiveTargetSeconds / sceneCount;
        }
        // Example: PerformanceHighlights at 120 s is capped at 10 scenes of 12 s, then becomes 12
        // scenes of 10 s. Because of the cap of 14, a 180 s recap stays at 14 scenes of about
        // 12.86 s.
        if (sceneSeconds > MaximumSceneSeconds)
        {
            sceneCount = Math.Min(14, (int)Math.Ceiling(effectiveTargetSeconds / MaximumSceneSeconds));
            sceneSeconds = effectiveTargetSeconds / sceneCount;
        }

        var segments = BuildSegmentsByJourneySections(
            candidates,
            templateKind,
            maximumSeconds,
            sceneCount,
            sceneSeconds,
            sourceFitsTarget);

        // An empty selection, such as a trimmed fitting source with no candidates, falls back to
        // the full video but still reports the highlight count.
        if (segments.Count == 0)
            return KeepFullVideo(template, effectiveLimit, sourceDuration, treatment, highlights.Count);

        if (treatment.SyncCutsToBeat)
            segments = SnapSegmentsToBeat(segments, treatment.BeatsPerMinute, sourceDuration);

        // Lays the segments back to back: durations 4 s and 5 s start at 0 s and 4 s on the output
        // timeline.
        var timelineCursor = TimeSpan.Zero;
        segments = segments.Select(segment =>
        {
            var stamped = segment with { TimelineStart = timelineCursor };
            timelineCursor += segment.Duration;
            return stamped;
        }).ToList();

        return new StoryPlan(template, effectiveLimit, sourceDuration, segments, highlights.Count) { Treatment = treatment };
    }

    /// <summary>
    /// A single segment spanning the whole source. The highlight count defaults to 0 for the early
    /// fit case, where telemetry is never analysed.
    /// </summary>
    private static StoryPlan KeepFullVideo(
        StoryTemplateDefinition template,
        TimeSpan lengthLimit,
        TimeSpan sourceDuration,
        StoryTreatment treatment,
        int highlightCount = 0) =>
        new(
            template,
            lengthLimit,
            sourceDuration,
            new[]
            {
                new StorySegment(TimeSpan.Zero, sourceDuration, "Complete journey")
            },
            highlightCount)
        {
            Treatment = treatment
        };

    private static IReadOnlyList<StorySegment> SnapSegmentsToBeat(
        IReadOnlyList<StorySegment> segments,
        int beatsPerMinute,
        TimeSpan sourceDuration)
    {
        // Each cumulative cut point is rounded to a beat multiple, with tempo clamped to 50..220
        // bpm (120 bpm gives 0.5 s). Example: two 6.3 s segments get a first cut at round(12.6) ×
        // 0.5 = 6.5 s, so they become 6.5 s and 6.1 s. Segments are assumed ordered by
        // SourceStart, which both builders return.
        var beatSeconds = 60.0 / Math.Clamp(beatsPerMinute, 50, 220);
        var snapped = new List<StorySegment>(segments.Count);
        var sourceSeconds = segments.Sum(segment => segment.Duration.TotalSeconds);
        var accumulated = 0.0;
        for (var index = 0; index < segments.Count; index++)
        {
            var segment = segments[index];
            // The last boundary is the original total, so rounding never changes the overall
            // length.
            var boundary = index == segments.Count - 1
                ? sourceSeconds
                : Math.Round((accumulated + segment.Duration.TotalSeconds) / beatSeconds) * beatSeconds;
            // Caps a segment so it cannot run into the next segment's source start or past the end
            // of the source.
            var maximumDuration = (index + 1 < segments.Count ? segments[index + 1].SourceStart : sourceDuration) - segment.SourceStart;
            // Requests at least 0.1 s when the rounded boundary lands at or before the running
            // total. The duration also never exceeds the time still owed to the total.
            var duration = Math.Min(Math.Max(0, maximumDuration.TotalSeconds), Math.Min(sourceSeconds - accumulated, Math.Max(0.1, boundary - accumulated)));
            // Near-empty segments are dropped, and their time falls into remaining below.
            if (duration <= 0.05)
                continue;
            snapped.Add(segment with { Duration = TimeSpan.FromSeconds(duration) });
            accumulated += duration;
        }

        // Time lost to drops or caps is handed back from the last segment backwards, each limited
        // by free source time before the next segment. With no room anywhere, the total ends
        // shorter.
        var remaining = sourceSeconds - snapped.Sum(segment => segment.Duration.TotalSeconds);
        for (var index = snapped.Count - 1; index >= 0 && remaining > 0.000001; index--)
        {
            var segment = snapped[index];
            var maximumExtension = (index + 1 < snapped.Count ? snapped[index + 1].SourceStart : sourceDuration) - segment.SourceEnd;
            var extension = Math.Min(Math.Max(0, maximumExtension.TotalSeconds), remaining);
            snapped[index] = segment with { Duration = segment.Duration + TimeSpan.FromSeconds(extension) };
            remaining -= extension;
        }
        return snapped;
    }

    private static List<Candidate> CreateCandidates(IReadOnlyList<TelemetryHighlight> highlights, StoryTemplateKind templateKind, double sourceSeconds)
    {
        // Within each kind, highlights are sorted by ascending Strength, so the array index ranks
        // relative strength.
        var ranks = highlights.GroupBy(item => item.Kind)
            .ToDictionary(group => group.Key, group => group.OrderBy(item => item.Strength).ToArray());
        var candidates = highlights
            .Select(item => new Candidate(Math.Clamp(item.SourceTime.TotalSeconds, 0, sourceSeconds), DescribeHighlight(item), Score(item, ranks, templateKind), item.Kind))
            .ToList();
        if (templateKind is StoryTemplateKind.RouteStory or StoryTemplateKind.FullJourneyRecap)
        {
            var routeScore = GetEventPriority(templateKind).Count + 1;
            // Route markers score 7 (six priority kinds + 1), above any highlight score, which is
            // at most 6 + 1/7.
            candidates.Add(new Candidate(0, "Journey start", routeScore));
            candidates.Add(new Candidate(sourceSeconds, "Journey destination", routeScore));
        }
        return candidates;
    }

    private sealed record Candidate(double SourceSeconds, string Label, double Score, TelemetryHighlightKind? Kind = null);

    /// <summary>
    /// The category gives 6 for the first priority kind down to 1 for the last, and 0 for unlisted
    /// kinds. Strength rank adds up to 1/7, which never crosses into the next category. Example:
    /// the strongest of three Climbs in RouteStory scores 6 + 1/7. A lone highlight of its kind
    /// gets the full bonus.
    /// </summary>
    private static double Score(TelemetryHighlight highlight, IReadOnlyDictionary<TelemetryHighlightKind, TelemetryHighlight[]> ranks, StoryTemplateKind templateKind)
    {
        var priority = GetEventPriority(templateKind);
        var priorityIndex = priority.ToList().IndexOf(highlight.Kind);
        var categoryScore = priorityIndex < 0 ? 0 : priority.Count - priorityIndex;
        var records = ranks[highlight.Kind];
        // Highlights that compare equal all take the index of the first match.
        var recordIndex = Array.FindIndex(records, item => item == highlight);
        var relativePosition = records.Length <= 1 ? 1.0 : (double)recordIndex / (records.Length - 1);
        return categoryScore + (relativePosition / (priority.Count + 1));
    }

    /// <summary>
    /// The order sets the category score used in Score, so reordering changes which events win.
    /// </summary>
    private static IReadOnlyList<TelemetryHighlightKind> GetEventPriority(StoryTemplateKind templateKind) =>
        templateKind switch
        {
            StoryTemplateKind.RouteStory => new[]
            {
                TelemetryHighlightKind.Climb, TelemetryHighlightKind.Descent,
                TelemetryHighlightKind.MaximumSpeed, TelemetryHighlightKind.Acceleration,
                TelemetryHighlightKind.Braking, TelemetryHighlightKind.Stop
            },
            StoryTemplateKind.FullJourneyRecap => new[]
            {
                TelemetryHighlightKind.MaximumSpeed, TelemetryHighlightKind.Climb,
                TelemetryHighlightKind.Descent, TelemetryHighlightKind.Acceleration,
                TelemetryHighlightKind.Braking, TelemetryHighlightKind.Stop
            },
            _ => new[]
            {
                TelemetryHighlightKind.MaximumSpeed, TelemetryHighlightKind.Acceleration,
                TelemetryHighlightKind.Braking, TelemetryHighlightKind.Climb,
                TelemetryHighlightKind.Descent, TelemetryHighlightKind.Stop
            }
        };

    private static IReadOnlyList<StorySegment> BuildSegmentsByJourneySections(
        IReadOnlyList<Candidate> candidates,
        StoryTemplateKind templateKind,
        double sourceSeconds,
        int sceneCount,
        double sceneSeconds,
        bool highlightsOnly)
    {
        // Greedy pass: each candidate sits 40% into its scene, clamped to the source. A candidate
        // at 20 s with 5 s scenes spans 18–23 s. Overlapping placements are skipped.
        if (highlightsOnly || templateKind is StoryTemplateKind.PerformanceHighlights or StoryTemplateKind.QuickSocialHighlight)
        {
            var selected = new List<StorySegment>();
            foreach (var candidate in candidates.OrderByDescending(item => item.Score))
            {
                var start = Math.Clamp(candidate.SourceSeconds - sceneSeconds * .4, 0, Math.Max(0, sourceSeconds - sceneSeconds));
                var end = start + sceneSeconds;
                if (selected.Any(item => start < item.SourceEnd.TotalSeconds && end > item.SourceStart.TotalSeconds))
                    continue;

                selected.Add(new StorySegment(
                    TimeSpan.FromSeconds(start),
                    TimeSpan.FromSeconds(sceneSeconds),
                    candidate.Label,
                    candidate.Kind));
                if (selected.Count == sceneCount)
                    return selected.OrderBy(item => item.SourceStart).ToArray();
            }

            // Trimmed fitting sources accept fewer scenes than requested.
            if (highlightsOnly)
                return selected.OrderBy(item => item.SourceStart).ToArray();

            // Fills with centred scenes in the largest gap, but only if something was chosen.
            // Example: with 10–15 s taken in a 60 s source and 5 s scenes, the gaps are 0–10 and
            // 15–60, so the new scene starts at 35 s.
            while (selected.Count > 0 && selected.Count < sceneCount)
            {
                var occupied = selected.OrderBy(item => item.SourceStart).ToArray();
                var gaps = new List<(double Start, double End)>();
                var cursor = 0.0;
                foreach (var segment in occupied)
                {
                    gaps.Add((cursor, segment.SourceStart.TotalSeconds));
                    cursor = segment.SourceEnd.TotalSeconds;
                }
                gaps.Add((cursor, sourceSeconds));

                var largest = gaps.OrderByDescending(item => item.End - item.Start).First();
                if (largest.End - largest.Start < sceneSeconds)
                    break;
                var start = (largest.Start + largest.End - sceneSeconds) / 2;
                selected.Add(new StorySegment(
                    TimeSpan.FromSeconds(start),
                    TimeSpan.FromSeconds(sceneSeconds),
                    "Journey moment"));
            }

            // A still-short selection is discarded, and the section method below runs instead.
            if (selected.Count == sceneCount)
                return selected.OrderBy(item => item.SourceStart).ToArray();
        }

        // Splits the source into sceneCount equal sections and centres one scene on each section's
        // best candidate, or on its midpoint. Example: 120 s with 4 scenes of 8 s gives 30 s
        // sections, and a candidate at 31 s starts at Clamp(27, 30, 52) = 30.
        var representedScenes = new List<StorySegment>(sceneCount);
        var sectionSeconds = sourceSeconds / sceneCount;
        for (var index = 0; index < sceneCount; index++)
        {
            var sectionStart = index * sectionSeconds;
            var sectionEnd = index == sceneCount - 1 ? sourceSeconds : (index + 1) * sectionSeconds;
            var best = candidates
                .Where(item => IsInSection(item.SourceSeconds, sectionStart, sectionEnd, index, sceneCount))
                .OrderByDescending(item => item.Score)
                .FirstOrDefault();
            var representative = best?.SourceSeconds ?? (sectionStart + sectionEnd) / 2;
            var label = best?.Label ?? RepresentativeLabel(templateKind, index, sceneCount);
            var sectionDuration = sectionEnd - sectionStart;
            // When a section is shorter than a scene, the segment shrinks to fill the section.
            var segmentSeconds = Math.Min(sceneSeconds, sectionDuration);
            var start = Math.Clamp(representative - segmentSeconds / 2, sectionStart, sectionEnd - segmentSeconds);
            representedScenes.Add(new StorySegment(
                TimeSpan.FromSeconds(start),
                TimeSpan.FromSeconds(segmentSeconds),
                label,
                best?.Kind));
        }

        return representedScenes;
    }

    /// <summary>
    /// Sections are half-open, except the last, which includes its end so a destination marker at
    /// the source end lands there.
    /// </summary>
    private static bool IsInSection(double sourceSeconds, double sectionStart, double sectionEnd, int sectionIndex, int sectionCount)
    {
        return sectionIndex == sectionCount - 1
            ? sourceSeconds >= sectionStart && sourceSeconds <= sectionEnd
            : sourceSeconds >= sectionStart && sourceSeconds < sectionEnd;
    }

    /// <summary>
    /// Five non-recap scenes read Opening, Early journey, Mid-route, Final stretch, Closing. With
    /// four scenes, index 2 is Final stretch, because that check comes before Mid-route. The recap
    /// numbers its middle scenes, so index 2 becomes "Journey chapter 03".
    /// </summary>
    private static string RepresentativeLabel(StoryTemplateKind templateKind, int index, int sceneCount)
    {
        if (index == 0)
            return "Opening";
        if (index == sceneCount - 1)
            return "Closing";
        if (templateKind == StoryTemplateKind.FullJourneyRecap)
            return $"Journey chapter {index + 1:00}";
        if (index == 1)
            return "Early journey";
        if (index == sceneCount - 2)
            return "Final stretch";
        if (index == sceneCount / 2)
            return "Mid-route";
        return $"Route chapter {index + 1:00}";
    }

    /// <summary>
    /// Ordinal phrase rewrites, which leave the description unchanged when the phrase is absent.
    /// </summary>
    private static string DescribeHighlight(TelemetryHighlight highlight) =>
        highlight.Kind switch
        {
            TelemetryHighlightKind.MaximumSpeed => highlight.Description,
            TelemetryHighlightKind.Acceleration => highlight.Description.Replace("Speed increased by", "Acceleration +", StringComparison.Ordinal),
            TelemetryHighlightKind.Braking => highlight.Description.Replace("Speed decreased by", "Deceleration", StringComparison.Ordinal),
            _ => highlight.Description
        };

    /// <summary>
    /// CreatePlan looks up its template here by Kind, so every kind passed in needs an entry.
    /// </summary>
    public static IReadOnlyList<StoryTemplateDefinition> Templates { get; } = new[]
    {
        new StoryTemplateDefinition(StoryTemplateKind.PerformanceHighlights,"Performance highlights","Builds a fast recap around speed, acceleration, braking and elevation events.",60),
        new StoryTemplateDefinition(StoryTemplateKind.RouteStory,"Route story","Balances the start, route progression, notable telemetry moments and destination.",60),
        new StoryTemplateDefinition(StoryTemplateKind.QuickSocialHighlight,"Quick social highlight","Creates a short, energetic sequence using the strongest moments available.",30),
        new StoryTemplateDefinition(StoryTemplateKind.FullJourneyRecap,"Full journey recap","Samples the whole journey while prioritizing its most meaningful moments.",90)
    };
}
