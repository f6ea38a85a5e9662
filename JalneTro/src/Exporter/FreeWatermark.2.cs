/*
 * Draws a trial watermark twice on each frame. A small badge sits in the top-right corner at alpha
 * 215, and a larger, fainter wordmark at alpha 90 drifts around the frame centre as time passes.
 * Draw returns the pixel rectangles it touched, padded for shadow and antialiasing, so callers
 * know which areas changed.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace JalneTro.Exporter;

internal static class FreeWatermark
{
    /// <summary>
    /// Two sines with periods of 53 s and 37 s move the anchor up to 19% of the width and 13% of
    /// the height from the centre; negative times count as 0. For 1920x1080 at t=0: x=960 and
    /// y=1080·(0.5+0.13·sin 0.8)≈640.7. At t=13.25 s, a quarter period, x=1920·0.69=1324.8.
    /// </summary>
    internal static (float X, float Y) InteriorAnchor(int width, int height, TimeSpan time)
    {
        double seconds = Math.Max(0d, time.TotalSeconds);
        float x = (float)(width * (0.5d + 0.19d * Math.Sin(seconds * Math.PI * 2d / 53d)));
        float y = (float)(height * (0.5d + 0.13d * Math.Sin(seconds * Math.PI * 2d / 37d + 0.8d)));
        return (x, y);
    }

    internal static List<SKRectI> Draw(SKCanvas canvas, int width, int height, TimeSpan time)
    {
        var dirty = new List<SKRectI>();
        // An empty frame returns an empty list without drawing.
        if (width <= 0 || height <= 0)
            return dirty;

        float shortSide = Math.Min(width, height);
        // Sizes scale with the short side. For 1080: margin 43.2, badge 48.6, wordmark 59.4. The
        // fixed minimums 4, 9 and 10 apply on tiny frames.
        float margin = Math.Max(4f, shortSide * 0.04f);

        using var typeface = SKTypeface.FromFamilyName("Inter", SKFontStyle.Bold);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Typeface = typeface
        };

        float badgeSize = Math.Max(9f, shortSide * 0.045f);
        paint.TextSize = badgeSize;
        var badgeBounds = new SKRect();
        paint.MeasureText("JalneTro", ref badgeBounds);
        // Subtracting the ink's Right and Top (Top is negative above the baseline) places the
        // visible text exactly one margin from the right and top edges.
        DrawText("JalneTro", badgeSize, width - badgeBounds.Right - margin, margin - badgeBounds.Top, 215);

        float wordmarkSize = Math.Max(10f, shortSide * 0.055f);
        paint.TextSize = wordmarkSize;
        var wordBounds = new SKRect();
        paint.MeasureText("JalneTro", ref wordBounds);
        var anchor = InteriorAnchor(width, height, time);
        // Centres the wordmark's ink on the anchor, then keeps it inside the margins. Math.Max
        // keeps each upper bound at or above the lower one, because Math.Clamp throws when min
        // exceeds max, which happens once the text is wider or taller than the frame.
        float x = Math.Clamp(anchor.X - wordBounds.MidX, margin, Math.Max(margin, width - wordBounds.Width - margin));
        float baseline = Math.Clamp(anchor.Y - wordBounds.MidY, margin - wordBounds.Top,
            Math.Max(margin - wordBounds.Top, height - margin - wordBounds.Bottom));
        DrawText("JalneTro", wordmarkSize, x, baseline, 90);
        return dirty;

        void DrawText(string text, float size, float x, float baseline, byte alpha)
        {
            paint.TextSize = size;
            var bounds = new SKRect();
            paint.MeasureText(text, ref bounds);

            using var shadow = paint.Clone();
            // The shadow is drawn first, 1.5 px down and right, with alpha capped at 140 so it
            // never becomes darker than that.
            shadow.Color = new SKColor(0, 0, 0, (byte)Math.Min(140, (int)alpha));
            canvas.DrawText(text, x + 1.5f, baseline + 1.5f, shadow);

            paint.Color = new SKColor(255, 255, 255, alpha);
            canvas.DrawText(text, x, baseline, paint);

            // Padded by 3 px on the left and top and 4 px on the right and bottom to cover the
            // shadow offset and antialiased edges, then clipped to the frame; a rectangle that
            // ends up empty is not added.
            int left = Math.Max(0, (int)Math.Floor(x + bounds.Left) - 3);
            int top = Math.Max(0, (int)Math.Floor(baseline + bounds.Top) - 3);
            int right = Math.Min(width, (int)Math.Ceiling(x + bounds.Right) + 4);
            int bottom = Math.Min(height, (int)Math.Ceiling(baseline + bounds.Bottom) + 4);
            if (right > left && bottom > top)
                dirty.Add(new SKRectI(left, top, right, bottom));
        }
    }
}
