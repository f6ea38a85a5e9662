namespace JalneTro.Updates;
/// <summary>
/// Paths below a root, built from '/'-separated relative names that come from manifests, zip
/// entries and the layout itself.
/// </summary>
public static class SafePath
{
    /// <summary>
    /// Returns root/relative, refusing a name that would leave the root and any existing link or
    /// reparse point between the root and the target.
    /// </summary>
    public static string Child(string root, string relative)
    {
        ValidateRelative(relative);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var path = Path.GetFullPath(Path.Combine(full, relative));
        if (!path.StartsWith(full + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("Path leaves its root: " + relative);
        var step = full;
        foreach (var segment in relative.Split('/'))
        {
            step = Path.Combine(step, segment);
            var info = new FileInfo(step);
            // Stops at the first missing part; nothing below it can be a link yet.
            if (!info.Exists && !Directory.Exists(step)) break;
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null)
                throw new InvalidDataException("Path contains a link: " + relative);
        }
        return path;
    }

    /// <summary>
    /// A relative name is '/'-separated, with no empty, "." or ".." segment, no drive, stream or
    /// root, and no control characters.
    /// </summary>
    public static void ValidateRelative(string relative)
    {
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Contains('\\') || relative.Contains(':') || relative.Any(char.IsControl)
            || relative.Split('/').Any(segment => segment is "" or "." or ".."))
            throw new InvalidDataException("Invalid relative path: " + relative);
    }
}
