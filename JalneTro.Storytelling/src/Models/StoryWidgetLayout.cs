/*
 * Widget layout options for stories: keep current, safe margins, or compact.
 */
namespace JalneTro.Models;

public enum StoryWidgetLayout
{
    KeepCurrent = 0,
    SafeMargins = 1,
    Compact = 2,
}
