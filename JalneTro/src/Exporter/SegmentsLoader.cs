/*
 * Reads the base-video clips from a "<video name>_timeline.json" file in the resource directory
 * and turns them into segments in source time. It also merges keep ranges given in seconds.
 * GetTimelineSegments returns an empty list when the file is missing. On any error it logs the
 * message and returns the segments collected up to that point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using JalneTro.Rendering;

namespace JalneTro.Exporter;

class TimelineSegment
{
    public TimeSpan Start;
    public TimeSpan End;
    public ClipAudioSettings? Audio;
};

class SegmentsLoader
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
        var segments = new List<TimelineSegment>();

        try
        {
            string jsonFileName = Path.GetFileNameWithoutExtension(_filePath) + "_timeline.json";
            string jsonPath = Path.Combine(_resxPath, jsonFileName);

            if (!File.Exists(jsonPath))
                return segments;

            dynamic? jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject(File.ReadAllText(jsonPath));
            var clips = new JArray();
            // Every track flagged IsBaseVideo contributes its clips, in file order.
            foreach (JToken track in jsonData?.Tracks as JArray)
            {
                if (track.Value<bool>("IsBaseVideo"))
                {
                    clips = track.Value<JArray>("Clips");
                    if (clips is not null)
                    {
                        foreach (var clip in clips)
                        {
                            TimeSpan sourceStart = ReadSourceStart(clip);
                            // Audio settings are kept only when present as an object and reported
                            // valid; otherwise they are null.
                            ClipAudioSettings? audio = clip["Audio"] as JObject
                                is { } audioJson
                                ? audioJson.ToObject<ClipAudioSettings>()
                                : null;
                            segments.Add(new TimelineSegment
                            {
                                Start = sourceStart,
                                End = sourceStart + TimeSpan.Parse(clip.Value<string>("Duration")),
                                Audio = audio is not null && audio.IsValid ? audio : null
                            });
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            App.Log.Error("Error in GetTimelineSegments() - " + ex.Message);
        }
        return segments;
    }

    private static TimeSpan ReadSourceStart(JToken clip)
    {
        // SourceStart is preferred, and Start is used when SourceStart is missing or blank.
        string? sourceStart = clip.Value<string?>("SourceStart");
        if (!string.IsNullOrWhiteSpace(sourceStart))
            return TimeSpan.Parse(sourceStart);

        return TimeSpan.Parse(clip.Value<string>("Start"));
    }

    public List<(double, double)> MergeKeepSegmentsSeconds(List<(double, double)> segs)
    {
        // Swaps reversed endpoints, drops spans no longer than 1e-9 and sorts by start.
        var ordered = segs
            .Select(s => (Math.Min(s.Item1, s.Item2), Math.Max(s.Item1, s.Item2)))
            .Where(s => s.Item2 - s.Item1 > 1e-9)
            .OrderBy(s => s.Item1)
            .ToList();
        if (ordered.Count == 0) return ordered;

        var merged = new List<(double, double)>();
        var cur = ordered[0];
        for (int i = 1; i < ordered.Count; i++)
        {
            var seg = ordered[i];
            // Spans merge when the next one starts within 1e-6 of the current end. For example,
            // (0,5), (5.0000005,8) and (10,12) become (0,8) and (10,12).
            if (seg.Item1 <= cur.Item2 + 1e-6)
                cur = (cur.Item1, Math.Max(cur.Item2, seg.Item2));
            else
            {
                merged.Add(cur);
                cur = seg;
            }
        }
        merged.Add(cur);
        return merged;
    }
}
