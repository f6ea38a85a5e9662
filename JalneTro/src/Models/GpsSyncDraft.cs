/*
 * Holds an editable video-to-GPS offset in seconds that maps video positions to GPS time and can
 * return to its starting value; every change, the constructor's included, goes through SetOffset's
 * finiteness and seven-day range check.
 */
using System;

namespace JalneTro.Models;

/// <summary>
/// Editable GPS time offset that can be reset to its original value.
/// </summary>
internal sealed class GpsSyncDraft
{
    public const double MaximumOffset = 604800;
    public double OriginalOffset { get; }
    public double Offset { get; private set; }

    public GpsSyncDraft(double offset)
    {
        OriginalOffset = offset;
        SetOffset(offset);
    }

    public void SetOffset(double offset)
    {
        if (!double.IsFinite(offset) || Math.Abs(offset) > MaximumOffset)
            throw new ArgumentOutOfRangeException(nameof(offset), "Choose an alignment within seven days.");
        Offset = offset;
    }

    /// <summary>
    /// Video at 10 s matching GPS at 25 s gives offset 15.
    /// </summary>
    public void Align(double videoSeconds, double gpsSeconds) => SetOffset(gpsSeconds - videoSeconds);
    public void Nudge(double seconds) => SetOffset(Math.Round(Offset + seconds, 3));
    public double GpsTime(double videoSeconds) => videoSeconds + Offset;
    public void Reset() => SetOffset(OriginalOffset);
}
