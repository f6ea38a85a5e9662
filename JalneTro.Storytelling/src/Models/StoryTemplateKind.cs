/*
 * Four story template choices, each with an explicit integer value.
 */
namespace JalneTro.Models;

public enum StoryTemplateKind
{
    PerformanceHighlights = 0,
    RouteStory = 1,
    QuickSocialHighlight = 2,
    FullJourneyRecap = 3,
}
