/*
 * Classifies export output kinds: which ones produce a single video file, which carry alpha inside
 * that file, and which file extension each one uses.
 */
namespace JalneTro.Exporter;

internal static class ExportOutputKindExtensions
{
    public static bool IsVideoOnly(this ExportOutputKind kind) =>
        kind is not ExportOutputKind.TransparentPngSequence and not ExportOutputKind.ProjectPackage;

    public static bool HasEmbeddedAlpha(this ExportOutputKind kind) =>
        kind is ExportOutputKind.TransparentMov
            or ExportOutputKind.TransparentWebM
            or ExportOutputKind.ProRes4444;

    /// <summary>
    /// A PNG sequence gets no extension because its output is a set of frame files, which is why
    /// Export checks a directory for it. Any kind not listed maps to .mp4.
    /// </summary>
    public static string FileExtension(this ExportOutputKind kind) =>
        kind switch
        {
            ExportOutputKind.TransparentPngSequence => string.Empty,
            ExportOutputKind.TransparentMov => ".mov",
            ExportOutputKind.TransparentWebM => ".webm",
            ExportOutputKind.ProRes4444 => ".mov",
            ExportOutputKind.ProjectPackage => ".jalnetro",
            _ => ".mp4"
        };
}
