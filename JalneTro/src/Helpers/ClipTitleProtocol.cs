using System.Buffers.Binary;

namespace JalneTro.Helpers;

/// <summary>
/// What the clip-title assistant exchanges: the packed JPEG samples sent for a clip and the
/// title that comes back (and is cached).
/// </summary>
internal static class ClipTitleProtocol
{
    /// <summary>ClipTitleFrames reads at most 4 samples (10%, 35%, 65%, 90%).</summary>
    internal const int MaxFrames = 4;
    internal const int MaxFrameBytes = 98304;
    internal const int MaxTitleLength = 80;

    /// <summary>A trimmed, single-line title of 1 to MaxTitleLength characters.</summary>
    internal static bool IsValidTitle(string? title) =>
        !string.IsNullOrWhiteSpace(title) && title.Length <= MaxTitleLength
        && title == title.Trim() && !title.Any(char.IsControl);

    /// <summary>
    /// 1 to MaxFrames records, each a 4-byte little-endian length (1..MaxFrameBytes) and a whole
    /// JPEG (SOI FF D8 ... EOI FF D9), with no bytes left over.
    /// </summary>
    internal static bool IsValidFrames(ReadOnlySpan<byte> frames)
    {
        var count = 0;
        while (frames.Length > 0)
        {
            if (++count > MaxFrames || frames.Length < 4) return false;
            var length = BinaryPrimitives.ReadInt32LittleEndian(frames);
            frames = frames[4..];
            if (length < 4 || length > MaxFrameBytes || length > frames.Length) return false;
            var jpeg = frames[..length];
            if (jpeg[0] != 0xFF || jpeg[1] != 0xD8 || jpeg[^2] != 0xFF || jpeg[^1] != 0xD9) return false;
            frames = frames[length..];
        }
        return count > 0;
    }
}
