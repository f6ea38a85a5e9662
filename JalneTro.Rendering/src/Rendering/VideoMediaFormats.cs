namespace JalneTro.Rendering;

/// <summary>Video format facts shared by media import and the server's frame decoder.</summary>
public static class VideoMediaFormats
{
    public static readonly string[] Extensions =
    {
        "mp4", "mov", "m4v", "mkv", "webm", "avi",
        "mts", "m2ts", "ts", "mpg", "mpeg", "wmv", "flv",
    };

    /// <summary>
    /// All demuxer names sit in one comma-separated string with no spaces.
    /// </summary>
    public const string Demuxers = "mov,matroska,webm,avi,mpegts,mpeg,asf,flv";

    /// <summary>
    /// The extension is compared without its dot and ignoring case, so a path without an extension
    /// is never video.
    /// </summary>
    public static bool IsVideo(string path) =>
        Extensions.Contains(Path.GetExtension(path).TrimStart('.'),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>Known video extensions survive unchanged; unknown extensions stay inert.</summary>
    public static string ImportExtension(string name) =>
        IsVideo(name) ? Path.GetExtension(name).ToLowerInvariant() : ".video";
}
