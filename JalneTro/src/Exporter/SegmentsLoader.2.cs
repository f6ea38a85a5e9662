/*
 * Finds a JSON timeline file in the resource folder named after the media file, and turns each
 * clip on its base-video tracks into a source-time segment. The companion merge method normalises
 * keep ranges given in seconds into sorted, non-overlapping spans. Both methods return new lists
 * and leave their inputs and fields unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalneTro.Exporter
{
    internal class SegmentsLoader
    {
        private string _filePath;
        private string _resxPath;

        public SegmentsLoader(string resxPath, string filePath)
        {
            _resxPath = resxPath;
            _filePath = filePath;
        }

        public List<TimelineSegment> GetTimelineSegments()
        {
            var segs = new List<TimelineSegment>();
            try
            {
                // For a file path ending in clip.mp4 this builds clip_timeline.json, then looks
                // for it inside the resource folder.
                string fileName = Path.GetFileNameWithoutExtension(_filePath) + "_timeline.json";
                string fullPath = Path.Combine(_resxPath, fileName);
                // A missing timeline is not an error; the caller gets an empty list.
                if (!File.Exists(fullPath)) return segs;

                //read the file
                string jsonString = File.ReadAllText(fullPath);
                dynamic data = JsonConvert.DeserializeObject(jsonString);
                JArray clipsArray = new JArray();
                // If Tracks is absent or not an array, the loop throws and control lands in the
                // catch below.
                foreach (var track in data?.Tracks as JArray)
                {
                    if (track.Value<bool>("IsBaseVideo"))
                    {
                        // Clips from every base-video track are appended, so several such tracks
                        // yield one combined list.
                        clipsArray = track.Value<JArray>("Clips");
                        if (clipsArray is not null)
                        {
                            foreach (var clip in clipsArray)
                            {
                                // Used For Cut Mode - effective source window
                                TimeSpan srcStart = ReadSourceStart(clip);
                                // For example, SourceStart 00:00:05 with Duration 00:00:02.5 gives
                                // a segment from 5 s to 7.5 s.
                                TimeSpan srcEnd = srcStart + TimeSpan.Parse(clip.Value<string>("Duration"));
                                segs.Add(new TimelineSegment { Start = srcStart, End = srcEnd });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse failure is logged, and the segments read before it are still returned.
                App.Log.Error("Error in GetTimelineSegments() - " + ex.Message);
            }
            return segs;
        }

        // Uses the clip's "SourceStart" when present, otherwise its "Start".
        private static TimeSpan ReadSourceStart(JToken clip)
        {
            string srcStartStr = clip.Value<string>("SourceStart");
            if (!string.IsNullOrWhiteSpace(srcStartStr))
                return TimeSpan.Parse(srcStartStr);
            // A clip with neither value throws here, which the caller's catch handles.
            return TimeSpan.Parse(clip.Value<string>("Start"));
        }

        // merge keep ranges: sort, drop invalid, join overlapping/contiguous
        public List<(double s, double e)> MergeKeepSegmentsSeconds(List<(double s, double e)> segs)
        {
            // Reversed pairs are swapped, spans of 1e-9 s or less are dropped, and the rest are
            // sorted by start.
            var cleaned = segs.Select(s => (s: Math.Min(s.s, s.e), e: Math.Max(s.s, s.e)))
                              .Where(s => s.e - s.s > 1e-9)
                              .OrderBy(s => s.s)
                              .ToList();

            if (cleaned.Count == 0) return cleaned;

            var merged = new List<(double s, double e)>();
            var cur = cleaned[0];
            const double eps = 1e-6;

            for (int i = 1; i < cleaned.Count; i++)
            {
                var nxt = cleaned[i];
                // Gaps up to eps count as touching, so (0,2), (2.0000005,3) and (5,6) merge to
                // (0,3) and (5,6).
                if (nxt.s <= cur.e + eps)
                    cur = (cur.s, Math.Max(cur.e, nxt.e));
                else { merged.Add(cur); cur = nxt; }
            }
            merged.Add(cur);
            return merged;
        }
    }
}
