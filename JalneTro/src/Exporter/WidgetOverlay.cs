/*
 * Composites widget overlays and a story fade or title straight into a locked framebuffer for one
 * frame, and returns the pixel regions it changed. Draw wraps the framebuffer memory in a Skia
 * surface. It then renders each non-deleted widget of a supported type through the shared Renderer
 * and draws the story treatment on top. Every placement maps source coordinates into the frame
 * through CalculateVideoLayout, which letterboxes under Contain and crops under Cover; Cover is
 * used for square, 4:5 and 9:16 aspect ratios. Widget X and Y are percentages of that layout, and
 * the changed rectangles are padded, clipped to the frame and merged by AddDirtyBounds.
 */
using Alvilix.Models;
using JalneTro.Helpers;
using JalneTro.Models;
using Avalonia.Platform;
using Avalonia;
using log4net;
using SkiaSharp;
using JalneTro.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Globalization;

namespace JalneTro.Exporter
{
    /// <summary>
    /// Placement of the scaled source inside the frame: X and Y go negative under Cover when the
    /// source spills past the frame, and Scale is frame pixels per source pixel.
    /// </summary>
    internal readonly struct VideoLayout
    {
        public VideoLayout(float x, float y, float width, float height, float scale)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Scale = scale;
        }

        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }
        public float Scale { get; }
    }

    static class WidgetOverlay
    {
        public static double DesignCanvasWidth { get; set; } = 1920;
        public static double DesignCanvasHeight { get; set; } = 1080;

        /// <summary>
        /// Centres the source in the canvas, scaled by the larger ratio for Cover (fills and
        /// overflows) or the smaller for Contain (fits with bars). Example: canvas 1920×1080,
        /// source 1080×1080 gives ratios 1.778 and 1, so Contain yields 1080×1080 at (420, 0) and
        /// Cover yields 1920×1920 at (0, -420).
        /// </summary>
        private static VideoLayout CalculateVideoLayout(
            double canvasWidth,
            double canvasHeight,
            double sourceWidth,
            double sourceHeight,
            OverlayResizeMode mode)
        {
            // A missing source size would divide by zero, so the layout falls back to the whole
            // canvas at scale 1.
            if (sourceWidth <= 0 || sourceHeight <= 0)
                return new VideoLayout(0, 0, (float)canvasWidth, (float)canvasHeight, 1f);

            var widthRatio = canvasWidth / sourceWidth;
            var heightRatio = canvasHeight / sourceHeight;
            var scale = mode == OverlayResizeMode.Cover
                ? Math.Max(widthRatio, heightRatio)
                : Math.Min(widthRatio, heightRatio);

            var width = sourceWidth * scale;
            var height = sourceHeight * scale;
            var x = (canvasWidth - width) / 2;
            var y = (canvasHeight - height) / 2;

            return new VideoLayout((float)x, (float)y, (float)width, (float)height, (float)scale);
        }

        /// <summary>
        /// Returns the merged dirty rectangles, or an empty list if no surface can be made over the
        /// buffer. The surface writes into the framebuffer memory as Bgra8888 premultiplied pixels.
        /// When storyTimelineTime is null, frameTime serves as the timeline time.
        /// </summary>
        public static List<SKRectI> Draw(
            ILockedFramebuffer frameBuff,
            List<WidgetConfig> widgetConfigs,
            Renderer renderer,
            int sourceWidth,
            int sourceHeight,
            TimeSpan frameTime,
            string resourceDir,
            string videoFilePath,
            StoryPlan storyPlan = null,
            TimeSpan? storyTimelineTime = null)
        {
            // id is the widget's index in widgetConfigs and is handed to the renderer, so it is
            // advanced for skipped entries too.
            int id = 0;

            using var widgetPainting = SKSurface.Create(new SKImageInfo(frameBuff.Size.Width, frameBuff.Size.Height, SKColorType.Bgra8888, SKAlphaType.Premul), frameBuff.Address, frameBuff.RowBytes);
            if (widgetPainting == null)
                return new List<SKRectI>();

            var widgetCanvas = widgetPainting.Canvas;
            var dirtyBounds = new List<SKRectI>();

            foreach (var widgetConfig in widgetConfigs)
            {
                // Deleted widgets draw nothing but still advance id, which keeps it equal to the
                // list position.
                if (widgetConfig.IsDeleted && id < widgetConfigs.Count) { id++; continue; }

                // WidgetConfig.Type holds the WidgetType name ("Speedometer", "VerticalSpeed" ...).
                switch (Enum.TryParse(widgetConfig.Type, out WidgetType type) ? type : (WidgetType?)null)
                {
                    // A Type that does not parse gives null, matches no case and draws nothing,
                    // though id still advances.
                    case WidgetType.Speedometer:
                    case WidgetType.GPSPath:
                    case WidgetType.Horizon:
                    case WidgetType.Compass:
                    case WidgetType.Altimeter:
                    case WidgetType.SpeedChart:
                    case WidgetType.Speed_Digital:
                    case WidgetType.VerticalSpeed:
                    case WidgetType.Total_Distance:
                    case WidgetType.Elevation_Digital:
                    case WidgetType.Image:
                    case WidgetType.Grade:
                    case WidgetType.Timer:
                    case WidgetType.DistanceProgress:
                    case WidgetType.Text:
                        var bounds = DrawWidget(widgetCanvas, frameBuff.Size, widgetConfig, id, widgetConfigs, renderer, sourceWidth, sourceHeight, frameTime, resourceDir, videoFilePath, storyPlan?.Treatment, storyTimelineTime ?? frameTime);
                        AddDirtyBounds(dirtyBounds, bounds);
                        break;
                }

                id++;
            }

            // Drawn after every widget so the fade and the title lie on top of them.
            DrawStoryTreatment(widgetCanvas, frameBuff.Size, sourceWidth, sourceHeight, storyPlan, storyTimelineTime ?? frameTime, dirtyBounds);
            return dirtyBounds;
        }

        /// <summary>
        /// Renders one widget at its base size, then scales, animates, fades and rotates it onto
        /// the frame canvas. Returns the padded, clipped area it touched, or null when the base
        /// size is missing or the image cannot be made.
        /// </summary>
        private static SKRectI? DrawWidget(
            SKCanvas canvas,
            PixelSize frameSize,
            WidgetConfig widgetConfig,
            int id,
            List<WidgetConfig> widgetConfigs,
            Renderer renderer,
            int sourceWidth,
            int sourceHeight,
            TimeSpan frameTime,
            string resourceDir,
            string videoFilePath,
            StoryTreatment treatment,
            TimeSpan timelineTime)
        {
            var resizeMode = treatment?.AspectRatio is StoryAspectRatio.Square1x1 or StoryAspectRatio.Portrait4x5 or StoryAspectRatio.Vertical9x16
                ? OverlayResizeMode.Cover
                : OverlayResizeMode.Contain;
            // A widget's own reference canvas replaces the source size, so its percentage position
            // is read against the canvas it was placed on.
            if (widgetConfig.CanvasReferenceWidth is > 0 && widgetConfig.CanvasReferenceHeight is > 0)
            {
                sourceWidth = (int)widgetConfig.CanvasReferenceWidth.Value;
                sourceHeight = (int)widgetConfig.CanvasReferenceHeight.Value;
            }
            var layout = CalculateVideoLayout(frameSize.Width, frameSize.Height, sourceWidth, sourceHeight, resizeMode);
            var renderWidgetX = widgetConfig.X;
            var renderWidgetY = widgetConfig.Y;
            // The first two PropValue entries hold the base width and height; a null or unparsable
            // value becomes 0 and the widget is skipped.
            var baseWidth = ParseDouble(widgetConfig.PropValue[0]);
            var baseHeight = ParseDouble(widgetConfig.PropValue[1]);

            if (baseWidth <= 0 || baseHeight <= 0)
                return null;

            // Example: Contain of 1920×1080 into a 1280×720 frame gives scale 0.667, so with Rate
            // 1 a 300×200 widget is drawn 200×133.3 while still rendered at 300×200. A Rate of
            // zero or below counts as 1.
            var baseScale = layout.Scale;
            var designRate = (float)(widgetConfig.Rate <= 0 ? 1d : widgetConfig.Rate);
            var (exactWidth, exactHeight, scaleRatio, scaledWidth, scaledHeight) = CalculateWidgetRenderSize(baseWidth, baseHeight, baseScale, designRate);
            // The Compact layout draws widgets at 82% of their size.
            var sizeScale = treatment?.WidgetLayout == StoryWidgetLayout.Compact ? 0.82f : 1f;
            scaledWidth *= sizeScale;
            scaledHeight *= sizeScale;
            // Example: when the layout fills the frame, minX is 0 and maxX is 100, so the margin
            // is 4; a widget 20% wide then has X clamped to 4..76.
            if (treatment?.WidgetLayout is StoryWidgetLayout.SafeMargins)
            {
                var widthPercent = scaledWidth * 100d / layout.Width;
                var heightPercent = scaledHeight * 100d / layout.Height;
                // Position is kept 4% inside the part of the layout that lies in the frame; under
                // Cover the layout spills past its edges. The Math.Max keeps the upper limit from
                // going below the lower one, because Math.Clamp throws when max is less than min.
                var minX = (Math.Max(0f, layout.X) - layout.X) * 100d / layout.Width;
                var maxX = (Math.Min(frameSize.Width, layout.X + layout.Width) - layout.X) * 100d / layout.Width;
                var minY = (Math.Max(0f, layout.Y) - layout.Y) * 100d / layout.Height;
                var maxY = (Math.Min(frameSize.Height, layout.Y + layout.Height) - layout.Y) * 100d / layout.Height;
                double marginX = (maxX - minX) * 0.04, marginY = (maxY - minY) * 0.04;
                renderWidgetX = Math.Clamp(renderWidgetX, minX + marginX, Math.Max(minX + marginX, maxX - marginX - widthPercent));
                renderWidgetY = Math.Clamp(renderWidgetY, minY + marginY, Math.Max(minY + marginY, maxY - marginY - heightPercent));
            }
            // Percent positions become frame pixels measured from the layout origin, which may lie
            // outside the frame under Cover.
            var widgetX = layout.X + (float)(renderWidgetX * layout.Width / 100d);
            var widgetY = layout.Y + (float)(renderWidgetY * layout.Height / 100d);

            // These are assigned on the shared renderer before RenderControl, so values left by
            // the previous widget are replaced first.
            renderer.FramePos = frameTime;
            renderer.TimelinePos = timelineTime;
            renderer.ResxDir = resourceDir;
            renderer.VideoFilePath = videoFilePath;
            // Rendered at the exact base size with scaleRatio; the scaling to frame size happens
            // in DrawImage below.
            var bitmap = renderer.RenderControl(exactWidth, exactHeight, id, widgetConfigs, scaleRatio);
            // The lock is released in finally, including on the early return when the image is
            // null.
            var widgetBmp = bitmap.Lock();
            try
            {
                // Reads the rendered bitmap's memory in place as Rgba8888 premultiplied pixels,
                // without copying through a stream.
                using var skImage = new SKPixmap(new SKImageInfo(widgetBmp.Size.Width, widgetBmp.Size.Height, SKColorType.Rgba8888, SKAlphaType.Premul), widgetBmp.Address, widgetBmp.RowBytes);

                using var image = SKImage.FromPixels(skImage);
                if (image == null)
                    return null;

                var animation = renderer.EvaluateAnimation(widgetConfig);
                // Animation X and Y are fractions of the widget size, and the scale term keeps the
                // centre fixed. Example: width 200, Scale 0.5 and X 0 move the left edge 50 right
                // and draw it 100 wide.
                widgetX += (float)(animation.X * scaledWidth + scaledWidth * (1 - animation.Scale) / 2d);
                widgetY += (float)(animation.Y * scaledHeight + scaledHeight * (1 - animation.Scale) / 2d);
                scaledWidth *= (float)animation.Scale;
                scaledHeight *= (float)animation.Scale;

                // Alpha is the animation opacity times the widget opacity (1 when unset). Example:
                // 0.5 × 0.8 × 255 rounds to 102.
                using var paint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColors.White.WithAlpha((byte)Math.Round(animation.Opacity * (widgetConfig.Opacity ?? 1d) * 255d)),
                    FilterQuality = SKFilterQuality.High,
                    IsLinearText = false
                };

                // Save and Restore keep this widget's rotation from reaching later drawing.
                canvas.Save();
                canvas.RotateDegrees((float)widgetConfig.Rotation, widgetX + scaledWidth / 2f, widgetY + scaledHeight / 2f);
                canvas.DrawImage(image, SKRect.Create(widgetX, widgetY, scaledWidth, scaledHeight), paint);
                canvas.Restore();
                // A rotated widget reports the whole frame, since its corners can leave the
                // unrotated rectangle.
                return widgetConfig.Rotation == 0 ? ClipBounds(widgetX, widgetY, scaledWidth, scaledHeight, frameSize) : new SKRectI(0, 0, frameSize.Width, frameSize.Height);
            }
            finally
            {
                widgetBmp.Dispose();
            }
        }

        /// <summary>
        /// Applies the story state at the timeline time: a black fade over the whole frame, then a
        /// title box placed inside the visible part of the video.
        /// </summary>
        private static void DrawStoryTreatment(SKCanvas canvas, PixelSize frameSize, int sourceWidth, int sourceHeight, StoryPlan storyPlan, TimeSpan storyTimelineTime, List<SKRectI> dirtyBounds)
        {
            var treatment = JalneTro.Helpers.StoryTreatmentEvaluator.Evaluate(storyPlan, storyTimelineTime);

            // The threshold keeps a near-zero fade from marking the whole frame dirty.
            if (treatment.BlackOpacity > 0.001)
            {
                using var paint = new SKPaint { Color = SKColors.Black.WithAlpha((byte)Math.Round(255 * treatment.BlackOpacity)) };
                canvas.DrawRect(0, 0, frameSize.Width, frameSize.Height, paint);
                AddDirtyBounds(dirtyBounds, new SKRectI(0, 0, frameSize.Width, frameSize.Height));
            }

            // With no title, or one too faint to see, only the fade is drawn.
            if (string.IsNullOrWhiteSpace(treatment.Title) || treatment.TitleOpacity <= 0.001)
                return;

            var resizeMode = storyPlan?.Treatment.AspectRatio is StoryAspectRatio.Square1x1 or StoryAspectRatio.Portrait4x5 or StoryAspectRatio.Vertical9x16
                ? OverlayResizeMode.Cover : OverlayResizeMode.Contain;
            var layout = CalculateVideoLayout(frameSize.Width, frameSize.Height, sourceWidth, sourceHeight, resizeMode);
            // The visible video area is the layout clipped to the frame. The 1-pixel floors keep
            // spaceWidth and spaceHeight positive for the ratios below.
            var left = Math.Max(0f, layout.X);
            var top = Math.Max(0f, layout.Y);
            var right = Math.Min(frameSize.Width, layout.X + layout.Width);
            var bottom = Math.Min(frameSize.Height, layout.Y + layout.Height);
            var spaceWidth = Math.Max(1f, right - left);
            var spaceHeight = Math.Max(1f, bottom - top);
            // Sizes follow the visible width against 1920, floored at 0.65, and the font is 44 ×
            // scale kept within 22..57. Example: width 1280 gives scale 0.667 and font 29.3; width
            // 3840 gives scale 2 and 88, held to 57.
            var scale = Math.Max(.65f, spaceWidth / 1920f);
            var horizontalMargin = Math.Max(18f, spaceWidth * 0.045f);
            var verticalMargin = Math.Max(18f, spaceHeight * 0.075f);
            var fontSize = Math.Clamp(44f * scale, 22f, 57f);
            var alpha = (byte)Math.Round(255 * treatment.TitleOpacity);
            using var typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal);
            using var textPaint = new SKPaint { IsAntialias = true, Color = SKColors.White.WithAlpha(alpha), TextSize = fontSize, Typeface = typeface };
            using var backgroundPaint = new SKPaint { Color = new SKColor(8, 16, 26, (byte)Math.Round(178 * treatment.TitleOpacity)) };
            using var accentPaint = new SKPaint { Color = new SKColor(43, 145, 248, alpha) };
            using var shadowPaint = new SKPaint { IsAntialias = true, Color = new SKColor(0, 0, 0, (byte)Math.Round(190 * treatment.TitleOpacity)), TextSize = fontSize, Typeface = typeface };
            var maxWidth = Math.Max(120f, spaceWidth - horizontalMargin * 2);
            // The panel is the text width plus 40 × scale of padding, but never wider than the
            // space inside the horizontal margins.
            var measuredWidth = Math.Min(textPaint.MeasureText(treatment.Title), maxWidth);
            var titleWidth = Math.Min(maxWidth, measuredWidth + 40f * scale);
            var metrics = textPaint.FontMetrics;
            var paddingY = 14f * scale;
            var titleHeight = metrics.Descent - metrics.Ascent + paddingY * 2;
            // Centre and right positions are named; every other value, the left column included,
            // falls to the left margin.
            var titleX = treatment.TitlePosition switch
            {
                StoryTitlePosition.TopCenter or StoryTitlePosition.CenterCenter or StoryTitlePosition.BottomCenter => left + (spaceWidth - titleWidth) / 2,
                StoryTitlePosition.TopRight or StoryTitlePosition.CenterRight or StoryTitlePosition.BottomRight => right - horizontalMargin - titleWidth,
                _ => left + horizontalMargin
            };
            // Top and centre rows are named; every other value places the box above the bottom
            // margin.
            var titleY = treatment.TitlePosition switch
            {
                StoryTitlePosition.TopLeft or StoryTitlePosition.TopCenter or StoryTitlePosition.TopRight => top + verticalMargin,
                StoryTitlePosition.CenterLeft or StoryTitlePosition.CenterCenter or StoryTitlePosition.CenterRight => top + (spaceHeight - titleHeight) / 2,
                _ => bottom - verticalMargin - titleHeight
            };
            var textX = titleX + 18f * scale;
            // FontMetrics.Ascent is negative, so subtracting it sets the baseline one ascent below
            // the top padding.
            var textY = titleY + paddingY - metrics.Ascent;

            // GlassPanel draws a rounded panel and AccentBanner a panel with a left bar, shifting
            // the text past the bar. Any other style draws only a drop shadow offset at least 1.5
            // pixels.
            if (treatment.TitleStyle == StoryTitleStyle.GlassPanel)
                canvas.DrawRoundRect(SKRect.Create(titleX, titleY, titleWidth, titleHeight), 8f * scale, 8f * scale, backgroundPaint);
            else if (treatment.TitleStyle == StoryTitleStyle.AccentBanner)
            {
                canvas.DrawRoundRect(SKRect.Create(titleX, titleY, titleWidth, titleHeight), 3f * scale, 3f * scale, backgroundPaint);
                canvas.DrawRect(titleX, titleY, Math.Max(3f, 5f * scale), titleHeight, accentPaint);
                textX += 5f * scale;
            }
            else
            {
                var shadowOffset = Math.Max(1.5f, 3f * scale);
                canvas.DrawText(treatment.Title, textX + shadowOffset, textY + shadowOffset, shadowPaint);
            }

            canvas.DrawText(treatment.Title, textX, textY, textPaint);
            // The dirty area is the panel rectangle, clipped to the frame.
            AddDirtyBounds(dirtyBounds, ClipBounds(titleX, titleY, titleWidth, titleHeight, frameSize));
        }

        /// <summary>
        /// Grows the rectangle by 2 pixels after flooring and ceiling, then clamps it to the frame.
        /// Returns null when nothing is left. Example: x -10.5 and width 5 give right ceil(-5.5) +
        /// 2 = -3, which is not past left 0.
        /// </summary>
        private static SKRectI? ClipBounds(float x, float y, float width, float height, PixelSize frameSize)
        {
            var padding = 2;
            var left = Math.Max(0, (int)Math.Floor(x) - padding);
            var top = Math.Max(0, (int)Math.Floor(y) - padding);
            var right = Math.Min(frameSize.Width, (int)Math.Ceiling(x + width) + padding);
            var bottom = Math.Min(frameSize.Height, (int)Math.Ceiling(y + height) + padding);
            return right <= left || bottom <= top ? null : new SKRectI(left, top, right, bottom);
        }

        /// <summary>
        /// Unions the candidate with every region it overlaps or touches; the strict comparisons
        /// count shared edges as touching. Those regions are removed and the union is appended, and
        /// a null candidate changes nothing.
        /// </summary>
        internal static void AddDirtyBounds(List<SKRectI> regions, SKRectI? candidate)
        {
            if (candidate == null)
                return;

            var merged = candidate.Value;
            // Walking backwards lets RemoveAt run without shifting the entries still to be
            // checked.
            for (var i = regions.Count - 1; i >= 0; i--)
            {
                var existing = regions[i];
                if (merged.Right < existing.Left || merged.Left > existing.Right || merged.Bottom < existing.Top || merged.Top > existing.Bottom)
                    continue;

                merged = new SKRectI(Math.Min(merged.Left, existing.Left), Math.Min(merged.Top, existing.Top), Math.Max(merged.Right, existing.Right), Math.Max(merged.Bottom, existing.Bottom));
                regions.RemoveAt(i);
            }

            regions.Add(merged);
        }

        /// <summary>
        /// Draw size is the base size times exportRate / designRate, while the exact base size is
        /// kept for rendering. Example: exportRate 0.5 and designRate 2 give scale 0.25. A
        /// non-finite or non-positive scale becomes 1.
        /// </summary>
        internal static (double exactWidth, double exactHeight, double scaleRatio, float scaledWidth, float scaledHeight) CalculateWidgetRenderSize(
            double baseWidth,
            double baseHeight,
            float exportRate,
            float designRate)
        {
            double scale = designRate > 0 ? exportRate / designRate : exportRate;
            if (!double.IsFinite(scale) || scale <= 0)
                scale = 1d;

            return (
                baseWidth,
                baseHeight,
                scale,
                (float)(baseWidth * scale),
                (float)(baseHeight * scale));
        }

        /// <summary>
        /// Parses ToString() with the invariant culture and NumberStyles.Any, which also accepts
        /// signs, thousands separators and currency symbols. Null or unparsable input gives 0.
        /// </summary>
        private static double ParseDouble(object value)
        {
            if (value == null)
                return 0;

            if (!double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return 0;

            return parsed;
        }
    }
}
