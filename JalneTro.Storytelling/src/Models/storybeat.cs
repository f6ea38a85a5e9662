/*
 * Immutable records for generated stories: presentation options with defaults, a template
 * description, and a segment mapping a span of source footage onto the timeline.
 */
using System;

namespace JalneTro.Models;

public sealed record StoryTreatment
{
    public StoryTransitionStyle Transition { get; init; } = StoryTransitionStyle.DipToBlack;
    public bool ShowGeneratedTitles { get; init; } = true;
    public bool SyncCutsToBeat { get; init; } = true;
    public int BeatsPerMinute { get; init; } = 120;
    public StoryAspectRatio AspectRatio { get; init; }
    public StoryWidgetLayout WidgetLayout { get; init; } = StoryWidgetLayout.SafeMargins;
    public StoryTitlePosition TitlePosition { get; init; } = StoryTitlePosition.BottomLeft;
    public StoryTitleStyle TitleStyle { get; init; }
    public bool UseSmartCuts { get; init; } = true;
}

public sealed record StoryTemplateDefinition(StoryTemplateKind Kind, string Name, string Description, int DefaultDurationSeconds);

public sealed record StorySegment(TimeSpan SourceStart, TimeSpan Duration, string Label, TelemetryHighlightKind? HighlightKind = null, TimeSpan? TimelineStart = null)
{
    public TimeSpan SourceEnd => SourceStart + Duration;
    /// <summary>
    /// With no TimelineStart, a segment starting at source 10 s is placed at 10 s; with
    /// TimelineStart 3 s it is placed at 3 s but still reads source 10–15 s for a 5 s Duration.
    /// </summary>
    public TimeSpan EffectiveTimelineStart => TimelineStart ?? SourceStart;
}
