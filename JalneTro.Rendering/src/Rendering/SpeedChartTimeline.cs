/*
 * Turns a time window minus cut ranges into kept spans and a speed chart over the shortened
 * output. Build derives the spans, then plots samples with x as a fraction of kept duration and y
 * as a fraction of peak speed. PositionAt and KeptSourceTime map source times onto those spans.
 * Samples must be sorted by Time for FindSample's binary search.
 */
namespace JalneTro.Rendering;

public record SpeedChartTimeline(double Duration, double MaxSpeed, SpeedChartSpan[] Spans, double[][] Plot, double[] CutMarkers)
{
    public static SpeedChartTimeline Build(SpeedChartRequest request)
    {
        var outputSpans = new List<SpeedChartSpan>();
        double cursor = request.Start;
        foreach (var cut in request.Cuts.OrderBy(cut => cut.Start))
        {
            // Cuts that lie wholly before the cursor or past the window are skipped, and
            // overlapping cuts only push the cursor forward.
            if (cut.End <= cursor || cut.Start >= request.End) continue;
            if (cut.Start > cursor) outputSpans.Add(new(cursor, cut.Start));
            cursor = cut.End;
        }
        if (cursor < request.End) outputSpans.Add(new(cursor, request.End));

        double duration = outputSpans.Sum(span => span.End - span.Start);
        var samples = request.Samples;
        double maxSpeed = Math.Max(1, samples.Select(sample => sample.Speed).DefaultIfEmpty(0).Max());
        var plot = new List<double[]>();
        var markers = new List<double>();
        double outputStart = 0;

        foreach (var span in outputSpans)
        {
            if (outputStart > 0) markers.Add(outputStart / duration);
            if (samples.Length == 0)
            {
                outputStart += span.End - span.Start;
                continue;
            }

            double sampleStart = span.Start + request.Offset;
            double sampleEnd = span.End + request.Offset;
            int first = FindSample(samples, sampleStart);
            // Skips a sample at or before the span start, because the interpolated start point
            // already covers that moment.
            if (samples[first].Time <= sampleStart) first++;
            int last = FindSample(samples, sampleEnd);
            // Thins each span to about 96 samples; for example, 190 samples in range gives a step
            // of 3.
            int step = Math.Max(1, (last - first) / 95 + 1);
            plot.Add([outputStart / duration, SpeedAt(samples, sampleStart) / maxSpeed]);
            for (int i = first; i <= last && samples[i].Time < sampleEnd; i += step)
                plot.Add([(outputStart + (samples[i].Time - sampleStart)) / duration, samples[i].Speed / maxSpeed]);
            plot.Add([(outputStart + (span.End - span.Start)) / duration, SpeedAt(samples, sampleEnd) / maxSpeed]);
            outputStart += span.End - span.Start;
        }

        return new(duration, maxSpeed, outputSpans.ToArray(), plot.ToArray(), markers.ToArray());
    }

    public double PositionAt(double sourceTime)
    {
        double elapsed = 0;
        if (Duration <= 0) return 0;
        foreach (var span in Spans)
        {
            // A time inside a cut maps to the start of the following span. With spans 0–10 and
            // 20–30, time 15 gives 10/20 = 0.5.
            if (sourceTime <= span.End) return (elapsed + Math.Max(0, sourceTime - span.Start)) / Duration;
            elapsed += span.End - span.Start;
        }
        return 1;
    }

    public double KeptSourceTime(double sourceTime)
    {
        foreach (var span in Spans)
            if (sourceTime < span.End) return Math.Max(sourceTime, span.Start);
        return Spans.Length == 0 ? sourceTime : Spans[^1].End;
    }

    public static double SpeedAt(SpeedChartSample[] samples, double time)
    {
        int index = FindSample(samples, time);
        var previous = samples[index];
        // FindSample returns the last sample at or before time, so next is strictly later and the
        // division never sees zero width. Times outside the samples take the first or last speed.
        if (index == samples.Length - 1 || time <= previous.Time) return previous.Speed;
        var next = samples[index + 1];
        return previous.Speed + (next.Speed - previous.Speed) * ((time - previous.Time) / (next.Time - previous.Time));
    }

    private static int FindSample(SpeedChartSample[] samples, double time)
    {
        int start = 0;
        int end = samples.Length - 1;
        while (start < end)
        {
            // Rounding the middle up lets start = middle always make progress.
            int middle = (start + end + 1) / 2;
            if (samples[middle].Time <= time) start = middle;
            else end = middle - 1;
        }
        return start;
    }
}
