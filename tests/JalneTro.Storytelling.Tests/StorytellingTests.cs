/*
 * Checks the telemetry highlight analyzer and the story planner against a synthetic ride. Track
 * builds 1 Hz samples holding a stop, a sprint and a climb. Analyze turns the samples into
 * highlights with a kind, source time, strength and a description in the requested units.
 * CreatePlan turns the same samples into ordered segments that fit a template's default or a given
 * target duration. Altered copies of the track (a slowed stretch, a missing minute, short lengths)
 * probe where highlights and segments stop being produced.
 */
using JalneTro.Models;
using JalneTro.Storytelling;

public class StorytellingTests
{
    // 1 Hz ride: cruising near 30 km/h, stopped 150-180 s, sprint to 70 km/h at 310-320 s, climbing 2 m/s at 420-460 s.
    static List<TelemetrySample> Track(int seconds = 600) => Enumerable.Range(0, seconds).Select(t => new TelemetrySample(TimeSpan.FromSeconds(t),
        t is >= 150 and < 180 ? 0 : t is >= 300 and < 310 ? 30 + 4 * (t - 300) : t is >= 310 and < 320 ? 70 : t is >= 320 and < 330 ? 70 - 4 * (t - 320) : 30 + 2 * Math.Sin(t),
        100 + 2 * Math.Clamp(t - 420, 0, 40))).ToList();

    /// <summary>
    /// Source video length matching the full 600-sample track.
    /// </summary>
    static readonly TimeSpan TenMinutes = TimeSpan.FromMinutes(10);

    /// <summary>
    /// 70 km/h is 43.5 mph. The climb found is an 8 s window at 2 m/s, so 16 m, which is 52.5 ft.
    /// </summary>
    [Theory]
    [InlineData(MeasurementSystem.Metric, "Maximum speed: 70 km/h", "Climbed 16 m in 8 s")]
    [InlineData(MeasurementSystem.Imperial, "Maximum speed: 43.5 mph", "Climbed 52.5 ft in 8 s")]
    public void FindsTheClimbStopAndSprint(MeasurementSystem units, string top, string climb)
    {
        var found = TelemetryHighlightAnalyzer.Analyze(Track(), units);
        // The stop lasts 30 s (150 to 179), and its strength must be at least 29.
        Assert.Contains(found, h => h is { Kind: TelemetryHighlightKind.Stop, SourceTime.TotalSeconds: 150 } && h.Strength >= 29);
        Assert.Contains(found, h => h.Kind == TelemetryHighlightKind.MaximumSpeed && h.SourceTime.TotalSeconds == 310 && h.Description == top);
        // The climb is reported inside the 420 to 460 s rise, not at either end of it.
        Assert.Contains(found, h => h.Kind == TelemetryHighlightKind.Climb && h.SourceTime.TotalSeconds is > 420 and < 460 && h.Description == climb);
        Assert.DoesNotContain(found, h => h.Kind is TelemetryHighlightKind.Descent or TelemetryHighlightKind.TelemetryGap);
    }

    [Fact]
    public void ASlowerStretchOfASteadyTripIsNotAStop()
    {
        // 20 km/h for 20 s stays far above zero, so it counts as a slowdown, not a stop.
        var track = Track().Select(s => s.Time.TotalSeconds is >= 240 and < 260 ? s with { SpeedKmh = 20 } : s).ToList();
        Assert.DoesNotContain(TelemetryHighlightAnalyzer.Analyze(track), h => h.Kind == TelemetryHighlightKind.Stop && h.SourceTime.TotalSeconds is >= 240 and < 260);
    }

    [Fact]
    public void GapIsReportedAndNoStopIsInferredAcrossIt()
    {
        // Stopped 3 s before and 3 s after a minute without data: neither side is a 5 s stop.
        var track = Track().Where(s => s.Time.TotalSeconds is < 141 or >= 200)
            .Select(s => s.Time.TotalSeconds is >= 137 and < 204 ? s with { SpeedKmh = 0 } : s).ToList();
        var found = TelemetryHighlightAnalyzer.Analyze(track);
        // Samples 141 to 199 are missing, so the gap runs from 140 to 200. It is reported at its
        // midpoint, 170, with strength 60, its length in seconds.
        Assert.Contains(found, h => h is { Kind: TelemetryHighlightKind.TelemetryGap, SourceTime.TotalSeconds: 170, Strength: 60 });
        Assert.DoesNotContain(found, h => h.Kind == TelemetryHighlightKind.Stop);
    }

    /// <summary>
    /// A null list and a single sample both give an empty result rather than an exception.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(1)]
    public void TooLittleTelemetryHasNoHighlights(int? count) =>
        Assert.Empty(TelemetryHighlightAnalyzer.Analyze(count is { } n ? Track(n) : null!));

    [Theory]
    [InlineData(StoryTemplateKind.PerformanceHighlights, "Maximum speed: 70 km/h")]
    [InlineData(StoryTemplateKind.RouteStory, "Journey start")]
    [InlineData(StoryTemplateKind.QuickSocialHighlight, "Maximum speed: 70 km/h")]
    [InlineData(StoryTemplateKind.FullJourneyRecap, "Journey destination")]
    public void PlansEachTemplateFromTelemetry(StoryTemplateKind kind, string label)
    {
        // Each template's own default duration is used as the target.
        var template = AdaptiveStoryPlanner.Templates.Single(t => t.Kind == kind);
        var target = TimeSpan.FromSeconds(template.DefaultDurationSeconds);
        var plan = AdaptiveStoryPlanner.CreatePlan(Track(), TenMinutes, kind, target, trimWhenSourceFits: true);
        Assert.Equal(template, plan.Template);
        Assert.True(plan.DetectedMomentCount > 0);
        Assert.Contains(plan.Segments, s => s.Label == label);
        // The planned length must hit the target within 10 ms.
        Assert.Equal(target.TotalSeconds, plan.PlannedDuration.TotalSeconds, 0.01);
        var timeline = TimeSpan.Zero;
        // Segments sit end to end on the timeline, stay inside the source, and never start before
        // the previous one ends in source time.
        for (var i = 0; i < plan.Segments.Count; i++)
        {
            var segment = plan.Segments[i];
            Assert.Equal(timeline, segment.TimelineStart);
            Assert.True(segment.SourceStart >= TimeSpan.Zero && segment.SourceEnd <= TenMinutes);
            if (i > 0) Assert.True(segment.SourceStart >= plan.Segments[i - 1].SourceEnd);
            timeline += segment.Duration;
        }
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(40, 1)]
    public void ShortOrEmptySourcesKeepTheWholeVideo(int seconds, int segments)
    {
        // Without trimming, a source no longer than the target is kept whole. 0 s gives no
        // segment, and 40 s gives one segment spanning all 40 s.
        var plan = AdaptiveStoryPlanner.CreatePlan(Track(seconds), TimeSpan.FromSeconds(seconds), StoryTemplateKind.RouteStory, TimeSpan.FromMinutes(1));
        Assert.Equal(segments, plan.Segments.Count);
        Assert.Equal(TimeSpan.FromSeconds(seconds), plan.PlannedDuration);
    }

    [Fact]
    public void TrimmingAFittingSourceKeepsAtMostSeventyPercentOfActiveMoments()
    {
        // With trimming, a 40 s source is cut to at most 28 s, which is 70% of it, and every kept
        // segment comes from a highlight.
        var plan = AdaptiveStoryPlanner.CreatePlan(Track(40), TimeSpan.FromSeconds(40), StoryTemplateKind.RouteStory, TimeSpan.FromMinutes(1), trimWhenSourceFits: true);
        Assert.NotEmpty(plan.Segments);
        Assert.True(plan.PlannedDuration.TotalSeconds <= 28);
        Assert.All(plan.Segments, s => Assert.NotNull(s.HighlightKind));
    }

    [Fact]
    public void WithoutSmartCutsEachMomentIsAThreeSecondClipInPlace()
    {
        // Telemetry runs 10 s ahead of the video, so the sprint's top speed at telemetry 310 s
        // lands at video 300 s.
        var plan = AdaptiveStoryPlanner.CreatePlan(Track(), TenMinutes, StoryTemplateKind.RouteStory, TimeSpan.FromMinutes(1),
            treatment: new StoryTreatment { UseSmartCuts = false }, telemetryOffset: TimeSpan.FromSeconds(10));
        // Each moment becomes a 3 s clip placed at its own source time.
        Assert.All(plan.Segments, s => Assert.Equal((s.SourceStart, TimeSpan.FromSeconds(3)), (s.EffectiveTimelineStart, s.Duration)));
        Assert.Contains(plan.Segments, s => s is { HighlightKind: TelemetryHighlightKind.MaximumSpeed, SourceStart.TotalSeconds: 300 });
        // Telemetry gaps are not turned into clips.
        Assert.DoesNotContain(plan.Segments, s => s.HighlightKind == TelemetryHighlightKind.TelemetryGap);
    }
}
