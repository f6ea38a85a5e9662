/*
 * Turns a source time range into ordered clips with cut intervals removed, and maps source times
 * onto the resulting playback timeline. Build splits the range at boundaries, subtracts cuts per
 * segment and sorts segments by a given order; ElapsedAtSource walks that clip list in order; Move
 * reorders any list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneTro.Rendering;

public static class ClipSequence
{
    public static SourceInterval[] Build(double start, double end, double[] splits, SourceInterval[] cuts, double[] order)
    {
        var boundaries = (splits ?? Array.Empty<double>()).Where(value => value > start && value < end).Append(start).Append(end).Distinct().Order().ToArray();
        var clips = new List<SourceInterval>();
        for (var i = 0; i < boundaries.Length - 1; i++)
        {
            var cursor = boundaries[i];
            var next = boundaries[i + 1];
            // Cuts go in start order so cursor only moves forward, emitting the gap before each
            // overlapping cut.
            foreach (var cut in cuts.OrderBy(cut => cut.Start))
            {
                if (cut.End <= cursor || cut.Start >= next) continue;
                if (cut.Start > cursor) clips.Add(new SourceInterval(cursor, Math.Min(cut.Start, next), boundaries[i]));
                cursor = Math.Max(cursor, cut.End);
            }
            // Leftover pieces shorter than 0.001 are dropped.
            if (cursor < next - 0.001) clips.Add(new SourceInterval(cursor, next, boundaries[i]));
        }
        var ranks = (order ?? Array.Empty<double>()).Select((value, index) => (value, index)).ToDictionary(item => item.value, item => item.index);
        int Rank(double boundary)
        {
            // A boundary takes the rank of the greatest order value at or below it; with none, NaN
            // misses the dictionary and the rank is Count, so the clip sorts last.
            var latest = (ranks.Keys.Where(value => value <= boundary).DefaultIfEmpty(double.NaN).Max());
            return ranks.GetValueOrDefault(latest, ranks.Count);
        }
        // Example: range 0–10, split 5, cut 2–3, order [5,0] gives clips 5–10, 0–2, 3–5.
        return clips.OrderBy(clip => Rank(clip.Boundary)).ThenBy(clip => clip.Start).ToArray();
    }

    public static double ElapsedAtSource(double sourceTime, IReadOnlyList<SourceInterval> clips)
    {
        var elapsed = 0.0;
        var nextStart = double.PositiveInfinity;
        var nextElapsed = 0.0;
        foreach (var clip in clips)
        {
            if (sourceTime >= clip.Start && sourceTime < clip.End) return elapsed + (sourceTime - clip.Start);
            if (clip.Start > sourceTime && clip.Start < nextStart)
            {
                nextStart = clip.Start;
                nextElapsed = elapsed;
            }
            elapsed += clip.End - clip.Start;
        }
        // A time inside no clip maps to where the earliest later-starting clip begins, else the
        // total length.
        return double.IsFinite(nextStart) ? nextElapsed : elapsed;
    }

    public static T[] Move<T>(IReadOnlyList<T> items, int from, int to)
    {
        var array = items.ToList();
        if (from < 0 || from >= array.Count || to < 0 || to >= array.Count) throw new ArgumentOutOfRangeException(nameof(to));
        var item = array[from];
        array.RemoveAt(from);
        // Example: [a,b,c] moving 0 to 2 gives [b,c,a].
        array.Insert(to, item);
        return array.ToArray();
    }
}
