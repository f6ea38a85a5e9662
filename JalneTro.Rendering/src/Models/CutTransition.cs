namespace JalneTro.Models;

/// <summary>The kinds of transition across a hard cut between consecutive clips.</summary>
public enum CutTransitionKind
{
    CrossDissolve,
    DipToBlack,
    WhiteFlash,
    Push,
    Wipe,
    PageFlip,
    MotionBlur,
    Zoom,
    Spin,
    Glitch,
}

/// <summary>
/// A transition that straddles the cut between an outgoing and an incoming clip.
/// </summary>
public sealed record CutTransition(TimeSpan OutgoingEnd,
    TimeSpan IncomingStart, CutTransitionKind Kind, double Seconds)
{
    /// <summary>
    /// Display label. Kinds without a case, such as Push or Zoom, show their enum name unchanged.
    /// </summary>
    public static string Name(CutTransitionKind kind) => kind switch
    {
        CutTransitionKind.DipToBlack => "Dip to Black",
        CutTransitionKind.WhiteFlash => "White Flash",
        CutTransitionKind.MotionBlur => "Motion Blur",
        CutTransitionKind.PageFlip => "Page Flip",
        _ => kind.ToString(),
    };

    /// <summary>Cross dissolve, push, wipe and page flip draw on a decoded frame
    /// of the opposite clip.</summary>
    public bool UsesBothClips => Kind switch
    {
        CutTransitionKind.CrossDissolve or CutTransitionKind.Push or
            CutTransitionKind.Wipe or CutTransitionKind.PageFlip => true,
        _ => false,
    };
}

/// <summary>A cut expanded to the exact span over which it is visible.</summary>
public readonly record struct TimedCutTransition(CutTransition Settings,
    TimeSpan Cut, TimeSpan HalfDuration, TimeSpan OutgoingStart, TimeSpan IncomingEnd)
{
    /// <summary>
    /// The window is centred on the cut and lasts twice HalfDuration. A cut at 10 s with
    /// HalfDuration 0.5 s spans 9.5 s to 10.5 s.
    /// </summary>
    public TimeSpan Start => Cut - HalfDuration;
    public TimeSpan End => Cut + HalfDuration;

    /// <summary>
    /// Fraction of the window elapsed, held at 0 before it and 1 after it. 10 s in the window above
    /// gives 0.5. HalfDuration is the divisor, so it must be positive.
    /// </summary>
    public double Progress(TimeSpan time) =>
        Math.Clamp((time - Start).TotalSeconds / (2 * HalfDuration.TotalSeconds), 0, 1);

    /// <summary>The contiguous portion of a source clip covered by one side of the cut.</summary>
    public (TimeSpan StartSeconds, TimeSpan EndSeconds) SourceWindow(bool leading) => leading
        ? (Settings.IncomingStart, Settings.IncomingStart + HalfDuration)
        : (Settings.OutgoingEnd - HalfDuration, Settings.OutgoingEnd);

    /// <summary>
    /// Maps window progress onto the source window in seconds. IncomingStart 4 s, HalfDuration 0.5
    /// s and progress 0.5 give 4.25 s.
    /// </summary>
    public double SampleTime(bool leading, double progress)
    {
        var (start, _) = SourceWindow(leading);
        return start.TotalSeconds + HalfDuration.TotalSeconds * progress;
    }
}
