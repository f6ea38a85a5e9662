using System.IO;
using JalneTro.Updates;
using JalneTro.ViewModels;

namespace JalneTro.Helpers;

/// <summary>
/// Folders for files made from a project's recording.
/// </summary>
internal static class ProjectRecordings
{
    /// <summary>
    /// "clips" beside the project's timeline file, or in the user cache when the timeline has none.
    /// </summary>
    internal static string Clips(TimelineViewModel timeline) =>
        Path.Combine(Path.GetDirectoryName(timeline.ProjectFilePath ?? string.Empty) is { Length: > 0 } directory
            ? directory : UserData.Cache, "clips");
}
