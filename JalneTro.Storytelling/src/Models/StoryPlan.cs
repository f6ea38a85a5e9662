/*
 * Describes a template montage plan from requested and source durations, segments and a moment
 * count; its planned length sums segment durations.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneTro.Models;

/// <summary>
/// A computed, template-specific montage request.
/// </summary>
public sealed record StoryPlan(
    StoryTemplateDefinition Template,
    TimeSpan RequestedDuration,
    TimeSpan SourceDuration,
    IReadOnlyList<StorySegment> Segments,
    int DetectedMomentCount)
{
    /// <summary>
    /// Empty segments give zero.
    /// </summary>
    public TimeSpan PlannedDuration => TimeSpan.FromTicks((long)Segments.Sum(segment => segment.Duration.Ticks));
    public StoryTreatment Treatment { get; init; } = new();
}
