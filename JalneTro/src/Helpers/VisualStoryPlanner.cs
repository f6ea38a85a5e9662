/*
 * Picks short clips from a sampled video to fill a requested length and returns the settings with
 * those clips as segments. Frames are first screened for dark flashes, obstructions and camera
 * pans. A median-smoothed motion curve then sets the levels for strong and quiet movement. Each
 * window of consecutive slots, starting at every second frame, is scored on framing, motion and
 * any telemetry event inside it. Clips are chosen greedily within a time budget and a spacing
 * rule, then laid out in source order with running output offsets.
 */
using JalneTro.Models;

namespace JalneTro.Helpers;

internal static class VisualStoryPlanner
{
    /// <summary>
    /// Slots per second: a slot divided by Rate gives source seconds, and a clip of n seconds spans
    /// n * Rate frames.
    /// </summary>
    private const int Rate = 6;
    private const int MinimumHighlightSeconds = 3;
    private const int MinimumContextSeconds = 2;
    private const int MaximumSeconds = 6;
    private const double ShortSourceSeconds = 30;
    private const double MinimumContextBudgetSeconds = 8;

    internal static StoryPlan CreatePlan(StoryPlan settings, IReadOnlyList<VisualStoryFrame> frames, IReadOnlyList<TelemetryHighlight> telemetry, CancellationToken cancellation, IReadOnlyList<StoryTravelSample>? travel = null)
    {
        double sourceSeconds = settings.SourceDuration.TotalSeconds;
        double requestedSeconds = settings.RequestedDuration.TotalSeconds;
        // When the source is no longer than the request (within 0.05 s), the budget drops to 70%
        // of the source, so a 20 s source with 30 s requested leaves 14 s.
        double remaining = sourceSeconds <= requestedSeconds + .05 ? Math.Min(requestedSeconds, sourceSeconds * .7) : requestedSeconds;

        // Only short sources with at least 8 s of budget allow two-second windows and quiet
        // context clips.
        bool shortSource = sourceSeconds <= ShortSourceSeconds && remaining >= MinimumContextBudgetSeconds;
        bool[] unsuitable = FindUnsuitableFrames(frames, travel);
        var (motion, meaningfulMotion) = MeasureSustainedMotion(frames, unsuitable);
        float quietMotion = Math.Max(2.25f, meaningfulMotion * .55f);
        var events = telemetry.Where(item => EventPriority(item.Kind) > 0).ToArray();
        var highlights = new List<Candidate>();
        var context = new List<Candidate>();
        // One clip per six seconds of budget, kept between 1 and 14, so a 14 s budget allows
        // ceil(2.33) = 3 clips.
        int maximumClips = Math.Clamp((int)Math.Ceiling(remaining / MaximumSeconds), 1, 14);
        int telemetrySeconds = shortSource ? MinimumContextSeconds : MinimumHighlightSeconds;
        for (int firstFrame = 0; firstFrame < frames.Count; firstFrame += 2)
        {
            cancellation.ThrowIfCancellationRequested();
            for (int seconds = telemetrySeconds; seconds <= MaximumSeconds; seconds++)
            {
                int duration = seconds * Rate;
                int lastFrame = firstFrame + duration - 1;
                // The window must end inside the list and cover consecutive slots; with slots in
                // increasing order, a gap here also lies inside every longer window from this
                // start, so the loop breaks instead of continuing.
                if (lastFrame >= frames.Count || frames[lastFrame].Slot - frames[firstFrame].Slot != duration - 1)
                {
                    break;
                }

                double start = (double)frames[firstFrame].Slot / Rate;
                // With beat sync only the output length is rounded down to whole beats, so a
                // candidate's Duration can be shorter than the frames scanned.
                double outputSeconds = settings.Treatment.SyncCutsToBeat ? RoundDownToBeat(seconds, settings.Treatment.BeatsPerMinute) : seconds;
                if (outputSeconds <= 0 || outputSeconds > remaining || start + seconds > sourceSeconds)
                {
                    continue;
                }

                int blockedFrames = 0, settledFrames = 0, motionPeakFrames = 0, quietFrames = 0;
                float clarity = 0;
                for (int frame = firstFrame; frame <= lastFrame; frame++)
                {
                    blockedFrames += unsuitable[frame] ? 1 : 0;
                    // A frame counts as settled when Framing is at least -0.012, and clarity sums
                    // raw Framing for the mean used in the score.
                    settledFrames += frames[frame].Framing >= -.012f ? 1 : 0;
                    motionPeakFrames += motion[frame] >= meaningfulMotion ? 1 : 0;
                    quietFrames += motion[frame] >= quietMotion ? 1 : 0;
                    clarity += frames[frame].Framing;
                }
                // Any unsuitable frame rejects the window, as does fewer than 75% settled frames;
                // 18 frames need at least 14 settled, since 14 * 4 = 56 >= 54.
                if (blockedFrames > 0 || settledFrames * 4 < duration * 3)
                {
                    continue;
                }

                var detected = BestEvent(events, start, outputSeconds);
                // A telemetry event inside the window lowers the share of strong-motion frames a
                // highlight needs from 75% to 60%.
                double highlightMotionRatio = detected == null ? .75 : .6;
                // Highlights need at least three seconds, so two-second windows can only become
                // context.
                bool foundHighlight = seconds >= MinimumHighlightSeconds && motionPeakFrames >= duration * highlightMotionRatio;
                // Context needs a short source, 90% settled frames, non-negative total framing and
                // at least half the frames at or above the quiet motion level.
                bool foundQuietContext = shortSource && settledFrames >= duration * .9 && clarity >= 0 && quietFrames >= duration * .5;
                if (!foundHighlight && !foundQuietContext)
                {
                    continue;
                }

                // A 4 s window with mean Framing 0.02, 80% strong-motion frames and an incident
                // scores 0.02 + 0.0015 + 0.0032 + 0.018 = 0.0427.
                double visual = clarity / duration + .0015 * (seconds - MinimumHighlightSeconds) + .004 * motionPeakFrames / duration;
                if (detected != null)
                {
                    visual += .006 * EventPriority(detected.Kind);
                }
                // The middle frame's embedding represents the clip in the similarity penalty.
                // IsContext is set only for windows that did not qualify as highlights.
                var candidate = new Candidate(firstFrame, start, outputSeconds, visual, frames[firstFrame + duration / 2].Embedding, detected, !foundHighlight);
                (foundHighlight ? highlights : context).Add(candidate);
            }
        }

        var selected = new List<Candidate>();
        double unused = SelectClips(highlights, selected, remaining, maximumClips, 1.5, cancellation);

        // Short sources whose highlights fill less than 60% of the budget are topped up with settled context.
        if (shortSource && selected.Count <= 1 && remaining - unused < remaining * .6)
        {
            // This pass reuses the selected list, so maxClips counts clips from both passes. Clips
            // chosen in the first pass fail the spacing test, and the leftover budget this pass
            // returns is discarded.
            SelectClips([.. highlights, .. context], selected, unused, maximumClips, 0.5, cancellation);
        }

        var chronological = new List<StorySegment>(selected.Count);
        TimeSpan outputStart = TimeSpan.Zero;
        // Each output start is the sum of the durations before it; clips of 4 s and 3 s start at 0
        // s and 4 s of output.
        foreach (var clip in selected.OrderBy(clip => clip.Start))
        {
            var duration = TimeSpan.FromSeconds(clip.Duration);
            string? title = clip.Event?.Description ?? DescribeMotion(clip, motion);
            chronological.Add(new StorySegment(TimeSpan.FromSeconds(clip.Start), duration, title, clip.Event?.Kind, outputStart));
            outputStart += duration;
        }

        if (chronological.Count == 0)
        {
            // With nothing selected, the whole source becomes one segment with no output start,
            // and DetectedMomentCount is 0.
            chronological.Add(new StorySegment(TimeSpan.Zero, settings.SourceDuration, "Full video", null, null));
        }

        return settings with { Segments = chronological, DetectedMomentCount = selected.Count };
    }


    private static string DescribeMotion(Candidate clip, ReadOnlySpan<float> motion)
    {
        // The frame count follows the output duration, so for a beat-shortened clip the thirds are
        // measured from the start of the scanned window.
        int frames = (int)Math.Floor(clip.Duration * Rate);
        int third = frames / 3;
        if (third > 0)
        {
            float start = 0, end = 0;
            int finalStart = clip.FirstFrame + frames - third;
            for (int offset = 0; offset < third; offset++)
            {
                start += motion[clip.FirstFrame + offset];
                end += motion[finalStart + offset];
            }
            // The last third must sum at least 25% above the first and exceed it by 2 per frame on
            // average; with thirds of 6 frames, sums of 10 and 25 qualify because 25 >= 12.5 and
            // 15 >= 12.
            if (end >= start * 1.25f && end - start >= 2f * third)
            {
                return "Motion builds";
            }
            if (start >= end * 1.25f && start - end >= 2f * third)
            {
                return "Motion eases";
            }
        }
        return clip.IsContext ? "A quieter stretch" : "Steady action";
    }
    private static double SelectClips(List<Candidate> candidates, List<Candidate> selected, double remaining, int maxClips, double separation, CancellationToken cancellation)
    {
        while (selected.Count < maxClips)
        {
            cancellation.ThrowIfCancellationRequested();
            // A candidate must fit the remaining budget, with a tiny tolerance, and leave at least
            // separation seconds between itself and every chosen clip. A chosen clip overlaps
            // itself, so it can never be picked twice.
            var candidate = candidates
                .Where(candidate => candidate.Duration <= remaining + 1e-6 && selected.All(clip => candidate.Start >= clip.End + separation || candidate.End <= clip.Start - separation))
                .MaxBy(candidate => candidate.Score - SimilarityPenalty(candidate, selected));
            if (candidate == null)
            {
                break;
            }
            selected.Add(candidate);
            remaining -= candidate.Duration;
        }

        // The unspent budget is returned so the caller can spend it in a second pass.
        return remaining;
    }

    private static double RoundDownToBeat(int seconds, int beatsPerMinute)
    {
        // Tempo is clamped to 50–220 bpm; at 90 bpm a beat is 0.667 s, so 5 s rounds down to 7
        // beats (about 4.67 s) and 4 s stays at 6 beats (4.0 s).
        double beat = 60.0 / Math.Clamp(beatsPerMinute, 50, 220);
        return Math.Floor(seconds / beat) * beat;
    }

    private static TelemetryHighlight? BestEvent(TelemetryHighlight[] events, double start, double duration)
    {
        TelemetryHighlight? selected = null;
        double score = 0;
        foreach (var item in events)
        {
            double seconds = item.SourceTime.TotalSeconds;
            if (seconds < start || seconds >= start + duration)
            {
                continue;
            }
            // Only events in [start, start + duration) count. Priority outweighs position because
            // the position term is at most 0.55: an incident at 40% scores 2.95 and braking at 45%
            // scores 2.
            double value = EventPriority(item.Kind) - Math.Abs((seconds - start) / duration - .45);
            if (value > score)
            {
                score = value;
                selected = item;
            }
        }
        return selected;
    }

    private static int EventPriority(TelemetryHighlightKind kind) => kind switch
    {
        TelemetryHighlightKind.Incident => 3,
        TelemetryHighlightKind.GForce or TelemetryHighlightKind.Braking => 2,
        TelemetryHighlightKind.Altitude or TelemetryHighlightKind.BatteryDrop => 1,
        _ => 0
    };

    private static double SimilarityPenalty(Candidate candidate, List<Candidate> selected)
    {
        // The penalty uses the largest dot product with any chosen clip above 0.8; a dot of 0.95
        // costs .08 * 0.15 = 0.012, and an empty selection costs nothing.
        float best = 0;
        foreach (var clip in selected)
        {
            float cosine = 0;
            for (int index = 0; index < candidate.Embedding.Length; index++)
            {
                cosine += candidate.Embedding[index] * clip.Embedding[index];
            }
            best = Math.Max(best, cosine);
        }
        return .08 * Math.Max(0, best - .8);
    }

    private static bool[] FindUnsuitableFrames(IReadOnlyList<VisualStoryFrame> frames, IReadOnlyList<StoryTravelSample>? travel)
    {
        var unsuitable = new bool[frames.Count];
        // The 19-frame DarkShare window repeats the edge frames at the list ends; after sorting,
        // element 4 is its lower quartile.
        Span<float> window = stackalloc float[19];
        for (int index = 0; index < frames.Count; index++)
        {
            var frame = frames[index];
            for (int offset = -9; offset <= 9; offset++)
            {
                window[offset + 9] = frames[Math.Clamp(index + offset, 0, frames.Count - 1)].DarkShare;
            }
            window.Sort();
            // A frame is black when at least 55% dark and at least 0.23 above that quartile, so a
            // scene that stays dark is not flagged.
            bool blackFrame = frame.DarkShare >= .55f && frame.DarkShare - window[window.Length / 4] >= .23f;
            // An obstructed frame is flagged only when a slot-adjacent neighbour is obstructed
            // too.
            bool flybySilhouette = frame.Obstruction >= .008f && (HasObstructionNeighbor(frames, index, -1) || HasObstructionNeighbor(frames, index, 1));
            if (blackFrame || flybySilhouette)
            {
                unsuitable[index] = true;
                if (index > 0)
                {
                    unsuitable[index - 1] = true;
                }

                if (index + 1 < frames.Count)
                {
                    unsuitable[index + 1] = true;
                }
            }
        }

        BlockCameraPans(frames, unsuitable, travel);
        return unsuitable;
    }

    private static void BlockCameraPans(IReadOnlyList<VisualStoryFrame> frames, bool[] blocked, IReadOnlyList<StoryTravelSample>? travel)
    {
        bool[] travelFrames = FindTravelFrames(frames, travel);
        var candidates = new bool[frames.Count];
        for (int index = 0; index < frames.Count; index++)
        {
            int motionFrames = 0;
            for (int offset = -3; offset <= 3; offset++)
            {
                int neighbour = index + offset;
                // Counts panning, non-travel frames among the seven slot-consecutive positions
                // around this frame, itself included; four or more make it a pan candidate.
                if (neighbour >= 0 && neighbour < frames.Count && frames[neighbour].Slot == frames[index].Slot + offset && frames[neighbour].CameraPan && !travelFrames[neighbour])
                {
                    motionFrames++;
                }
            }
            candidates[index] = !travelFrames[index] && motionFrames >= 4;
        }

        int runStart = 0;
        while (runStart < candidates.Length)
        {
            if (!candidates[runStart])
            {
                runStart++;
                continue;
            }

            int runEnd = runStart;
            while (runEnd + 1 < candidates.Length && candidates[runEnd + 1] && frames[runEnd + 1].Slot == frames[runEnd].Slot + 1)
            {
                runEnd++;
            }

            // A run of at least three consecutive candidate slots blocks every non-travel frame
            // within seven slots either side, so a run over slots 100–104 blocks slots 93 to 111.
            if (runEnd - runStart + 1 >= 3)
            {
                int last = frames[runEnd].Slot;
                const int PanMarginSlots = 7;
                int from = Math.Max(0, runStart - PanMarginSlots);
                int to = Math.Min(frames.Count - 1, runEnd + PanMarginSlots);
                for (int index = from; index <= to; index++)
                {
                    if (!travelFrames[index] && frames[index].Slot >= frames[runStart].Slot - PanMarginSlots && frames[index].Slot <= last + PanMarginSlots)
                    {
                        blocked[index] = true;
                    }
                }
            }
            runStart = runEnd + 1;
        }
    }

    private static bool[] FindTravelFrames(IReadOnlyList<VisualStoryFrame> frames, IReadOnlyList<StoryTravelSample>? travel)
    {
        var result = new bool[frames.Count];
        if (travel == null || travel.Count < 2)
        {
            return result;
        }

        // Samples are walked forward once alongside the frames, so both lists are assumed to be in
        // ascending time order.
        int sampleIndex = 1;
        for (int index = 0; index < frames.Count && sampleIndex < travel.Count; index++)
        {
            double frameTime = (double)frames[index].Slot / Rate;
            while (sampleIndex < travel.Count && travel[sampleIndex].Time < frameTime)
            {
                sampleIndex++;
            }
            if (sampleIndex == travel.Count)
            {
                break;
            }

            var before = travel[sampleIndex - 1];
            var after = travel[sampleIndex];
            // A frame counts as travel when it lies between two samples at most 1.5 s apart that
            // both report speed 3 or more. Frames after the last sample stay unmarked.
            result[index] = before.Time <= frameTime && after.Time - before.Time <= 1.5 && before.Speed >= 3 && after.Speed >= 3;
        }

        return result;
    }

    private static bool HasObstructionNeighbor(IReadOnlyList<VisualStoryFrame> frames, int index, int offset)
    {
        int neighbour = index + offset;
        return neighbour >= 0 && neighbour < frames.Count && frames[neighbour].Slot == frames[index].Slot + offset && frames[neighbour].Obstruction >= .008f;
    }

    private static (float[] Motion, float Peak) MeasureSustainedMotion(IReadOnlyList<VisualStoryFrame> frames, bool[] blocked)
    {
        var result = new float[frames.Count];
        Span<float> window = stackalloc float[7];
        for (int index = 0; index < frames.Count; index++)
        {
            for (int offset = -3; offset <= 3; offset++)
            {
                int neighbour = Math.Clamp(index + offset, 0, frames.Count - 1);
                // Blocked frames, including blocked neighbours, contribute zero to each median.
                window[offset + 3] = blocked[neighbour] ? 0 : frames[neighbour].Motion;
            }
            // Use the median of seven samples so an isolated spike cannot select an otherwise static clip.
            window.Sort();
            result[index] = window[3];
        }

        var values = result.Where((_, index) => !blocked[index]).Order().ToArray();
        // The peak is 72% of the 75th percentile of unblocked smoothed motion, never below 4.5;
        // with nine values that is element 6, so a value of 10 gives 7.2.
        float peak = values.Length == 0 ? 4.5f : Math.Max(4.5f, values[(values.Length - 1) * 3 / 4] * .72f);
        return (result, peak);
    }

    private sealed record Candidate(int FirstFrame, double Start, double Duration, double Score, float[] Embedding, TelemetryHighlight? Event, bool IsContext)
    {
        public double End => Start + Duration;
    }
}
