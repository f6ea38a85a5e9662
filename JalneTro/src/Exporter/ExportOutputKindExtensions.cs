namespace JalneTro.Exporter;

/// <summary>
/// Properties of the typed export destinations.
/// </summary>
internal static class ExportOutputKindExtensions
{
    /// <summary>
    /// Everything except VideoWithWidgets and ProjectPackage counts as video-only, including any kind added
    /// later.
    /// </summary>
    public static bool IsVideoOnly(this ExportOutputKind kind) =>
        kind is not ExportOutputKind.VideoWithWidgets and not ExportOutputKind.ProjectPackage;

    public static bool HasEmbeddedAlpha(this ExportOutputKind kind) => kind is
        ExportOutputKind.TransparentMov or ExportOutputKind.TransparentWebM or
        ExportOutputKind.ProRes4444;

    /// <summary>
    /// A PNG sequence has no single file extension, because its output is a folder of .png files.
    /// </summary>
    public static string FileExtension(this ExportOutputKind kind) => kind switch
    {
        ExportOutputKind.TransparentPngSequence => string.Empty,
        ExportOutputKind.TransparentMov or ExportOutputKind.ProRes4444 => ".mov",
        ExportOutputKind.TransparentWebM => ".webm",
        ExportOutputKind.ProjectPackage => ".jalnetro",
        _ => ".mp4"
    };
}
