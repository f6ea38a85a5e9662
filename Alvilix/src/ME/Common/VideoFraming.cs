using System.Globalization;

namespace Alvilix.ME.Common;

/// <summary>
/// The video framing the user sees in the editor — cropping, scaling,
/// position, rotating and mirroring — shared by the editor preview and by
/// export, so the preview is what the export produces.
/// </summary>
/// <param name="Ratio">A "W:H" aspect ratio applied at export, or "Original".</param>
/// <param name="Fill">Fill the ratio by cropping the overflow, else pad with black.</param>
/// <param name="Scale">Scales the picture within the frame, from 0.25x up to 2x.</param>
/// <param name="Angle">Rotation in degrees, applied after the crop.</param>
/// <param name="X">Horizontal position, -1 (left) to 1 (right), in frame widths.</param>
/// <param name="Y">Vertical position, -1 (up) to 1 (down), in frame heights.</param>
/// <param name="FlipHorizontal">Mirror left to right.</param>
/// <param name="FlipVertical">Mirror top to bottom.</param>
public sealed record VideoFraming(
    string Ratio = "Original",
    bool Fill = false,
    double Left = 0,
    double Top = 0,
    double Right = 0,
    double Bottom = 0,
    double Scale = 1,
    double Angle = 0,
    double X = 0,
    double Y = 0,
    bool FlipHorizontal = false,
    bool FlipVertical = false) {

    /// <summary>The widest a single axis can be cropped to, so at least
    /// ten percent of the picture always remains.</summary>
    public const double MaxCropPerAxis = 0.9;

    /// <summary>Offsets beyond a whole frame move the subject fully off-screen.</summary>
    public const double MaxPositionOffset = 1.0;

    public static VideoFraming Default { get; } = new();

    public static string[] Ratios { get; } =
        ["Original", "16:9", "9:16", "1:1", "4:3", "4:5", "21:9", "2:3"];

    /// <summary>The even frame that fits within <paramref name="width"/> x <paramref name="height"/>
    /// at the chosen ratio. A ratio wider or taller than the source is capped
    /// at the source's longest dimension.</summary>
    public (int Width, int Height) Canvas(int width, int height) {
        // Any string not listed here, including "Original", maps to 0 and keeps the source size.
        double ratio = Ratio switch {
            "16:9" => 16.0 / 9,
            "9:16" => 9.0 / 16,
            "1:1" => 1,
            "4:3" => 4.0 / 3,
            "4:5" => 4.0 / 5,
            "21:9" => 21.0 / 9,
            "2:3" => 2.0 / 3,
            _ => 0
        };
        if (ratio == 0)
            return (Even(width), Even(height));
        // Example: 1920x1080 at 9:16 gives Even(1920*0.5625) x Even(1920) = 1080x1920.
        int longSide = Math.Max(width, height);
        return (Even(longSide * Math.Min(1, ratio)), Even(longSide * Math.Min(1, 1 / ratio)));
    }

    /// <summary>
    /// Rounds to the nearest even number, never below 2; Math.Round sends halves to even, so 1083
    /// becomes 1084.
    /// </summary>
    private static int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in filter text, with up to six
    /// decimals.
    /// </summary>
    private static string Number(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>FFmpeg video filters applying the crop, resize and pad. The
    /// precise resize matters: the editor crops the stream's decoded first
    /// frame, and export must see the same pixels.</summary>
    public string Filter(int width, int height, int rotation) {
        double left = Math.Clamp(Left, 0, MaxCropPerAxis);
        // Right only gets what left leaves, so left + right stays at or below 0.9 and at least 10%
        // of the width remains.
        double right = Math.Clamp(Right, 0, MaxCropPerAxis - left);
        double top = Math.Clamp(Top, 0, MaxCropPerAxis);
        double bottom = Math.Clamp(Bottom, 0, MaxCropPerAxis - top);
        // Written as a negation so that a NaN sum also skips the crop. Crop sizes are truncated to
        // even and are never below 2.
        string crop = !(left + right + top + bottom > 0) ? "" :
            $"crop='max(2,trunc(iw*{Number(1 - left - right)}/2)*2)':'max(2,trunc(ih*{Number(1 - top - bottom)}/2)*2)':iw*{Number(left)}:ih*{Number(top)},";
        // Fill scales up to cover the frame and crops the centre; otherwise it scales down to fit
        // and pads centred.
        string sizeFilter = Fill
            ? $"scale={width}:{height}:force_original_aspect_ratio=increase:" +
              $"force_divisible_by=2,crop={width}:{height}"
            : $"scale={width}:{height}:force_original_aspect_ratio=decrease:" +
              $"force_divisible_by=2,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2";
        string flip = (FlipHorizontal ? "hflip," : "") + (FlipVertical ? "vflip," : "");
        // Order: crop, then rotation, then flips, then resize, so crop edges refer to the
        // unrotated source.
        string filter = crop + VideoOrientation.ApplyBeforeResize(flip + sizeFilter, rotation);
        // Checks the unclamped values; the transform chain is added only when one differs from its
        // default.
        bool transformed = Scale != 1 || Angle != 0 || X != 0 || Y != 0;
        if (transformed) {
            double scale = Math.Clamp(Scale, 0.25, 2);
            string radians = Number(Math.Clamp(Angle, -180, 180) * Math.PI / 180);
            string shiftX = Number(Math.Clamp(X, -MaxPositionOffset, MaxPositionOffset) * width);
            string shiftY = Number(Math.Clamp(Y, -MaxPositionOffset, MaxPositionOffset) * height);
            filter += $",scale={Even(width * scale)}:{Even(height * scale)}";
            // The rotated size is rounded up to even.
            if (Angle != 0)
                filter += $",rotate={radians}:ow=ceil(rotw({radians})/2)*2:oh=ceil(roth({radians})/2)*2:c=black";
            // Padding by two frames on each axis keeps a shift of a full frame inside the image.
            // The shift is subtracted, so at width 1080, X 0.5 moves the picture 540 pixels right.
            filter += $",pad='max(iw,{width})+{2 * width}':'max(ih,{height})+{2 * height}':(ow-iw)/2:(oh-ih)/2," +
                      $"crop={width}:{height}:(iw-ow)/2-({shiftX}):(ih-oh)/2-({shiftY})";
        }
        // Forces square pixels so players don't stretch the output.
        return filter + ",setsar=1";
    }
}
