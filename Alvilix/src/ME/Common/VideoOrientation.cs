/*
 * Normalizes clockwise rotations to 0, 90, 180 or 270 and prepends the matching transpose or flip
 * filters to a resize chain.
 */
namespace Alvilix.ME.Common;

/// <summary>
/// Maps clockwise video rotation onto FFmpeg filters.
/// </summary>
public static class VideoOrientation
{
    public static int Normalize(int degrees)
    {
        if (degrees % 90 != 0)
            throw new ArgumentOutOfRangeException(nameof(degrees), "Rotation must be a multiple of 90 degrees.");
        // The double modulo keeps negatives in range, so -90 gives (-90 + 360) % 360 = 270.
        return (degrees % 360 + 360) % 360;
    }

    public static string ApplyBeforeResize(string resizeFilter, int degrees)
        => Normalize(degrees) switch
        {
            90 => $"transpose=clock,{resizeFilter}",
            180 => $"hflip,vflip,{resizeFilter}",
            270 => $"transpose=cclock,{resizeFilter}",
            _ => resizeFilter
        };
}
