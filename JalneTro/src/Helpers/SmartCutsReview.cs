using System;
using System.Collections.Generic;
using System.Linq;
using JalneTro.Models;

namespace JalneTro.Helpers;

/// <summary>
/// Carries one analysed source so the review shell does not reload the
/// clip after the Editor has finished the same work.
/// </summary>
internal sealed record SmartCutsAnalysis(
    SmartCutsSource Source,
    IReadOnlyList<VisualStoryFrame> Frames,
    StoryPlan Plan,
    IReadOnlyList<TelemetryHighlight> Telemetry,
    IReadOnlyList<StoryTravelSample> Travel)
{
    /// <summary>
    /// Confirms the Editor still represents the same source and suggestion
    /// signals before the independently loaded shell reuses the analysis.
    /// </summary>
    internal bool MatchesPlan(
        StoryPlan settings,
        IEnumerable<TelemetryHighlight> telemetry,
        IEnumerable<StoryTravelSample> travel) =>
        Plan.Template.Kind == settings.Template.Kind &&
        Plan.RequestedDuration == settings.RequestedDuration &&
        Plan.Treatment.SyncCutsToBeat == settings.Treatment.SyncCutsToBeat &&
        Plan.Treatment.BeatsPerMinute == settings.Treatment.BeatsPerMinute &&
        Telemetry.SequenceEqual(telemetry) &&
        Travel.SequenceEqual(travel);
}

/// <summary>
/// One contiguous moment in the clip. Restored ranges carry no Suggestion.
/// Optional titles are editable overlays and do not alter the stream.
/// </summary>
internal sealed record SmartCutRange(
    TimeSpan Start,
    TimeSpan End,
    bool Keep,
    StorySegment? Suggestion,
    string? EditedTitle = null,
    string? GeneratedTitle = null)
{
    /// <summary>
    /// An empty EditedTitle is not null, so it stays empty instead of falling back.
    /// </summary>
    internal string Title => EditedTitle ?? GeneratedTitle ?? Suggestion?.Label ?? "Restored section";

    /// <summary>
    /// The highlight kind of the suggestion this range came from; null for restored ranges.
    /// </summary>
    internal TelemetryHighlightKind? Kind => Suggestion?.HighlightKind;
}

/// <summary>
/// Holds the user's choices between player toggles and builds the
/// immutable <see cref="StoryPlan"/> the exporter replays. Every edit
/// rebuilds the plan from ranges in source order, so the preview and the
/// exported file cannot disagree about what survives.
/// </summary>
internal sealed class SmartCutsReview
{
    private static readonly TimeSpan MinimumRange = TimeSpan.FromMilliseconds(100);

    private readonly List<SmartCutRange> _ranges = [];
    private readonly TimeSpan[] _minimumDurations;
    private StoryPlan _sourcePlan;

    internal SmartCutsReview(StoryPlan plan)
    {
        // Assigned before the loop because Duration reads it.
        _sourcePlan = plan;
        var cursor = TimeSpan.Zero;
        foreach (var segment in plan.Segments.OrderBy(static segment => segment.SourceStart))
        {
            // Overlapping suggestions are trimmed to begin where the previous one ended, so ranges
            // never overlap.
            var start = segment.SourceStart < cursor ? cursor : segment.SourceStart;
            var end = segment.SourceEnd > Duration ? Duration : segment.SourceEnd;
            // Drops suggestions that are wholly covered by earlier ones or lie past the end of the
            // source.
            if (end <= start)
            {
                continue;
            }
            if (start > cursor)
            {
                // Uncovered gaps become removed ranges with no Suggestion, so the ranges tile the
                // source from zero to Duration.
                _ranges.Add(new(cursor, start, false, null));
            }
            _ranges.Add(new(start, end, true, segment));
            cursor = end;
        }
        if (cursor < Duration)
        {
            _ranges.Add(new(cursor, Duration, false, null));
        }
        // Each range's floor is 100 ms, or its own starting length when shorter, so no boundary
        // ever starts outside its allowed span. A 60 ms range keeps a 60 ms floor. The range count
        // never changes after this, so these indexes stay aligned.
        _minimumDurations = _ranges.Select(range => Min(MinimumRange, range.End - range.Start)).ToArray();
        PreviewPlan = BuildPlan();
    }

    internal TimeSpan Duration => _sourcePlan.SourceDuration;

    /// <summary>
    /// True when the plan holds exactly one highlight and it is shorter than
    /// the source.
    /// </summary>
    internal bool HasSingleHighlight => _sourcePlan.Segments.Count == 1 && _sourcePlan.PlannedDuration < Duration;

    internal IReadOnlyList<SmartCutRange> Ranges => _ranges;

    /// <summary>
    /// Boundary i lies between ranges i-1 and i, at the start of range i (see MoveBoundary).
    /// </summary>
    internal IReadOnlyList<TimeSpan> Boundaries => _ranges.Select(range => range.Start).ToArray();

    /// <summary>
    /// The story the clip titles are written for: the plan as it would be applied now.
    /// </summary>
    internal StoryPlan Story => PreviewPlan;
    internal StoryPlan PreviewPlan { get; private set; }

    internal int? FindAdjacentKeptRange(int index, bool forward)
    {
        int step = forward ? 1 : -1;
        for (int i = index + step; i >= 0 && i < _ranges.Count; i += step)
        {
            if (_ranges[i].Keep) { return i; }
        }
        return null;
    }

    /// <summary>
    /// Flips a range's keep state. Removing the whole clip is a legitimate
    /// choice (everything came out shaky, the light gave out).
    /// </summary>
    internal void ToggleRange(int index)
    {
        var range = _ranges[index];
        _ranges[index] = range with { Keep = !range.Keep };
        PreviewPlan = BuildPlan();
    }

    internal void SetShowTitles(bool showTitles)
    {
        var title = _sourcePlan.Treatment with { ShowGeneratedTitles = showTitles };
        _sourcePlan = _sourcePlan with { Treatment = title };
        // Only the treatment changes, so no rebuild is needed. _sourcePlan is updated too, so
        // later rebuilds keep the setting.
        PreviewPlan = PreviewPlan with { Treatment = title };
    }

    internal void SetTitle(int index, string title)
    {
        var range = _ranges[index];
        // Removed ranges ignore title edits.
        if (!range.Keep || range.EditedTitle == title)
        {
            return;
        }

        _ranges[index] = range with { EditedTitle = title };
        PreviewPlan = BuildPlan();
    }

    /// <summary>
    /// Generated titles may arrive after the preview has rendered its caption lane.
    /// The replacement is accepted only for the same viewed interval and only until
    /// the user authors a title. An explicit empty caption remains an empty caption.
    /// </summary>
    internal bool SetGeneratedTitle(int index, TimeSpan start, TimeSpan end, string title)
    {
        var range = _ranges[index];
        // A non-null EditedTitle, including an empty one, blocks any generated title.
        if (!range.Keep || range.EditedTitle is not null || range.Start != start || range.End != end ||
            range.GeneratedTitle == title)
        {
            return false;
        }

        _ranges[index] = range with { GeneratedTitle = title };
        PreviewPlan = BuildPlan();
        return true;
    }

    /// <summary>
    /// Applies a generated title to range <paramref name="index"/> as it stands now; false when
    /// the range is removed, titled by the user, or already shows that title.
    /// </summary>
    internal static bool ClipTitle(SmartCutsReview review, int index, string title)
    {
        var range = review._ranges[index];
        return review.SetGeneratedTitle(index, range.Start, range.End, title);
    }

    /// <summary>
    /// Moves the boundary between ranges <paramref name="index"/>-1 and
    /// <paramref name="index"/>, so dragging a handle reshapes both
    /// ranges together. Each side keeps at least its minimum duration.
    /// </summary>
    internal TimeSpan MoveBoundary(int index, TimeSpan position)
    {
        var before = _ranges[index - 1];
        var after = _ranges[index];
        // Example: before is 2s–5s and after is 5s–8s, both with 100 ms floors. A drag to 7.95s
        // stops at 7.9s, and a drag to 1s stops at 2.1s.
        var lowest = before.Start + _minimumDurations[index - 1];
        var highest = after.End - _minimumDurations[index];

        var boundary = Max(lowest, Min(highest, position));
        // Returns the clamped position so the caller can snap the handle back to it.
        if (boundary == after.Start)
        {
            return boundary;
        }
        // Both intervals have changed, so their generated titles no longer describe them. This
        // also makes SetGeneratedTitle reject late titles for the old bounds.
        _ranges[index - 1] = before with { End = boundary, GeneratedTitle = null };
        _ranges[index] = after with { Start = boundary, GeneratedTitle = null };
        PreviewPlan = BuildPlan();
        return boundary;
    }

    /// <summary>
    /// Where playback continues after <paramref name="sourcePosition"/>: the
    /// same source-time when that moment was kept, the next kept range when
    /// it was not, null when nothing kept remains ahead.
    /// </summary>
    internal TimeSpan? NextPlaybackPosition(TimeSpan sourcePosition)
    {
        // Relies on BuildPlan emitting segments in source order.
        foreach (var segment in PreviewPlan.Segments)
        {
            if (sourcePosition < segment.SourceStart)
            {
                return segment.SourceStart;
            }
            if (sourcePosition < segment.SourceEnd)
            {
                return sourcePosition;
            }
        }
        return null;
    }

    internal int RangeIndexAt(TimeSpan sourceTime)
    {
        var index = 0;
        // Times at or past the last range's start resolve to the last range.
        while (index < _ranges.Count - 1 && sourceTime >= _ranges[index].End)
        {
            index++;
        }
        return index;
    }

    /// <summary>
    /// A kept range that is about to end with a removed gap before the next
    /// kept range; returns where the next kept range starts.
    /// </summary>
    internal TimeSpan? UpcomingPlaybackJump(
        TimeSpan sourcePosition, TimeSpan preparationWindow, TimeSpan minimumGap)
    {
        var segments = PreviewPlan.Segments;
        for (var i = 0; i + 1 < segments.Count; i++)
        {
            var current = segments[i];
            var next = segments[i + 1];
            if (sourcePosition >= current.SourceStart &&
                sourcePosition < current.SourceEnd &&
                current.SourceEnd - sourcePosition <= preparationWindow &&
                next.SourceStart - current.SourceEnd >= minimumGap)
            {
                return next.SourceStart;
            }
        }

        return null;
    }

    internal TimeSpan SourceToPreviewTime(TimeSpan sourcePosition)
    {
        foreach (var segment in PreviewPlan.Segments)
        {
            if (sourcePosition < segment.SourceStart)
            {
                // A position in a removed gap maps to the timeline start of the next kept segment.
                // A position past every segment maps to the planned duration.
                return segment.EffectiveTimelineStart;
            }
            if (sourcePosition < segment.SourceEnd)
            {
                return segment.EffectiveTimelineStart + (sourcePosition - segment.SourceStart);
            }
        }
        return PreviewPlan.PlannedDuration;
    }

    /// <summary>
    /// Builds the plan from the kept ranges in source order with fresh
    /// timeline positions.
    /// </summary>
    private StoryPlan BuildPlan()
    {
        var segments = new List<StorySegment>();
        var timelineStart = TimeSpan.Zero;
        foreach (var range in _ranges)
        {
            if (!range.Keep) { continue; }
            // Kept ranges are packed end to end on the timeline. With 0–2s and 5–7s kept, the
            // second starts at 2s.
            var length = range.End - range.Start;
            var suggestion = range.Suggestion;
            segments.Add(new(range.Start, length, range.Title.Trim(), suggestion?.HighlightKind, timelineStart));
            timelineStart += length;
        }
        return _sourcePlan with { Segments = segments };
    }

    private static TimeSpan Min(TimeSpan left, TimeSpan right) => left < right ? left : right;
    private static TimeSpan Max(TimeSpan left, TimeSpan right) => left > right ? left : right;
}
