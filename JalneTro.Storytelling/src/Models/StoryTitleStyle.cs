/*
 * Three title looks for stories, each with a fixed integer value.
 */
namespace JalneTro.Models;

public enum StoryTitleStyle
{
    GlassPanel = 0,
    Minimal = 1,
    AccentBanner = 2,
}
