/*
 * Builds the video file-picker filter from each VideoMediaFormats extension, in its given case and
 * in upper case, plus the video MIME wildcard and a movie type identifier.
 */
using Avalonia.Platform.Storage;
using JalneTro.Rendering;

namespace JalneTro.Helpers;

internal static class MediaFileTypes
{
    internal static FilePickerFileType Video { get; } = new("Video files")
    {
        Patterns = [
            .. VideoMediaFormats.Extensions
                .SelectMany(static extension => new[]
                {
                    "*." + extension,
                    "*." + extension.ToUpperInvariant()
                }),
        ],
        MimeTypes = ["video/*"],
        AppleUniformTypeIdentifiers = ["public.movie"]
    };
}
