/*
 * Counts processed video frames against an expected total and raises ProgressChanged only when the
 * whole-number percentage changes. Each event carries ExportId and the InProgress status.
 * CalculateTotalFrames computes the total that is passed to the constructor.
 */
using System;
using JalneTro.Helpers;

internal sealed class TranscodeProgress(long totalFrames)
{
    private long _totalFrames = totalFrames;
    private long _framesProcessed;
    private int pct;
    private int prevPct;

    public event EventHandler<ProgressEventArgs> ProgressChanged;

    public Guid ExportId { get; set; }

    // Expected output frames: the kept duration, or the full one when nothing
    // was kept, times the frame rate. Returns 0 when either is unknown.
    internal static long CalculateTotalFrames(double keptDurationSeconds, double fullDurationSeconds, double framesPerSecond)
    {
        if (framesPerSecond <= 0)
        {
            return 0;
        }

        double seconds = keptDurationSeconds > 0 ? keptDurationSeconds : fullDurationSeconds;
        if (seconds <= 0)
        {
            return 0;
        }

        // Example: nothing kept, a full length of 10 s at 29.97 fps gives 299.7, which rounds to
        // 300. Any positive length at least 1 frame long.
        return Math.Max(1, (long)Math.Round(seconds * framesPerSecond));
    }

    public void OnVideoFramePts()
    {
        _framesProcessed++;
        Report();
    }

    private void Report()
    {
        // prevPct starts at 0, so the first event fires when the percentage reaches 1.
        pct = PercentElapsed(_framesProcessed, _totalFrames);
        if (pct != prevPct)
        {
            prevPct = pct;
            ProgressChanged?.Invoke(this, new ProgressEventArgs { Id = ExportId, Percentage = pct, ProgressState = ExportStatus.InProgress });
        }
    }

    private static int PercentElapsed(long processed, long total)
    {
        if (total <= 0)
        {
            return 0;
        }

        // Processed frames beyond the total clamp to 100. Example: 2 of 3 gives 66.67, rounded to
        // 66.7, and the int cast makes it 66.
        return (int)Math.Round(Math.Clamp((double)processed / total * 100, 0, 100), 1);
    }
}
