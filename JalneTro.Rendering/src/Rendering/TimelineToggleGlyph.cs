namespace JalneTro.Rendering;

/// <summary>The timeline-panel glyph as SVG path data; the arrow inside it shows the panel's
/// current showing/hidden state (▼ open, ▲ closed).</summary>
public static class TimelineToggleGlyph
{
    private const string Panel =
        "M4.5,3.5 H19.5 A2,2 0 0 1 21.5,5.5 V18.5 A2,2 0 0 1 19.5,20.5 H4.5 A2,2 0 0 1 2.5,18.5 V5.5 A2,2 0 0 1 4.5,3.5 Z " +
        "M6,14.5 H18 M6,17.5 H18";

    /// <summary>
    /// Only the chevron differs: it points down while visible and up while hidden.
    /// </summary>
    public static string Data(bool visible) =>
        Panel + (visible ? " M8.5,7 L12,10.5 L15.5,7" : " M8.5,10.5 L12,7 L15.5,10.5");
}
