/*
 * Estimates the offset in seconds that aligns a video with a GPS speed log, or returns null if no
 * offset is convincing. Suggest first tries speed embedded in an MP4. Otherwise it measures
 * frame-to-frame motion at six samples per second and reduces it to one median value per second.
 * Match tries half-second shifts within ±30 s of startingOffset and correlates the video values
 * with interpolated GPS speed. A shift is accepted only when its correlation is strong and clearly
 * beats other distant peaks.
 */
using static Alvilix.ME.Utilities;
using Alvilix.MP4Reader;
using System.IO;

namespace JalneTro.Helpers;

internal static class VideoGpsSync
{
    internal const int SearchSeconds = 30;
    private const int SampleRate = 6;

    internal static double? Suggest(string path, double duration, IReadOnlyList<(double Seconds, double MetersPerSecond)> gps,
        double startingOffset, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Only the first 75 s of video are analysed.
        duration = System.Math.Min(duration, 75);
        if (Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (Match(MP4MetadataReader.ReadEmbeddedSpeedForSync(path, duration), gps, startingOffset) is { } metadata) return metadata;
            }
            catch (Exception exception) when (exception is IOException or ArgumentException or OverflowException) { }
        }
        cancellation.ThrowIfCancellationRequested();
        // 11,520 bytes, the size of one 144×80 luma frame passed below.
        var previous = new byte[32 * 18 * 20];
        var motion = new List<(double Seconds, double Value)>();
        // Starting at -2 means the first slot only seeds previous. Any gap in slots also skips one
        // comparison.
        var lastSlot = -2;
        ReadStoryFrames(path, duration, SampleRate, 32, 18 * 8, 16 * 5,
            (slot, _, luma) =>
            {
                if (slot == lastSlot + 1)
                {
                    var value = VisualStoryAnalyzer.RegionalMotion(previous, luma);
                    if (!StoryCameraMotion.IsLikelyPan(previous, luma, 18 * 8, 16 * 5))
                        motion.Add((slot / (double)SampleRate, value));
                }
                luma.CopyTo(previous, 0);
                lastSlot = slot;
            }, cancellation);
        // Groups samples by whole second and keeps seconds with at least 4 of 6 samples. Each kept
        // second becomes its mean time and the element at index Count/2 of its sorted values; for
        // 4 values that is the third smallest.
        return Match([.. motion.GroupBy(point => (int)point.Seconds).Where(group => group.Count() >= 4)
            .Select(group => (group.Average(point => point.Seconds), group.Select(point => point.Value).Order().ElementAt(group.Count() / 2)))], gps, startingOffset);
    }

    internal static double? Match(IReadOnlyList<(double Seconds, double Value)> video,
        IReadOnlyList<(double Seconds, double MetersPerSecond)> gps, double startingOffset)
    {
        // Each side needs at least 12 points.
        if (video.Count < SampleRate * 2 || gps.Count < SampleRate * 2) return null;
        var candidates = new List<(double Shift, double Score)>();
        // Steps -60..60 give 121 shifts from startingOffset-30 to +30 s.
        for (var step = -2 * SearchSeconds; step <= 2 * SearchSeconds; step++)
        {
            var shift = startingOffset + step * 0.5;
            // Shifts beyond one week (604,800 s) are skipped.
            if (System.Math.Abs(shift) > 7 * 24 * 3600) continue;
            var count = 0;
            var gpsIndex = 0;
            double sumV = 0, sumG = 0, squareV = 0, squareG = 0, product = 0;
            var minimum = double.PositiveInfinity;
            var maximum = 0d;
            foreach (var (seconds, value) in video)
            {
                var target = seconds + shift;
                while (gpsIndex + 1 < gps.Count && gps[gpsIndex + 1].Seconds < target) gpsIndex++;
                // Targets before the first fix, at or after the last, or between fixes more than
                // 2.5 s apart (or not increasing) are skipped.
                if (target < gps[gpsIndex].Seconds || gpsIndex + 1 == gps.Count ||
                    (gps[gpsIndex + 1].Seconds - gps[gpsIndex].Seconds) is <= 0 or > 2.5)
                    continue;
                var start = gps[gpsIndex];
                var end = gps[gpsIndex + 1];
                // Linear interpolation: 10 m/s at 100 s and 14 m/s at 102 s give 12 m/s at 101 s.
                var expected = start.MetersPerSecond + (end.MetersPerSecond - start.MetersPerSecond) *
                    (target - start.Seconds) / (end.Seconds - start.Seconds);
                if (!double.IsFinite(expected) || expected < 0) continue;
                count++;
                minimum = System.Math.Min(minimum, expected);
                maximum = System.Math.Max(maximum, expected);
                sumV += value;
                sumG += expected;
                squareV += value * value;
                squareG += expected * expected;
                product += value * expected;
            }
            // A shift needs at least 12 matches, at least 65% of the video points matched, and a
            // GPS speed range of at least 8 m/s.
            if (count < SampleRate * 2 || count < video.Count * 0.65 || maximum - minimum < 8) continue;
            // These are sums of squared deviations, n times the variance. The checks below require
            // an average of over 0.3 for video and over 4 (m/s)² for GPS.
            var varianceV = squareV - sumV * sumV / count;
            var varianceG = squareG - sumG * sumG / count;
            if (varianceV <= count * 0.3 || varianceG <= count * 4) continue;
            // Pearson correlation between motion and expected speed.
            var score = (product - sumV * sumG / count) / System.Math.Sqrt(varianceV * varianceG);
            candidates.Add((shift, score));
        }
        // With no candidates, the default score of 0 fails the threshold below, giving null.
        var best = candidates.Count == 0 ? default : candidates.MaxBy(candidate => candidate.Score);
        var ambiguity = 0d;
        // Ambiguity is the highest local peak at least 2.5 s from the best shift. Neighbours are
        // adjacent list entries, which can skip shifts that were dropped.
        for (var index = 0; index < candidates.Count; index++)
        {
            var candidate = candidates[index];
            if (System.Math.Abs(candidate.Shift - best.Shift) < 2.5) continue;
            if (index > 0 && candidate.Score < candidates[index - 1].Score) continue;
            if (index + 1 < candidates.Count && candidate.Score < candidates[index + 1].Score) continue;
            ambiguity = System.Math.Max(ambiguity, candidate.Score);
        }
        // A shift of exactly ±30 s from startingOffset is rejected, because the comparison is
        // strict.
        return best.Score >= 0.74 && best.Score - ambiguity >= 0.1 &&
            System.Math.Abs(best.Shift - startingOffset) < SearchSeconds
                ? best.Shift : null;
    }
}
