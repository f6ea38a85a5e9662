/*
 * Describes a widget's shown interval in seconds and rejects non-finite, negative, too-short, or
 * past-the-video intervals.
 */
namespace JalneTro.Studio;

public record WidgetVisibility(double Start, double End)
{
    public void Validate(double? duration = null)
    {
        // The slack allows rounding: Start 1.0 with End 1.0999999 passes, and with a duration of
        // 10, End may reach 10.05.
        if (!double.IsFinite(Start) || !double.IsFinite(End) || Start < 0 || End - Start < 0.099999 || duration is { } maximumDuration && End > maximumDuration + 0.05)
        {
            throw new ArgumentException("Choose a widget interval of at least 0.1 seconds within the source video.");
        }
    }
}
