namespace JalneTro.Rendering;

/// <summary>An immutable clip on the combined recording's single timeline.</summary>
public sealed record RecordingSpan(
    string SourceId,
    double Start,
    double Duration,
    double GpsOffset)
{
    public double End => Start + Duration;
    public double GpsTime(double sourceTime) => sourceTime + GpsOffset;
}

/// <summary>Concatenates source clips onto the combined recording's single timeline.</summary>
public static class RecordingComposition
{
    /// <summary>
    /// Clips are laid end to end in input order, each starting at the sum of the earlier durations.
    /// For example, durations 5 and 3 give spans 0–5 and 5–8.
    /// </summary>
    public static RecordingSpan[] Build(IEnumerable<RecordingClip> clips)
    {
        var spans = new List<RecordingSpan>();
        var start = 0d;
        foreach (var clip in clips)
        {
            if (string.IsNullOrWhiteSpace(clip.SourceId)
                || !double.IsFinite(clip.Duration) || clip.Duration <= 0
                || !double.IsFinite(clip.GpsOffset))
                throw new ArgumentException("Each video needs a valid duration and GPS alignment.");
            spans.Add(new(clip.SourceId, start, clip.Duration, clip.GpsOffset));
            start += clip.Duration;
            // Finite durations can still add up to infinity, so the running total is checked after
            // every clip.
            if (!double.IsFinite(start))
                throw new ArgumentException("The combined recording is too long.");
        }
        // Every clip is validated before the count check runs, so a single bad clip is reported
        // ahead of too few clips.
        if (spans.Count < 2) throw new ArgumentException("Choose at least two videos to combine.");
        return spans.ToArray();
    }

    /// <summary>The clip playing at an output time and the time inside that clip.</summary>
    public static (RecordingSpan Clip, double SourceTime) At(RecordingSpan[] clips, double outputTime)
    {
        if (clips.Length == 0 || !double.IsFinite(outputTime) || outputTime < 0
            || outputTime > clips[^1].End)
            throw new ArgumentOutOfRangeException(nameof(outputTime));
        // A time equal to a clip's End belongs to the next clip. Only the final End falls back to
        // the last clip, giving SourceTime equal to its Duration.
        var span = clips.FirstOrDefault(item => outputTime < item.End) ?? clips[^1];
        return (span, Math.Clamp(outputTime - span.Start, 0, span.Duration));
    }

    /// <summary>Source times inside a clip for the given GPS times, plus its first and last frame.</summary>
    public static double[] SampleTimes(RecordingSpan clip, IEnumerable<double> gpsTimes) =>
        gpsTimes.Select(time => time - clip.GpsOffset)
            .Where(time => double.IsFinite(time) && time >= 0 && time < clip.Duration)
            .Append(0)
            .Append(Math.Max(0, clip.Duration - 1e-6))
            .Distinct()
            .Order()
            .ToArray();
}
