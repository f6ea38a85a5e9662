/*
 * Passes story-plan requests on to the Storytelling planner. Raw telemetry records are first
 * converted by TelemetryStoryAdapter, and the call always adds true as the last argument. The
 * template list is exposed unchanged.
 */
using JalneTro.Models;

namespace JalneTro.Helpers;

internal static class AdaptiveStoryPlanner
{
    public static IReadOnlyList<StoryTemplateDefinition> Templates => Storytelling.AdaptiveStoryPlanner.Templates;

    /// <summary>
    /// The optional parameters default to the type defaults or null and are passed through as
    /// given.
    /// </summary>
    public static StoryPlan CreatePlan(
        IReadOnlyList<Alvilix.MP4Reader.KLV>? telemetry,
        TimeSpan sourceDuration,
        StoryTemplateKind templateKind,
        TimeSpan requestedDuration,
        MeasurementSystem measurementSystem = default,
        StoryTreatment? treatment = null,
        TimeSpan telemetryOffset = default)
        => Storytelling.AdaptiveStoryPlanner.CreatePlan(TelemetryStoryAdapter.Convert(telemetry), sourceDuration,
            templateKind, requestedDuration, measurementSystem, treatment, telemetryOffset, true);
}
