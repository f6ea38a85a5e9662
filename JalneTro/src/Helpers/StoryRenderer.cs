/*
 * Computes the overlay for one moment of a story plan: how dark to fade to black and which title
 * to show. Evaluate finds the segment that contains the timeline time and measures the time
 * elapsed and remaining within it. It derives a dip-to-black opacity near the segment's edges,
 * plus a fading title during the segment's opening seconds. Every outcome reuses the plan's title
 * position and style, except when there is no plan.
 */
using SkiaSharp;
using JalneTro.Models;

namespace JalneTro.Helpers;

internal sealed record StoryFrameTreatment(
    double BlackOpacity,
    string? Eyebrow,
    string? Title,
    double TitleOpacity,
    StoryTitlePosition TitlePosition = StoryTitlePosition.BottomLeft,
    StoryTitleStyle TitleStyle = StoryTitleStyle.GlassPanel);

internal static class StoryTreatmentEvaluator
{
    /// <summary>
    /// The dip lasts this long at each edge of a segment.
    /// </summary>
    private const double TransitionSeconds = 0.22;
    /// <summary>
    /// Titles stay visible for this many seconds from the start of a segment.
    /// </summary>
    private const double TitleSeconds = 2.6;

    public static StoryFrameTreatment Evaluate(StoryPlan? plan, TimeSpan timelineTime)
    {
        if (plan is null)
        {
            return new StoryFrameTreatment(0, null, null, 0);
        }

        StorySegment? segment = null;
        TimeSpan timelineStart = TimeSpan.Zero;
        TimeSpan cursor = TimeSpan.Zero;
        foreach (StorySegment candidate in plan.Segments)
        {
            // An explicit TimelineStart wins. Otherwise smart cuts place segments back to back, so
            // durations of 3s and then 4s start at 0s and 3s. Without smart cuts the source start
            // is used.
            TimeSpan start = candidate.TimelineStart ?? (plan.Treatment.UseSmartCuts ? cursor : candidate.SourceStart);
            TimeSpan end = start + candidate.Duration;
            // The interval is half-open, so a time that equals a segment's end falls to the next
            // segment, or to no overlay.
            if (timelineTime >= start && timelineTime < end)
            {
                segment = candidate;
                timelineStart = start;
                break;
            }
            if (plan.Treatment.UseSmartCuts)
            {
                cursor += candidate.Duration;
            }
        }
        if (segment is null)
        {
            return new StoryFrameTreatment(
                0,
                null,
                null,
                0,
                plan.Treatment.TitlePosition,
                plan.Treatment.TitleStyle);
        }

        double elapsed = (timelineTime - timelineStart).TotalSeconds;
        double remaining = (timelineStart + segment.Duration - timelineTime).TotalSeconds;
        double blackOpacity = 0;
        // Opacity drops from 1 to 0 over the first 0.22s and rises back over the last 0.22s; for
        // example, elapsed 0.11 gives 0.5. In short segments where the two windows overlap, Max
        // keeps the darker value.
        if (plan.Treatment.Transition == StoryTransitionStyle.DipToBlack)
        {
            if (elapsed < TransitionSeconds)
            {
                blackOpacity = 1 - Math.Clamp(elapsed / TransitionSeconds, 0, 1);
            }
            if (remaining < TransitionSeconds)
            {
                blackOpacity = Math.Max(blackOpacity, 1 - Math.Clamp(remaining / TransitionSeconds, 0, 1));
            }
        }

        if (!plan.Treatment.ShowGeneratedTitles || string.IsNullOrWhiteSpace(segment.Label) || elapsed > TitleSeconds)
        {
            return new StoryFrameTreatment(
                blackOpacity,
                null,
                null,
                0,
                plan.Treatment.TitlePosition,
                plan.Treatment.TitleStyle);
        }

        // The title fades in over 0.28s and fades out over the final 0.45s of its window; for
        // example, elapsed 2.375 gives a fadeOut of 0.5.
        double fadeIn = Math.Clamp(elapsed / 0.28, 0, 1);
        double fadeOut = Math.Clamp((TitleSeconds - elapsed) / 0.45, 0, 1);
        double titleOpacity = Math.Min(fadeIn, fadeOut);
        int index = plan.Segments.IndexOf(segment);
        // The first segment shows the template name in capitals; later ones show a two-digit
        // count, so index 1 becomes "MOMENT 02".
        string eyebrow = index == 0 ? plan.Template.Name.ToUpperInvariant() : $"MOMENT {index + 1:00}";
        return new StoryFrameTreatment(
            blackOpacity,
            eyebrow,
            segment.Label,
            titleOpacity,
            plan.Treatment.TitlePosition,
            plan.Treatment.TitleStyle);
    }

    /// <summary>
    /// Matches by reference or by ==, and returns -1 when nothing matches.
    /// </summary>
    private static int IndexOf(this IReadOnlyList<StorySegment> items, StorySegment value)
    {
        for (int i = 0; i < items.Count; i++)
        {
            if (ReferenceEquals(items[i], value) || items[i] == value)
            {
                return i;
            }
        }

        return -1;
    }
}
