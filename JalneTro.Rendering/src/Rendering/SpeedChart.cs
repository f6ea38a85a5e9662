using System.Linq;

namespace JalneTro.Rendering;

/// <summary>A speed sample at a journey time.</summary>
public record SpeedChartSample(double Time, double Speed);

/// <summary>A seconds range inside a speed chart.</summary>
public record SpeedChartSpan(double Start, double End);

/// <summary>A speed chart's samples, its rendered range, a time offset and
/// the spans cut from it.</summary>
public record SpeedChartRequest(
    SpeedChartSample[] Samples, double Start, double End, double Offset,
    SpeedChartSpan[] Cuts);
