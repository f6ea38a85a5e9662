/*
 * Turns a video's telemetry into a StoryPlan of clips for a chosen template. CreatePlan clamps the
 * requested length and returns early for empty or short sources. Otherwise it shifts the analyzed
 * highlights into video time and then takes one of two paths. Without smart cuts, each highlight
 * becomes a short clip. With smart cuts, highlights are scored by template priority, the source is
 * split into equal sections, and each section keeps its best-scored moment. Clips may then be
 * snapped to a beat grid, and each is given a running timeline start.
 */
using JalneTro.Models;

namespace JalneTro.Helpers;

internal static class AdaptiveStoryPlanner
{
    /// <summary>
    /// Bounds used when choosing how many scenes to cut; the beat snap applies its own 3-second
    /// floor.
    /// </summary>
    private const double MinimumSceneSeconds = 3d;
    private const double MaximumSceneSeconds = 10d;

    /// <summary>
    /// CreatePlan looks templates up by kind with First, so every StoryTemplateKind it is called
    /// with needs an entry here.
    /// </summary>
    public static IReadOnlyList<StoryTemplateDefinition> Templates { get; } =
    [
        new(StoryTemplateKind.PerformanceHighlights, "Performance highlights", "Builds a fast recap around speed, acceleration, braking and elevation events.", 60),
        new(StoryTemplateKind.RouteStory, "Route story", "Balances the start, route progression, notable telemetry moments and destination.", 60),
        new(StoryTemplateKind.QuickSocialHighlight, "Quick social highlight", "Creates a short, energetic sequence using the strongest moments available.", 30),
        new(StoryTemplateKind.FullJourneyRecap, "Full journey recap", "Samples the whole journey while prioritizing its most meaningful moments.", 90)
    ];

    public static StoryPlan CreatePlan(
        IReadOnlyList<Alvilix.MP4Reader.KLV> telemetry,
        TimeSpan sourceDuration,
        StoryTemplateKind templateKind,
        TimeSpan requestedDuration,
        MeasurementSystem measurementSystem = MeasurementSystem.Metric,
        StoryTreatment? treatment = null,
        TimeSpan telemetryOffset = default)
    {
        // First throws InvalidOperationException if no template has this kind.
        var selectedTemplate = Templates.First(item => item.Kind == templateKind);
        treatment ??= new StoryTreatment();
        if (sourceDuration <= TimeSpan.Zero)
            return new StoryPlan(selectedTemplate, requestedDuration, sourceDuration, Array.Empty<StorySegment>(), 0) { Treatment = treatment };

        // The lower bound is the smaller of 3 s and the source, so the range is never inverted.
        // Examples: a 120 s source with 60 s requested gives 60; a 2 s source gives 2; a 1 s
        // request on a 120 s source gives 3.
        double targetSeconds = Math.Clamp(requestedDuration.TotalSeconds, Math.Min(MinimumSceneSeconds, sourceDuration.TotalSeconds), sourceDuration.TotalSeconds);
        // A source no more than 0.05 s longer than the target is used whole as one clip, with no
        // telemetry analysis.
        if (sourceDuration.TotalSeconds <= targetSeconds + 0.05)
            return new StoryPlan(selectedTemplate, TimeSpan.FromSeconds(targetSeconds), sourceDuration, new[] { new StorySegment(TimeSpan.Zero, sourceDuration, "Complete journey") }, 0) { Treatment = treatment };

        // Highlight times are moved from telemetry time into video time by subtracting the offset.
        // Anything that falls outside the video, and any telemetry gaps, is dropped before
        // counting or scoring.
        var highlights = TelemetryHighlightAnalyzer.Analyze(telemetry, measurementSystem)
            .Select(highlight => highlight with { SourceTime = highlight.SourceTime - telemetryOffset })
            .Where(highlight => highlight.SourceTime >= TimeSpan.Zero && highlight.SourceTime <= sourceDuration)
            .Where(item => item.Kind != TelemetryHighlightKind.TelemetryGap)
            .ToList();
        if (!treatment.UseSmartCuts)
        {
            // Each highlight gets a clip of up to 3 s starting at its moment, cut short near the
            // end of the video. A highlight exactly at the end yields zero length and is removed.
            // The target length is recorded but does not limit the number of clips.
            var chronological = highlights.Select(highlight =>
                    new StorySegment(
                        highlight.SourceTime,
                        TimeSpan.FromSeconds(Math.Min(3d, Math.Max(0d, (sourceDuration - highlight.SourceTime).TotalSeconds))),
                        DescribeHighlight(highlight),
                        highlight.Kind,
                        highlight.SourceTime))
                .Where(segment => segment.Duration > TimeSpan.Zero)
                .ToList();
            return new StoryPlan(selectedTemplate, TimeSpan.FromSeconds(targetSeconds), sourceDuration, chronological, highlights.Count) { Treatment = treatment };
        }
        var candidates = CreateCandidates(highlights, templateKind, sourceDuration.TotalSeconds);

        // Typical scene length per template, used only to derive the scene count.
        double representativeSeconds = templateKind switch
        {
            StoryTemplateKind.QuickSocialHighlight => 5d,
            StoryTemplateKind.PerformanceHighlights => 7d,
            StoryTemplateKind.RouteStory => 8d,
            StoryTemplateKind.FullJourneyRecap => 9d,
            _ => 7d
        };
        double representativeSceneSeconds = representativeSeconds;
        // Example: a 60 s RouteStory gives Math.Round(7.5), which is 8 scenes of 7.5 s. A 30 s
        // quick highlight gives 6 scenes of 5 s.
        int sceneCount = Math.Max(1, (int)Math.Round(targetSeconds / representativeSceneSeconds));
        sceneCount = Math.Min(sceneCount, templateKind == StoryTemplateKind.FullJourneyRecap ? 14 : 10);

        double sceneSeconds = targetSeconds / sceneCount;
        // Merges scenes until each is at least 3 s long, unless only one scene is left.
        while (sceneCount > 1 && sceneSeconds < MinimumSceneSeconds)
        {
            sceneCount--;
            sceneSeconds = targetSeconds / sceneCount;
        }
        // This only happens when the count cap above was hit. Example: a 200 s
        // PerformanceHighlights plan is capped at 10 scenes of 20 s. It is then recomputed as
        // Math.Min(14, 20), which is 14 scenes of about 14.3 s. So any template can reach 14
        // scenes here, and scenes can still exceed 10 s.
        if (sceneSeconds > MaximumSceneSeconds)
        {
            sceneCount = Math.Min(14, (int)Math.Ceiling(targetSeconds / MaximumSceneSeconds));
            sceneSeconds = targetSeconds / sceneCount;
        }

        IReadOnlyList<StorySegment> segments = BuildSegmentsByJourneySections(candidates, templateKind, sourceDuration.TotalSeconds, sceneCount, sceneSeconds);
        // Snapping can change durations and drop clips, so the timeline starts are assigned only
        // afterwards.
        if (treatment.SyncCutsToBeat)
            segments = SnapSegmentsToBeat(segments, treatment.BeatsPerMinute, sourceDuration);
        // Gives each clip a TimelineStart equal to the summed durations of the clips before it, so
        // the clips play back to back.
        TimeSpan timelineCursor = TimeSpan.Zero;
        segments = segments.Select(segment =>
        {
            var timed = segment with { TimelineStart = timelineCursor };
            timelineCursor += segment.Duration;
            return timed;
        }).ToList();
        return new StoryPlan(selectedTemplate, TimeSpan.FromSeconds(targetSeconds), sourceDuration, segments, highlights.Count) { Treatment = treatment };
    }

    private static IReadOnlyList<StorySegment> SnapSegmentsToBeat(
        IReadOnlyList<StorySegment> segments,
        int beatsPerMinute,
        TimeSpan sourceDuration)
    {
        // Length of one beat. The tempo is clamped to 50–220 BPM, so 120 BPM gives 0.5 s.
        double secondsPerBar = 60d / Math.Clamp(beatsPerMinute, 50, 220);
        var snapped = new List<StorySegment>(segments.Count);
        foreach (var segment in segments)
        {
            // Example at 120 BPM: 7.3 s is 14.6 beats, which rounds to 15 beats, or 7.5 s.
            double duration = Math.Round(segment.Duration.TotalSeconds / secondsPerBar) * secondsPerBar;
            // Forces at least 3 s, then trims to what is left of the source after the clip's
            // start. Clips of 0.05 s or less are discarded.
            duration = Math.Max(3, duration);
            double available = Math.Max(0, (sourceDuration - segment.SourceStart).TotalSeconds);
            duration = Math.Min(duration, available);
            if (duration > 0.05)
                snapped.Add(segment with { Duration = TimeSpan.FromSeconds(duration) });
        }
        return snapped;
    }

    private static List<Candidate> CreateCandidates(IReadOnlyList<TelemetryHighlight> highlights, StoryTemplateKind templateKind, double sourceSeconds)
    {
        // One candidate per highlight, with its time clamped into the source.
        var candidates = highlights.Select(item => new Candidate(
            Math.Clamp(item.SourceTime.TotalSeconds, 0, sourceSeconds),
            DescribeHighlight(item),
            Score(item, highlights, templateKind),
            item.Kind)).ToList();

        if (templateKind is StoryTemplateKind.RouteStory or StoryTemplateKind.FullJourneyRecap)
        {
            // Anchor score is the priority count plus one, which is 7. A highlight scores at most
            // 6 plus a fraction below 1, so the journey start and destination win whichever
            // sections contain them.
            double anchorScore = GetEventPriority(templateKind).Count + 1d;
            candidates.Add(new Candidate(0d, "Journey start", anchorScore, null));
            candidates.Add(new Candidate(sourceSeconds, "Journey destination", anchorScore, null));
        }

        return candidates;
    }

    private static double Score(TelemetryHighlight highlight, IReadOnlyList<TelemetryHighlight> videoHighlights, StoryTemplateKind templateKind)
    {
        var priority = GetEventPriority(templateKind);
        // Earlier kinds in the priority list weigh more. For RouteStory, Climb gives 6 and Stop
        // gives 1, and kinds not in the list give 0.
        int eventIndex = priority.ToList().IndexOf(highlight.Kind);
        double eventWeight = eventIndex < 0 ? 0d : priority.Count - eventIndex;

        // Ranks this highlight among those of its kind, from weakest (0) to strongest (1); a lone
        // highlight counts as 1. Record equality is used, so equal duplicates share the first
        // index.
        var sameKind = videoHighlights.Where(item => item.Kind == highlight.Kind).OrderBy(item => item.Strength).ToList();
        int rank = sameKind.FindIndex(item => item == highlight);
        double strengthRank = sameKind.Count <= 1 ? 1d : rank / (double)(sameKind.Count - 1);

        // The rank is scaled by 1 / (count + 1), so it only orders highlights within the same kind
        // and never lifts one over the next kind. Example: the strongest of three brakings in
        // RouteStory scores 2 + 1/7.
        return eventWeight + (strengthRank / (priority.Count + 1d));
    }

    /// <summary>
    /// PerformanceHighlights and QuickSocialHighlight share the default ordering.
    /// </summary>
    private static IReadOnlyList<TelemetryHighlightKind> GetEventPriority(StoryTemplateKind templateKind) =>
        templateKind switch
        {
            StoryTemplateKind.RouteStory => [TelemetryHighlightKind.Climb, TelemetryHighlightKind.Descent, TelemetryHighlightKind.MaximumSpeed, TelemetryHighlightKind.Acceleration, TelemetryHighlightKind.Braking, TelemetryHighlightKind.Stop],
            StoryTemplateKind.FullJourneyRecap => [TelemetryHighlightKind.MaximumSpeed, TelemetryHighlightKind.Climb, TelemetryHighlightKind.Descent, TelemetryHighlightKind.Acceleration, TelemetryHighlightKind.Braking, TelemetryHighlightKind.Stop],
            _ => [TelemetryHighlightKind.MaximumSpeed, TelemetryHighlightKind.Acceleration, TelemetryHighlightKind.Braking, TelemetryHighlightKind.Climb, TelemetryHighlightKind.Descent, TelemetryHighlightKind.Stop]
        };

    private static IReadOnlyList<StorySegment> BuildSegmentsByJourneySections(
        IReadOnlyList<Candidate> candidates,
        StoryTemplateKind templateKind,
        double sourceSeconds,
        int sceneCount,
        double sceneSeconds)
    {
        var segments = new List<StorySegment>(sceneCount);
        // Splits the whole source into sceneCount equal sections, one scene each, so the picks
        // stay spread across the journey.
        double sectionLength = sourceSeconds / sceneCount;
        for (int index = 0; index < sceneCount; index++)
        {
            double sectionStart = index * sectionLength;
            double sectionEnd = index == sceneCount - 1 ? sourceSeconds : (index + 1) * sectionLength;

            // The highest score wins. OrderByDescending is stable, so ties go to the earlier
            // candidate, and highlights come before the start and destination anchors.
            Candidate? representative = candidates
                .Where(item => IsInSection(item.SourceSeconds, sectionStart, sectionEnd, index, sceneCount))
                .OrderByDescending(item => item.Score)
                .FirstOrDefault();

            // An empty section uses its midpoint and a positional label.
            double representativeSeconds = representative?.SourceSeconds ?? (sectionStart + sectionEnd) / 2d;
            string label = representative?.Label ?? RepresentativeLabel(templateKind, index, sceneCount);

            double sectionDuration = sectionEnd - sectionStart;
            double segmentDuration = Math.Min(sceneSeconds, sectionDuration);
            // Centres the clip on the chosen moment, then keeps it inside the section. Example:
            // section 0–15 s, clip 7.5 s, moment at 0 gives a start of 0. segmentDuration is never
            // longer than the section, so the clamp range is valid.
            double start = Math.Clamp(representativeSeconds - (segmentDuration / 2), sectionStart, sectionEnd - segmentDuration);
            segments.Add(new StorySegment(
                TimeSpan.FromSeconds(start),
                TimeSpan.FromSeconds(segmentDuration),
                label,
                representative?.Kind));
        }

        return segments;
    }

    private static bool IsInSection(double sourceSeconds, double sectionStart, double sectionEnd, int sectionIndex, int sectionCount)
    {
        // Only the last section includes its end, so a moment exactly at sourceSeconds, such as
        // the destination anchor, still falls in a section.
        return sectionIndex == sectionCount - 1
            ? sourceSeconds >= sectionStart && sourceSeconds <= sectionEnd
            : sourceSeconds >= sectionStart && sourceSeconds < sectionEnd;
    }

    /// <summary>
    /// The order of checks decides overlaps. With 3 scenes, index 1 becomes "Early journey" rather
    /// than "Final stretch" or "Mid-route".
    /// </summary>
    private static string RepresentativeLabel(StoryTemplateKind templateKind, int index, int sceneCount)
    {
        if (index == 0) return "Opening";
        if (index == sceneCount - 1) return "Closing";
        if (templateKind == StoryTemplateKind.FullJourneyRecap) return $"Journey chapter {index + 1:00}";
        if (index == 1) return "Early journey";
        if (index == sceneCount - 2) return "Final stretch";
        if (index == sceneCount / 2) return "Mid-route";
        return $"Route chapter {index + 1:00}";
    }

    /// <summary>
    /// Shortens speed-change wording by ordinal text replacement; descriptions without the phrase
    /// pass through unchanged.
    /// </summary>
    private static string DescribeHighlight(TelemetryHighlight highlight) =>
        highlight.Kind switch
        {
            TelemetryHighlightKind.MaximumSpeed => highlight.Description,
            TelemetryHighlightKind.Acceleration => highlight.Description.Replace("Speed increased by", "Acceleration +", StringComparison.Ordinal),
            TelemetryHighlightKind.Braking => highlight.Description.Replace("Speed decreased by", "Braking -", StringComparison.Ordinal),
            _ => highlight.Description
        };

    /// <summary>
    /// Kind is null for the journey start and destination anchors.
    /// </summary>
    private sealed record Candidate(double SourceSeconds, string Label, double Score, TelemetryHighlightKind? Kind);
}
