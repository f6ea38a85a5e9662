/*
 * Plain data types describing an edited video timeline. Cut and keep ranges are held in seconds,
 * and segments place a span of source media at a timeline position. TimelineSnapshot gathers the
 * whole timeline state: tracks with their clips, playhead, total duration, cut segments, and the
 * active story, speed and transition plans. These types carry no behaviour beyond the derived
 * Duration on the two segment types.
 */
using JalneTro.Models;
using JalneTro.Rendering;

namespace JalneTro.ViewModels;

public record TimeRange(TimeSpan Start, TimeSpan End);

public class CutRange
{
    public double StartSec { get; init; }
    public double EndSec { get; init; }
}

/// <summary>
/// Its values are init-only, so they are fixed once built; Segment below has the same shape but
/// settable properties.
/// </summary>
public class KeepSegment
{
    public double SourceStart { get; init; }
    public double SourceEnd { get; init; }
    public double TimelineStart { get; init; }
    /// <summary>
    /// Derived from the source span, not the timeline: SourceStart 4 and SourceEnd 10 give 6; an
    /// end before the start gives a negative value.
    /// </summary>
    public double Duration => SourceEnd - SourceStart;
}

public class Segment
{
    public double SourceStart { get; set; }
    public double SourceEnd { get; set; }
    public double TimelineStart { get; set; }
    public double Duration => SourceEnd - SourceStart;
}

/// <summary>
/// Holds the full timeline state in one object; Tracks and VideoCutSegment start as empty lists
/// rather than null.
/// </summary>
public class TimelineSnapshot
{
    public List<TrackSnapshot> Tracks { get; set; } = [];
    public TimeSpan Playhead { get; set; }
    public TimeSpan TotalDuration { get; set; }
    public List<Segment> VideoCutSegment { get; set; } = [];
    public bool InitialTotalDurationSet { get; set; }
    public StoryPlan? ActiveStoryPlan { get; set; }
    public TelemetrySpeedPlan? ActiveSpeedPlan { get; set; }
    public List<CutTransition>? CutTransitions { get; set; }
}

public class TrackSnapshot
{
    public string Name { get; set; } = "";
    public List<ClipSnapshot> Clips { get; set; } = [];
    public double Height { get; set; }
    public bool IsBaseVideo { get; set; }
}

public class ClipSnapshot
{
    public string Name { get; set; } = "";
    public TimeSpan Start { get; set; }
    public TimeSpan Duration { get; set; }
    public TimeSpan MaxDuration { get; set; }
    /// <summary>
    /// Nullable, unlike Start and Duration, so a clip can lack a source range.
    /// </summary>
    public TimeSpan? SourceStart { get; set; }
    public TimeSpan? SourceEnd { get; set; }
    public string? SourcePath { get; set; }
    public string? WidgetId { get; set; }
    public VideoEffectSettings? VideoEffect { get; set; }
    public ClipAudioSettings? Audio { get; set; }
    public TimeSpan SourceDuration { get; set; }
    public TimeSpan OriginalDuration { get; set; }
    public string ColorHex { get; set; } = "#FFFFFF";
    public bool IsSelected { get; set; }
}
