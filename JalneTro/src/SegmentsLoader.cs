using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using JalneTro;

namespace JalneTro
{
    public class SegmentsLoader
    {
        string _filePath;
        string _resxPath;

        public SegmentsLoader(string resxPath, string filePath)
        {
            _resxPath = resxPath;
            _filePath = filePath;
        }

        public List<TimelineSegment> GetTimelineKeepSegments()
        {
            List<TimelineSegment> resultSegments = new List<TimelineSegment>();

            try
            {
                string fileName = Path.GetFileNameWithoutExtension(_filePath) + "_timeline.json";
                string fullPath = Path.Combine(_resxPath, fileName);
                if (!File.Exists(fullPath))
                    return resultSegments;

                string json = File.ReadAllText(fullPath);
                dynamic data = JsonConvert.DeserializeObject(json);

                // Look for all Tracks
                JArray clips = new JArray();
                foreach (var track in data.Tracks as JArray)
                {
                    // Only base-video tracks contribute kept ranges; clips on every base track are
                    // collected in file order, unsorted and unmerged.
                    bool isBase = track.Value<bool>("IsBaseVideo");
                    if (isBase)
                    {
                        clips = track.Value<JArray>("Clips");
                        if (clips != null)
                        {
                            foreach (var clip in clips)
                            {
                                TimeSpan clipSourceStart = ReadSourceStart(clip);
                                TimeSpan duration = TimeSpan.Parse(clip.Value<string>("Duration"));

                                var segment = new TimelineSegment
                                {
                                    Start = clipSourceStart,
                                    End = clipSourceStart + duration
                                };

                                resultSegments.Add(segment);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse or file error is logged and the segments read so far are returned, so
                // a malformed file can yield a partial list.
                App.Log.Error("Error in GetTimelineSegments() - " + ex.Message);
            }

            return resultSegments;
        }

        /// <summary>
        /// Skip = source regions that are NOT part of the kept timeline (base video clips).
        /// Uses round-trip keys: SourceStart + Duration when SourceStart is present;
        /// duration matches (start + duration) sums and avoids zero-length gaps at clip joins.
        /// </summary>
        public IReadOnlyList<TimelineSegment> GetTimelineSkipSegments(out TimeSpan fullDuration)
        {
            List<TimelineSegment> skips = new List<TimelineSegment>();
            string fileName = Path.GetFileNameWithoutExtension(_filePath) + "_timeline.json";
            string fullPath = Path.Combine(_resxPath, fileName);
            if (!File.Exists(fullPath))
            {
                fullDuration = TimeSpan.Zero;
                return skips;
            }

            dynamic data = JsonConvert.DeserializeObject(File.ReadAllText(fullPath));
            // TotalDuration is only passed back to the caller; the gap calculation uses
            // OriginalDuration from the first clip instead.
            fullDuration = (TimeSpan)(data.TotalDuration ?? TimeSpan.Zero);

            List<JToken> clips = (data.Tracks as JArray)
                .Where(x => x.Value<bool>("IsBaseVideo"))
                .FirstOrDefault()
                .Value<JArray>("Clips")
                .ToArray()
                .OrderBy(c => TimeSpan.Parse(c.Value<string>("Start")))
                .ToList();

            if (clips.Count == 0)
                return Array.Empty<TimelineSegment>();

            TimeSpan originalDuration = TimeSpan.Parse(clips[0].Value<string>("OriginalDuration"));
            if (originalDuration <= TimeSpan.Zero)
            {
                // A missing or non-positive OriginalDuration falls back to the furthest kept end,
                // which means no trailing skip is ever produced in that case.
                originalDuration = clips.Max(c => ReadSourceStart(c) + TimeSpan.Parse(c.Value<string>("Duration")));
            }

            List<TimelineSegment> ordered = clips
                .Select(c =>
                {
                    TimeSpan s = ReadSourceStart(c);
                    return new TimelineSegment { Start = s, End = s + TimeSpan.Parse(c.Value<string>("Duration")) };
                })
                .OrderBy(r => r.Start)
                .ToList();

            if (ordered.Count == 0)
                return Array.Empty<TimelineSegment>();

            TimeSpan epsilon = TimeSpan.FromMilliseconds(2);
            List<TimelineSegment> gaps = new List<TimelineSegment>();

            // The 2 ms tolerance keeps rounding in the parsed times from producing sliver gaps; a
            // first clip starting at 1 ms yields no leading skip.
            if (ordered[0].Start > TimeSpan.Zero + epsilon)
                gaps.Add(new TimelineSegment { Start = TimeSpan.Zero, End = ordered[0].Start });

            for (int i = 0; i < ordered.Count - 1; i++)
            {
                TimelineSegment a = ordered[i];
                TimelineSegment b = ordered[i + 1];
                // Kept ranges are sorted by source start, so a gap is only recorded where the next
                // clip begins past the current clip's end. Overlapping clips produce no gap, but a
                // clip nested inside a longer earlier one is compared against the wrong end.
                if (b.Start > a.End + epsilon)
                    gaps.Add(new TimelineSegment { Start = a.End, End = b.Start });
            }

            TimelineSegment last = ordered[^1];
            if (last.End < originalDuration - epsilon)
                gaps.Add(new TimelineSegment { Start = last.End, End = originalDuration });

            return gaps;
        }

        static TimeSpan ReadSourceStart(JToken clip)
        {
            // SourceStart is the position in the recording; clips without it fall back to their
            // timeline Start, which equals the source position only when nothing earlier was cut.
            string ss = clip.Value<string>("SourceStart");
            if (!string.IsNullOrWhiteSpace(ss))
                return TimeSpan.Parse(ss);
            return TimeSpan.Parse(clip.Value<string>("Start"));
        }

        /// <summary>Flatten kept segments to merged [start,end] seconds on the source clock.</summary>
        public List<(double Ts, double Te)> MergeKeepSegmentsSeconds(List<(double Ts, double Te)> segs)
        {
            // Reversed pairs are swapped and ranges shorter than 1e-9 s are dropped before
            // sorting, so an empty or all-degenerate input returns an empty list.
            var intervals = segs
                .Select(s => (Ts: Math.Min(s.Ts, s.Te), Te: Math.Max(s.Ts, s.Te)))
                .Where(s => s.Te - s.Ts > 1e-9)
                .OrderBy(s => s.Ts)
                .ToList();
            if (intervals.Count == 0)
                return intervals;

            var merged = new List<(double Ts, double Te)>();
            var (curS, curE) = intervals[0];
            for (int i = 1; i < intervals.Count; i++)
            {
                var (nxS, nxE) = intervals[i];
                // Intervals within 1e-6 s of touching are joined, so back-to-back clips become one
                // kept range.
                if (nxS <= curE + 1e-6)
                    curE = Math.Max(curE, nxE);
                else
                {
                    merged.Add((curS, curE));
                    curS = nxS;
                    curE = nxE;
                }
            }
            merged.Add((curS, curE));
            return merged;
        }

        /// <summary>
        /// Approximates the export respawn strip range from skip (deleted) gaps: from the end of the
        /// leading skip through the start of the trailing skip. This matches round-trip where the
        /// editor shrinks LoopStart/LoopEnd to cover deletion gaps, not depth-peak detection.
        /// </summary>
        public void GetRangeFromSkips(
            IReadOnlyList<(TimeSpan SkipStart, TimeSpan SkipEnd)> skips,
            TimeSpan sourceDuration,
            out TimeSpan rangeStart,
            out TimeSpan rangeEnd)
        {
            rangeStart = TimeSpan.Zero;
            rangeEnd = sourceDuration;
            // A non-positive source duration or no skips leaves the full range [0, sourceDuration]
            // unchanged.
            if (sourceDuration <= TimeSpan.Zero || skips == null || skips.Count == 0)
                return;

            // Skips are clamped to [0, sourceDuration]; an inverted skip collapses to zero length
            // and is dropped by the filter, so only positive-length skips reach the merge.
            List<(TimeSpan A, TimeSpan B)> norm = skips
                .Select(x =>
                {
                    TimeSpan a = x.SkipStart < TimeSpan.Zero ? TimeSpan.Zero : x.SkipStart;
                    TimeSpan b = x.SkipEnd > sourceDuration ? sourceDuration : x.SkipEnd;
                    if (b < a) b = a;
                    return (A: a, B: b);
                })
                .Where(x => x.B > x.A)
                .OrderBy(x => x.A)
                .ToList();
            if (norm.Count == 0)
                return;

            // One JSON clip can expand to several skips; Round-trip only uses gaps between export timeline clips.
            List<(TimeSpan A, TimeSpan B)> merged = new List<(TimeSpan, TimeSpan)>();
            var (mA, mB) = norm[0];
            TimeSpan eps = TimeSpan.FromMilliseconds(2);
            for (int i = 1; i < norm.Count; i++)
            {
                var (a, b) = norm[i];
                // Skips touching or within 2 ms of each other count as one, so a chain of adjacent
                // skips reads as a single leading or trailing cut.
                if (a <= mB + eps)
                    mB = b > mB ? b : mB;
                else
                {
                    merged.Add((mA, mB));
                    mA = a;
                    mB = b;
                }
            }
            merged.Add((mA, mB));

            // Only a merged skip that begins at zero (within eps) trims the start; an interior
            // skip never moves the range. Example: skips [0,3s] and [3.001s,5s] merge to [0,5s],
            // so rangeStart is 5s.
            if (merged.Count > 0 && merged[0].A <= TimeSpan.Zero + eps)
                rangeStart = merged[0].B;

            // Likewise only a skip reaching the source end trims it; with a 60s source and a skip
            // [55s,60s], rangeEnd is 55s.
            if (merged.Count > 0 && merged[^1].B >= sourceDuration - eps)
                rangeEnd = merged[^1].A;

            // If the leading and trailing skips overlap or one skip spans everything, the range
            // collapses to an empty range at rangeStart rather than inverting.
            if (rangeEnd < rangeStart)
                rangeEnd = rangeStart;
        }
    }
}
