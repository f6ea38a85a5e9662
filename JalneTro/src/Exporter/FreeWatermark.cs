/*
 * Draws the trial mark onto a Skia canvas: a fixed text in the top-right corner and a fainter copy
 * that drifts across the frame with timeline time. Sizes and margins scale with the frame's
 * shorter side. Each drawn text adds one padded, clipped rectangle to the returned list.
 */
using SkiaSharp;

namespace JalneTro.Exporter;

/// <summary>A transparent mark drawn onto the export surface. Returns the bounds it touched
/// so the caller can clear them on the next frame.</summary>
internal static class FreeWatermark
{
    /// <summary>Moves the interior mark along two sine paths with different periods.</summary>
    internal static (float X, float Y) InteriorAnchor(int width, int height, TimeSpan time)
    {
        // Negative times count as zero. x swings 19% of the width around the centre with a 53 s
        // period, and y swings 13% of the height with a 37 s period, so the path repeats only
        // after 1961 s. At width 1920 and 13.25 s, the sine is 1 and x is 1324.8.
        var seconds = Math.Max(0, time.TotalSeconds);
        var x = width * (0.5 + 0.19 * Math.Sin(seconds * Math.PI * 2 / 53));
        var y = height * (0.5 + 0.13 * Math.Sin(seconds * Math.PI * 2 / 37 + 0.8));
        return ((float)x, (float)y);
    }

    internal static List<SKRectI> Draw(SKCanvas canvas, int width, int height, TimeSpan time)
    {
        var dirty = new List<SKRectI>();
        if (width <= 0 || height <= 0) return dirty;
        // At 1080p the shorter side is 1080, which gives a 43.2 margin, a 48.6 corner size and a
        // 59.4 interior size; tiny frames fall back to 4, 9 and 10.
        var min = Math.Min(width, height);
        var edge = Math.Max(4f, min * 0.04f);
        using var typeface = SKTypeface.FromFamilyName("Inter", SKFontStyle.Bold);
        using var paint = new SKPaint { IsAntialias = true, Typeface = typeface };

        paint.TextSize = Math.Max(9, min * 0.045f);
        var cornerBounds = default(SKRect);
        paint.MeasureText("JalneTro", ref cornerBounds);
        // The corner text is right-aligned inside the margin; bounds.Top is negative, so
        // subtracting it puts the text's top at the margin.
        Mark("JalneTro", paint.TextSize, width - cornerBounds.Right - edge, edge - cornerBounds.Top, 215);

        paint.TextSize = Math.Max(10, min * 0.055f);
        var bounds = default(SKRect);
        paint.MeasureText("JalneTro", ref bounds);
        var anchor = InteriorAnchor(width, height, time);
        // The text is centred on the anchor and then kept within the margins. Math.Max stops the
        // upper limit from dropping below the lower one when the text is wider or taller than the
        // frame, since Math.Clamp throws in that case.
        var x = (float)Math.Clamp(anchor.X - bounds.MidX, edge,
            Math.Max(edge, width - bounds.Width - edge));
        var baseline = (float)Math.Clamp(anchor.Y - bounds.MidY, edge - bounds.Top,
            Math.Max(edge - bounds.Top, height - edge - bounds.Bottom));
        Mark("JalneTro", paint.TextSize, x, baseline, 90);
        return dirty;

        void Mark(string text, float size, float x, float baseline, byte alpha)
        {
            paint.TextSize = size;
            var bounds = default(SKRect);
            paint.MeasureText(text, ref bounds);
            using var shadow = paint.Clone();
            // The shadow is offset 1.5 px, and its alpha is capped at 140.
            shadow.Color = new SKColor(0, 0, 0, (byte)Math.Min(140, alpha));
            canvas.DrawText(text, x + 1.5f, baseline + 1.5f, shadow);
            paint.Color = new SKColor(255, 255, 255, alpha);
            canvas.DrawText(text, x, baseline, paint);
            // The dirty rectangle pads 3 px at top and left and 4 px at right and bottom, covering
            // the shadow offset and antialiased edges; it is then clipped to the frame, and an
            // empty result is not added.
            var left = Math.Max(0, (int)Math.Floor(x + bounds.Left) - 3);
            var top = Math.Max(0, (int)Math.Floor(baseline + bounds.Top) - 3);
            var right = Math.Min(width, (int)Math.Ceiling(x + bounds.Right) + 4);
            var bottom = Math.Min(height, (int)Math.Ceiling(baseline + bounds.Bottom) + 4);
            if (right > left && bottom > top) dirty.Add(new SKRectI(left, top, right, bottom));
        }
    }
}
