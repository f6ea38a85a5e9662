namespace Alvilix.Models
{
    /// <summary>
    /// One span of timeline seconds in which a widget shows; Start is included, End is not.
    /// </summary>
    public record WidgetTimeRange(double Start, double End);
}
