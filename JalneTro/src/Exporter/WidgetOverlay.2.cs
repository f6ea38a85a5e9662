/*
 * Draws exported-video overlays straight into a locked RGBA framebuffer. Draw wraps that buffer in
 * a Skia surface and renders each non-deleted widget of a known type through the shared Renderer.
 * It then paints the story treatment, a black fade and a title panel, on top. Widget and title
 * placement both come from CalculateVideoLayout, which fits or covers the source video inside the
 * frame, so widget positions stored as percentages follow the video's on-screen rectangle. Each
 * drawn area becomes a padded, frame-clipped rectangle, and AddDirtyBounds merges overlapping ones
 * into the list of changed regions returned to the caller.
 */
using System.Globalization;
using Avalonia;
using Alvilix.Models;
using SkiaSharp;
using JalneTro.Helpers;
using JalneTro.Models;


namespace JalneTro.Exporter;

/// <summary>
/// Placement of the scaled source video on the canvas. Under Cover mode the video can be larger
/// than the canvas, so X or Y is negative and part of the rectangle lies off-frame. Scale is the
/// source-to-canvas factor.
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

internal static class WidgetOverlay
{
    public static double DesignCanvasWidth { get; set; } = 1920;
    public static double DesignCanvasHeight { get; set; } = 1080;

    /// <summary>
    /// Fit takes the smaller axis ratio so the whole video shows, letterboxed; Cover takes the
    /// larger so the video fills the canvas and overflows. The result is centred either way.
    /// Example: canvas 1080x1920 with source 1920x1080 gives ratios 0.5625 and 1.778. Cover gives
    /// 3413.3x1920 at x = -1166.7; Fit gives 1080x607.5 at y = 656.25.
    /// </summary>
    private static VideoLayout CalculateVideoLayout(double canvasWidth, double canvasHeight,
        double sourceWidth, double sourceHeight, OverlayResizeMode mode)
    {
        // A non-positive source size would divide by zero, so the whole canvas is used at scale 1.
        if (sourceWidth <= 0 || sourceHeight <= 0)
        {
            return new VideoLayout(0, 0, (float)canvasWidth, (float)canvasHeight, 1);
        }

        double fitScaleX = canvasWidth / sourceWidth;
        double fitScaleY = canvasHeight / sourceHeight;
        double scale = mode == OverlayResizeMode.Cover
            ? Math.Max(fitScaleX, fitScaleY)
            : Math.Min(fitScaleX, fitScaleY);
        double width = sourceWidth * scale;
        double height = sourceHeight * scale;
        double x = (canvasWidth - width) / 2;
        double y = (canvasHeight - height) / 2;
        return new VideoLayout((float)x, (float)y, (float)width, (float)height, (float)scale);
    }

    /// <summary>
    /// The surface writes directly into frameBuff's memory, which is described as premultiplied
    /// RGBA8888. When no story timeline time is given, the frame time stands in for it. If the
    /// surface cannot be created, nothing is drawn and an empty list is returned.
    /// </summary>
    public static List<SKRectI> Draw(Avalonia.Platform.ILockedFramebuffer frameBuff, List<WidgetConfig> widgetConfigs, Renderer renderer, int sourceWidth, int sourceHeight, TimeSpan frameTime, string resourceDir, string videoFilePath, StoryPlan storyPlan = null, TimeSpan? storyTimelineTime = null)
    {
        // id always equals the widget's index in widgetConfigs, which is passed to the renderer
        // along with the whole list.
        int id = 0;
        var imageInfo = new SKImageInfo(
            frameBuff.Size.Width,
            frameBuff.Size.Height,
            SKColorType.Rgba8888,
            SKAlphaType.Premul);
        using var surface = SKSurface.Create(imageInfo, frameBuff.Address, frameBuff.RowBytes);
        if (surface == null)
        {
            return new List<SKRectI>();
        }

        var canvas = surface.Canvas;
        var dirtyBounds = new List<SKRectI>();
        foreach (WidgetConfig widgetConfig in widgetConfigs)
        {
            if (widgetConfig.IsDeleted)
            {
                // Deleted entries still advance id so later widgets keep their list index.
                id++;
                continue;
            }

            // Types not listed here are not drawn, but id still advances below.
            switch (widgetConfig.Type)
            {
                case "Speedometer":
                case "GPSPath":
                case "Compass":
                case "Altimeter":
                case "SpeedChart":
                case "Speed_Digital":
                case "Total_Distance":
                case "Elevation_Digital":
                case "Image":
                case "Timer":
                    AddDirtyBounds(dirtyBounds, DrawWidget(canvas, frameBuff.Size, widgetConfig, id, widgetConfigs, renderer, sourceWidth, sourceHeight, frameTime, resourceDir, videoFilePath, storyPlan?.Treatment, storyTimelineTime ?? frameTime));
                    break;
            }

            id++;
        }

        // Drawn after every widget, so a black fade or title panel covers the widgets beneath it.
        DrawStoryTreatment(canvas, frameBuff.Size, sourceWidth, sourceHeight, storyPlan, storyTimelineTime ?? frameTime, dirtyBounds);
        return dirtyBounds;
    }

    /// <summary>
    /// Returns the padded screen bounds of the drawn widget, or null when the widget has no
    /// positive base size, renders no image, or lands fully off-frame.
    /// </summary>
    private static SKRectI? DrawWidget(SKCanvas canvas, PixelSize frameSize, WidgetConfig widgetConfig, int id, List<WidgetConfig> widgetConfigs, Renderer renderer, int sourceWidth, int sourceHeight, TimeSpan frameTime, string resourceDir, string videoFilePath, StoryTreatment treatment, TimeSpan timelineTime)
    {
        // Cinema aspect ratios crop the video to fill the frame, so widget percentages refer to
        // the full, partly hidden video rectangle; all other ratios, and a null treatment, use
        // Fit.
        var mode = treatment?.AspectRatio switch
        {
            StoryAspectRatio.CinemaOnVertical or
            StoryAspectRatio.CinemaOnPortrait or
            StoryAspectRatio.CinemaOnSquare => OverlayResizeMode.Cover,
            _ => OverlayResizeMode.Fit
        };
        VideoLayout videoLayout = CalculateVideoLayout(frameSize.Width, frameSize.Height, sourceWidth, sourceHeight, mode);
        double widgetX = widgetConfig.X;
        double widgetY = widgetConfig.Y;
        // The first two property values hold the base width and height; a missing or unparseable
        // value parses as 0 and skips the widget.
        double baseWidth = ParseDouble(widgetConfig.PropValue[0]);
        double baseHeight = ParseDouble(widgetConfig.PropValue[1]);
        if (baseWidth <= 0 || baseHeight <= 0)
        {
            return null;
        }

        // The export rate is the video's source-to-frame scale, while designRate is the scale the
        // widget was laid out at; a non-positive Rate counts as 1. Example: exportRate 0.5 with
        // Rate 0.25 gives a render scale of 2, so a 200x100 widget exports at 400x200.
        float exportRate = videoLayout.Scale;
        float designRate = widgetConfig.Rate <= 0 ? 1 : (float)widgetConfig.Rate;
        (double renderBaseWidth, double renderBaseHeight, double renderScale, float exportWidth, float exportHeight) = CalculateWidgetRenderSize(
            baseWidth, baseHeight, exportRate, designRate);
        // Compact shrinks only the drawn rectangle to 82%; the renderer still renders at the full
        // render scale and the image is scaled down when drawn.
        float layoutScale = treatment?.WidgetLayout == StoryWidgetLayout.Compact ? 0.82f : 1;
        float scaledWidth = exportWidth * layoutScale;
        float scaledHeight = exportHeight * layoutScale;
        // Top-corner layouts keep the widget inside a 4% margin of the visible part of the video
        // rectangle. When the widget is wider than 92% of it, the upper bound collapses to the
        // lower one, so it is pinned at the margin rather than made to fit.
        if (treatment?.WidgetLayout is StoryWidgetLayout.TopRight or StoryWidgetLayout.TopLeft)
        {
            // Example in Fit mode: the visible range is 0 to 100 percent with a margin of 4, so a
            // widget 20% wide has its X clamped into [4, 76].
            double widthPercent = scaledWidth * 100d / videoLayout.Width;
            double heightPercent = scaledHeight * 100d / videoLayout.Height;
            // Under Cover the video's left edge is off-frame, so this is where the frame's left
            // edge falls, as a percentage of the video width. With the Cover example above, the
            // visible range is about 34.2 to 65.8 percent, with a margin of about 1.27.
            double minXPercent = (Math.Max(0f, videoLayout.X) - videoLayout.X) * 100d / videoLayout.Width;
            double maxXPercent = (Math.Min(frameSize.Width, videoLayout.X + videoLayout.Width) - videoLayout.X) * 100d / videoLayout.Width;
            double minYPercent = (Math.Max(0f, videoLayout.Y) - videoLayout.Y) * 100d / videoLayout.Height;
            double maxYPercent = (Math.Min(frameSize.Height, videoLayout.Y + videoLayout.Height) - videoLayout.Y) * 100d / videoLayout.Height;
            double marginX = (maxXPercent - minXPercent) * 0.04;
            double marginY = (maxYPercent - minYPercent) * 0.04;
            widgetX = Math.Clamp(widgetX, minXPercent + marginX, Math.Max(minXPercent + marginX, maxXPercent - marginX - widthPercent));
            widgetY = Math.Clamp(widgetY, minYPercent + marginY, Math.Max(minYPercent + marginY, maxYPercent - marginY - heightPercent));
        }
        // Converts the percentage position into frame pixels, offset by the video rectangle's
        // origin.
        float xValue = videoLayout.X + (float)(widgetX * videoLayout.Width / 100.0);
        float yValue = videoLayout.Y + (float)(widgetY * videoLayout.Height / 100.0);

        // One renderer instance serves every widget, so its time, resource folder and video path
        // are reassigned before each render.
        renderer.FramePos = frameTime;
        renderer.TimelinePos = timelineTime;
        renderer.ResxDir = resourceDir;
        renderer.VideoFilePath = videoFilePath;
        using Avalonia.Platform.ILockedFramebuffer lockedFramebuffer = renderer.RenderControl(renderBaseWidth, renderBaseHeight, id, widgetConfigs, renderScale).Lock();

        // Wrap the widget's rendered pixels so they can be drawn as an image
        var widgetInfo = new SKImageInfo(lockedFramebuffer.Size.Width, lockedFramebuffer.Size.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // The widget pixels are read as BGRA while the target frame is RGBA; Skia converts between
        // them when drawing.
        using var pixmap = new SKPixmap(widgetInfo, lockedFramebuffer.Address, lockedFramebuffer.RowBytes);
        using var image = SKImage.FromPixels(pixmap);

        if (image == null)
        {
            return null;
        }

        // Draw the captured image onto the main surface
        using var shadowPaint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColors.White,
            FilterQuality = SKFilterQuality.High,
            IsLinearText = false
        };

        // The rendered image is stretched into the scaled rectangle, which is where the Compact
        // shrink takes effect.
        canvas.DrawImage(image, SKRect.Create(xValue, yValue, scaledWidth, scaledHeight), shadowPaint);
        return ClipBounds(xValue, yValue, scaledWidth, scaledHeight, frameSize);
    }

    private static void DrawStoryTreatment(SKCanvas canvas, PixelSize frameSize, int sourceWidth, int sourceHeight, StoryPlan storyPlan, TimeSpan storyTimelineTime, List<SKRectI> dirtyBounds)
    {
        // Black fade and title are both evaluated at the story timeline time, not the frame time.
        StoryFrameTreatment treatment = StoryTreatmentEvaluator.Evaluate(storyPlan, storyTimelineTime);
        // Opacities at or below 0.001 are treated as invisible. The fill covers the whole frame,
        // so the dirty region becomes the full frame; opacity 0.5 gives alpha 128.
        if (treatment.BlackOpacity > 0.001)
        {
            using var blackPaint = new SKPaint
            {
                Color = SKColors.Black.WithAlpha((byte)Math.Round(255 * treatment.BlackOpacity))
            };
            canvas.DrawRect(0, 0, frameSize.Width, frameSize.Height, blackPaint);
            AddDirtyBounds(dirtyBounds, new SKRectI(0, 0, frameSize.Width, frameSize.Height));
        }

        // Without a visible, non-blank title there is nothing more to draw.
        if (string.IsNullOrWhiteSpace(treatment.Title) || treatment.TitleOpacity <= 0.001)
        {
            return;
        }

        // Mirrors the mode choice in DrawWidget so the title sits in the same visible area as the
        // widgets; a null plan gives Fit.
        var mode = storyPlan?.Treatment.AspectRatio switch
        {
            StoryAspectRatio.CinemaOnVertical or
            StoryAspectRatio.CinemaOnPortrait or
            StoryAspectRatio.CinemaOnSquare => OverlayResizeMode.Cover,
            _ => OverlayResizeMode.Fit
        };
        VideoLayout videoLayout = CalculateVideoLayout(frameSize.Width, frameSize.Height, sourceWidth, sourceHeight, mode);
        // The visible area is the intersection of the video rectangle and the frame. Width and
        // height are floored at 1 so later sizes never collapse to zero.
        float visibleLeft = Math.Max(0, videoLayout.X);
        float visibleTop = Math.Max(0, videoLayout.Y);
        float visibleRight = Math.Min(frameSize.Width, videoLayout.X + videoLayout.Width);
        float visibleBottom = Math.Min(frameSize.Height, videoLayout.Y + videoLayout.Height);
        float visibleWidth = Math.Max(1, visibleRight - visibleLeft);
        float visibleHeight = Math.Max(1, visibleBottom - visibleTop);
        // Sizes are scaled relative to a 1920-wide visible area, with the scale floored at 0.65.
        // Example: 1080 wide gives a scale of 0.65, a 31.2 title and an 11.7 eyebrow; 3840 wide
        // gives a scale of 2, with sizes clamped to 62 and 24.
        float scale = Math.Max(0.65f, visibleWidth / 1920f);
        float horizontalInset = Math.Max(18f, visibleWidth * 0.045f);
        float verticalInset = Math.Max(18f, visibleHeight * 0.075f);
        float titleSize = Math.Clamp(48f * scale, 24f, 62f);
        float eyebrowSize = Math.Clamp(18f * scale, 11f, 24f);
        // Text alpha follows the title opacity; the background and outline have their own maximums
        // of 178 and 190.
        byte alpha = (byte)Math.Round(255 * treatment.TitleOpacity);

        using var titlePaint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColors.White.WithAlpha(alpha),
            TextSize = titleSize,
            Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold)
        };
        using var eyebrowPaint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(80, 174, 255, alpha),
            TextSize = eyebrowSize,
            Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold)
        };
        using var titleBackgroundPaint = new SKPaint
        {
            Color = new SKColor(8, 16, 26, (byte)Math.Round(178 * treatment.TitleOpacity))
        };
        using var titleAccentPaint = new SKPaint
        {
            Color = new SKColor(43, 145, 248, alpha)
        };
        using var titleOutlinePaint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(0, 0, 0, (byte)Math.Round(190 * treatment.TitleOpacity)),
            TextSize = titleSize,
            Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold)
        };

        // The panel holds at least 260*scale of text plus 40*scale of padding and never exceeds
        // the inset visible width. Example at scale 1 and 1920 wide: the inset is 86.4, the cap is
        // 1747.2, and a 500-wide title gives a 540 panel.
        float maxTextWidth = Math.Max(120, visibleWidth - horizontalInset * 2);
        float textWidth = Math.Min(titlePaint.MeasureText(treatment.Title), maxTextWidth);
        float panelWidth = Math.Min(maxTextWidth, Math.Max(textWidth, 260f * scale) + 40f * scale);
        float panelHeight = 104f * scale;
        // Centre and right variants are matched explicitly; left variants and any other value fall
        // to the left inset.
        float panelX = treatment.TitlePosition switch
        {
            StoryTitlePosition.TopCenter or StoryTitlePosition.Center or StoryTitlePosition.BottomCenter =>
                visibleLeft + (visibleWidth - panelWidth) / 2,
            StoryTitlePosition.TopRight or StoryTitlePosition.CenterRight or StoryTitlePosition.BottomRight =>
                visibleRight - horizontalInset - panelWidth,
            _ => visibleLeft + horizontalInset
        };
        // Top and centre rows are matched explicitly; everything else is placed at the bottom
        // inset.
        float panelY = treatment.TitlePosition switch
        {
            StoryTitlePosition.TopLeft or StoryTitlePosition.TopCenter or StoryTitlePosition.TopRight =>
                visibleTop + verticalInset,
            StoryTitlePosition.CenterLeft or StoryTitlePosition.Center or StoryTitlePosition.CenterRight =>
                visibleTop + (visibleHeight - panelHeight) / 2,
            _ => visibleBottom - verticalInset - panelHeight
        };
        // The eyebrow and title baselines sit 31*scale and 81*scale down a panel that is 104*scale
        // tall.
        float textX = panelX + 18f * scale;

        // LowerThird draws a rounded dark panel. AccentBanner draws a squarer panel with a left
        // accent bar and shifts the text past that bar. Any other style has no panel and only
        // draws a dark copy of the title offset down-right as a shadow.
        if (treatment.TitleStyle == StoryTitleStyle.LowerThird)
        {
            canvas.DrawRoundRect(SKRect.Create(panelX, panelY, panelWidth, panelHeight), 8f * scale, 8f * scale, titleBackgroundPaint);
        }
        else if (treatment.TitleStyle == StoryTitleStyle.AccentBanner)
        {
            canvas.DrawRoundRect(SKRect.Create(panelX, panelY, panelWidth, panelHeight), 3f * scale, 3f * scale, titleBackgroundPaint);
            canvas.DrawRect(panelX, panelY, Math.Max(3f, 5f * scale), panelHeight, titleAccentPaint);
            textX += 5f * scale;
        }
        else
        {
            float outline = Math.Max(1.5f, 3f * scale);
            canvas.DrawText(treatment.Title, textX + outline, panelY + 81f * scale + outline, titleOutlinePaint);
        }

        canvas.DrawText(treatment.Eyebrow ?? string.Empty, textX, panelY + 31f * scale, eyebrowPaint);
        canvas.DrawText(treatment.Title, textX, panelY + 81f * scale, titlePaint);
        // Only the panel rectangle is reported as dirty.
        AddDirtyBounds(dirtyBounds, ClipBounds(panelX, panelY, panelWidth, panelHeight, frameSize));
    }

    /// <summary>
    /// Pads the area by 2 pixels after rounding outward, then clips it to the frame. Example: x =
    /// -10.3 with width 5 gives left 0 and right -3, so the result is null because the area is
    /// fully off-frame.
    /// </summary>
    private static SKRectI? ClipBounds(float x, float y, float width, float height, PixelSize frameSize)
    {
        int left = Math.Max(0, (int)Math.Floor(x) - 2);
        int top = Math.Max(0, (int)Math.Floor(y) - 2);
        int right = Math.Min(frameSize.Width, (int)Math.Ceiling(x + width) + 2);
        int bottom = Math.Min(frameSize.Height, (int)Math.Ceiling(y + height) + 2);
        if (right <= left || bottom <= top)
        {
            return null;
        }

        return new SKRectI(left, top, right, bottom);
    }

    /// <summary>
    /// Merges the candidate with every existing region it overlaps or touches, removes those
    /// regions, and appends the union. The comparisons are strict, so rectangles sharing an edge
    /// merge. Example: (0,0,10,10) and (10,5,20,15) become (0,0,20,15). Iterating backward keeps
    /// RemoveAt from skipping entries.
    /// </summary>
    internal static void AddDirtyBounds(List<SKRectI> regions, SKRectI? candidate)
    {
        if (candidate is not SKRectI bounds)
        {
            return;
        }

        for (int i = regions.Count - 1; i >= 0; i--)
        {
            SKRectI existing = regions[i];
            if (bounds.Right < existing.Left || bounds.Left > existing.Right ||
                bounds.Bottom < existing.Top || bounds.Top > existing.Bottom)
            {
                continue;
            }

            bounds = new SKRectI(
                Math.Min(bounds.Left, existing.Left),
                Math.Min(bounds.Top, existing.Top),
                Math.Max(bounds.Right, existing.Right),
                Math.Max(bounds.Bottom, existing.Bottom));
            regions.RemoveAt(i);
        }

        regions.Add(bounds);
    }

    /// <summary>
    /// The base size passes through unchanged; only the scale and the exported size derive from the
    /// two rates.
    /// </summary>
    internal static (double RenderBaseWidth, double RenderBaseHeight, double RenderScale, float ExportWidth, float ExportHeight) CalculateWidgetRenderSize(
        double baseWidth,
        double baseHeight,
        float exportRate,
        float designRate)
    {
        double renderScale = designRate > 0 ? exportRate / designRate : exportRate;
        // A zero or tiny design rate can give an infinite or NaN scale, and a negative export rate
        // a negative one; all of these reset to 1.
        if (!double.IsFinite(renderScale) || renderScale <= 0)
        {
            renderScale = 1;
        }

        return (
            baseWidth,
            baseHeight,
            renderScale,
            (float)(baseWidth * renderScale),
            (float)(baseHeight * renderScale));
    }


    /// <summary>
    /// Parses with invariant culture and NumberStyles.Any, so "12.5" always reads as 12.5. Null or
    /// unparseable input yields 0, which DrawWidget treats as a missing size.
    /// </summary>
    private static double ParseDouble(object value)
    {
        if (value == null)
        {
            return 0;
        }

        if (!double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
        {
            return 0;
        }

        return result;
    }
}
