/*
 * Checks whether a GPS fix has usable coordinates, and whether the first 45 seconds of video show
 * sustained forward camera travel. Consecutive frame pairs are measured and fed into a rolling
 * window, which reports travel once enough recent pairs support it.
 */
using System;
using Alvilix.ME;
using Alvilix.MP4Reader;

namespace JalneTro.Helpers;

/// <summary>
/// Detects, on a local machine, enough sustained camera travel to support inference for a GPS gap.
/// </summary>
internal static class VideoTravelEvidence
{
    /// <summary>
    /// Both coordinates exactly zero count as unusable.
    /// </summary>
    internal static bool IsUsableFix(KLV point)
        => point.Time.HasValue && point.GPSFix is null or "" or "2d" or "3d" or "dgps" or "pps"
            && double.IsFinite(point.Lat) && double.IsFinite(point.Lon)
            && Math.Abs(point.Lat) <= 90 && Math.Abs(point.Lon) <= 180
            && (point.Lat != 0 || point.Lon != 0);

    internal static bool HasTravel(string path, double duration, System.Threading.CancellationToken cancellation)
    {
        var previous = new byte[144 * 80];
        var lastSlot = -2;
        var window = new TravelWindow();
        var hasTravel = false;
        Utilities.ReadStoryFrames(path, Math.Min(duration, 45), 6, 32, 144, 80, (slot, _, luma) =>
        {
            // Once travel is found, later frames are ignored, but the reader keeps calling back.
            if (hasTravel) return;
            if (slot == lastSlot + 1)
            {
                var (rotation, expansion) = StoryCameraMotion.Measure(previous, luma, 144, 80);
                var change = VisualStoryAnalyzer.RegionalMotion(previous, luma);
                hasTravel = window.Add(slot, rotation, expansion, change);
            }
            luma.CopyTo(previous, 0);
            lastSlot = slot;
        }, cancellation);
        return hasTravel;
    }

    internal sealed class TravelWindow
    {
        // An object may dominate a single scene cut, but sustained travel needs repeated local change beyond its rotation.
        private readonly bool[] samples = new bool[18];
        private int index, count, lastSlot = -2, supporting;

        internal bool Add(int slot, float rotation, float expansion, float change)
        {
            // A skipped slot breaks continuity, so the whole window starts over.
            if (slot != lastSlot + 1) { Array.Clear(samples); index = count = supporting = 0; }
            lastSlot = slot;
            // The slot being overwritten gives up its vote before the new sample is counted.
            if (samples[index]) supporting--;
            // A pair supports travel when expansion reaches at least a quarter of the rotation,
            // never less than 0.5, and regional change is at least 3.
            samples[index] = expansion >= Math.Max(.5F, rotation * .25F) && change >= 3;
            if (samples[index]) supporting++;
            index = (index + 1) % samples.Length;
            count = Math.Min(count + 1, samples.Length);
            // True only after 18 consecutive pairs with at least 12 supporting.
            return count == samples.Length && supporting >= 12;
        }
    }
}
