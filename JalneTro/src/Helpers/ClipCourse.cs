namespace JalneTro.Helpers;

/// <summary>The turn direction of a clip, read from the GPS heading (ClipTitleGps.Check).</summary>
internal enum ClipCourse
{
    Unknown,
    Straight,
    Left,
    Right,
}
