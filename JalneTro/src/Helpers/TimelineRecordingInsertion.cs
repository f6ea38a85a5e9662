/*
 * Inserts a new clip into the base video track of a copy of a timeline and pushes everything after
 * the insertion point later by the added length. FindBoundary picks a clip index from a time, and
 * Insert uses that index. Insert deep-copies the timeline, packs the base clips end to end, and
 * then shifts the other tracks, speed zones and story segments. Starts and ends are remapped by
 * different rules. The widget list is edited in place rather than copied.
 */
using System.Text.Json;
using JalneTro.ViewModels;

namespace JalneTro.Helpers;

internal static class TimelineRecordingInsertion
{
    /// <summary>
    /// Counts the sorted base clips whose midpoint is at or before seconds. For clips [0,10) and
    /// [10,30), seconds 4 gives 0, seconds 5 gives 1 and seconds 25 gives 2, which means append.
    /// </summary>
    internal static int FindBoundary(TimelineSaveModel timeline, double seconds)
    {
        var clips = timeline.Tracks.First(track => track.IsBaseVideo).Clips.OrderBy(clip => clip.Start).ToArray();
        var index = 0;
        while (index < clips.Length && seconds >= (clips[index].Start + clips[index].Duration / 2).TotalSeconds)
        {
            index++;
        }
        return index;
    }

    internal static TimelineSaveModel Insert(TimelineSaveModel original, string title, TimeSpan sourceDuration,
        TimeSpan addedDuration, int index, IList<Alvilix.Models.WidgetConfig> widgets)
    {
        // The JSON round trip makes an independent copy, so the edits below never touch original.
        var timeline = JsonSerializer.Deserialize<TimelineSaveModel>(JsonSerializer.Serialize(original))!;
        var baseTrack = timeline.Tracks.First(track => track.IsBaseVideo);
        var clips = baseTrack.Clips.OrderBy(clip => clip.Start).ToList();
        var transformedDuration = sourceDuration + addedDuration;
        // Appending uses the summed base clip durations. Any other index uses the start of the
        // clip now at that index, which is where the new clip will begin.
        var boundary = index == clips.Count
            ? TimeSpan.FromTicks(clips.Sum(clip => clip.Duration.Ticks))
            : clips[index].Start;
        foreach (var clip in clips)
        {
            // Every base clip now reads from a source that is addedDuration longer. The new clip
            // reads the appended part: with a 60 s source and 15 s added, it starts at 60 s in a
            // 75 s source.
            clip.SourceDuration = transformedDuration;
            clip.OriginalDuration = transformedDuration;
            clip.MaxDuration = transformedDuration;
        }
        clips.Insert(index, new ClipSaveModel
        {
            Name = title,
            ColorHex = "#79AAFA",
            Duration = addedDuration,
            SourceStart = sourceDuration,
            SourceDuration = transformedDuration,
            OriginalDuration = transformedDuration,
            MaxDuration = transformedDuration
        });
        // After this loop, videoStart holds the new total timeline length.
        var videoStart = TimeSpan.Zero;
        foreach (var clip in clips)
        {
            clip.Start = videoStart;
            videoStart += clip.Duration;
            clip.End = videoStart;
        }
        baseTrack.Clips = clips;

        // A start exactly at the boundary moves past the insertion, but an end exactly at it
        // stays. With boundary 10 s and 5 s added, [10,12] becomes [15,17], [8,10] is unchanged
        // and [8,12] stretches to [8,17].
        TimeSpan Remap(TimeSpan time) => time >= boundary ? time + addedDuration : time;
        TimeSpan RemapEnd(TimeSpan time) => time > boundary ? time + addedDuration : time;
        foreach (var clip in timeline.Tracks.Where(track => !track.IsBaseVideo).SelectMany(track => track.Clips))
        {
            var end = RemapEnd(clip.Start + clip.Duration);
            clip.Start = Remap(clip.Start);
            clip.Duration = end - clip.Start;
            clip.End = end;
            clip.MaxDuration = videoStart;
            clip.OriginalDuration = videoStart;
            clip.SourceDuration = videoStart;
        }
        foreach (var widget in widgets)
        {
            // These widgets belong to the caller and are changed directly; null ranges stay null.
            widget.VisibilityRanges = widget.VisibilityRanges?.Select(range => new Alvilix.Models.WidgetTimeRange(
                Remap(TimeSpan.FromSeconds(range.Start)).TotalSeconds,
                RemapEnd(TimeSpan.FromSeconds(range.End)).TotalSeconds)).ToList();
            if (widget.VisibleFromSeconds is { } from)
            {
                widget.VisibleFromSeconds = Remap(TimeSpan.FromSeconds(from)).TotalSeconds;
            }
            if (widget.VisibleUntilSeconds is { } until)
            {
                widget.VisibleUntilSeconds = RemapEnd(TimeSpan.FromSeconds(until)).TotalSeconds;
            }
        }

        if (timeline.ActiveSpeedPlan is { } speedPlan)
        {
            timeline.ActiveSpeedPlan = speedPlan with
            {
                TimelineDuration = videoStart,
                Zones = speedPlan.Zones.Select(zone => zone with { Start = Remap(zone.Start), End = RemapEnd(zone.End) }).ToArray()
            };
        }
        if (timeline.ActiveStoryPlan is { } storyPlan)
        {
            timeline.ActiveStoryPlan = storyPlan with
            {
                SourceDuration = transformedDuration,
                Segments = storyPlan.Segments.Select(segment => segment with
                {
                    TimelineStart = Remap(segment.EffectiveTimelineStart)
                }).ToArray()
            };
        }
        timeline.TotalDuration = videoStart;
        timeline.InitialTotalDurationSet = true;
        // The returned timeline starts with no undo or redo steps and no cut segments.
        timeline.UndoHistory = null;
        timeline.RedoHistory = null;
        timeline.VideoCutSegments.Clear();
        return timeline;
    }
}
