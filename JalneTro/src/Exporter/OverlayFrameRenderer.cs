/*
 * Produces a transparent widget overlay for each frame in one reusable bitmap. Render reallocates
 * the bitmap only when the size changes. On the UI thread it then erases just the rectangles drawn
 * on the previous frame, draws the widgets and an optional watermark, and records the new
 * rectangles for the next call. The calling thread blocks until that UI work finishes. Clear and
 * Dispose release the bitmap and the widget renderer's resources, also on the UI thread.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Alvilix.Models;
using Alvilix.Metrics;
using SkiaSharp;
using JalneTro.Models;
using System.Runtime.CompilerServices;

namespace JalneTro.Exporter;

/// <summary>Renders the telemetry widgets on a transparent bitmap.</summary>
sealed class OverlayFrameRenderer : IDisposable
{
    private readonly Renderer _widgetRenderer = new();
    /// <summary>
    /// Rectangles drawn on the previous frame; everything outside them is still zero, so only these
    /// need erasing.
    /// </summary>
    private List<SKRectI> _dirtyBounds = new();
    private WriteableBitmap? _bitmap;

    public unsafe OverlayFrame Render(int width, int height, List<WidgetConfig> widgetConfigs,
        int sourceWidth, int sourceHeight, TimeSpan frameTime, string? resourceDirectory,
        string? videoFilePath, StoryPlan? storyPlan, TimeSpan storyTimelineTime,
        bool includeTrialWatermark, Telemetry? exportTelemetry, TimeSpan timerElapsed,
        TimeSpan timerDuration, bool finalTimerFrame)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        ArgumentNullException.ThrowIfNull(widgetConfigs);

        var bitmapCreated = _bitmap is null || _bitmap.PixelSize.Width != width ||
            _bitmap.PixelSize.Height != height;
        if (bitmapCreated)
        {
            _bitmap?.Dispose();
            _bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
                PixelFormat.Rgba8888, AlphaFormat.Premul);
            // A new bitmap is cleared in full below, so the old rectangles no longer apply.
            _dirtyBounds.Clear();
        }

        var bitmap = _bitmap;
        var currentDirtyBounds = new List<SKRectI>();
        // The bitmap and the widget renderer are used on the UI thread, and GetResult blocks until
        // the drawing is done and rethrows any exception from it.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            using (var framebuffer = bitmap.Lock())
            {
                if (bitmapCreated)
                {
                    // The contents of a fresh bitmap are not known, so every row is zeroed to full
                    // transparency.
                    Unsafe.InitBlockUnaligned((void*)framebuffer.Address, 0,
                        (uint)(framebuffer.RowBytes * height));
                }
                else
                {
                    foreach (var bounds in _dirtyBounds) ClearBounds(framebuffer, bounds);
                }
                // Timer and telemetry state are set on the shared renderer before each draw.
                _widgetRenderer.ExportTelemetry = exportTelemetry;
                _widgetRenderer.TimerElapsed = timerElapsed;
                _widgetRenderer.TimerDuration = timerDuration;
                _widgetRenderer.FinalTimerFrame = finalTimerFrame;
                currentDirtyBounds = WidgetOverlay.Draw(framebuffer, widgetConfigs,
                    _widgetRenderer, sourceWidth, sourceHeight, frameTime, resourceDirectory,
                    videoFilePath, storyPlan, storyTimelineTime);
                if (includeTrialWatermark)
                {
                    // Watermark rectangles are merged into the widget list so that they are erased
                    // on the next frame too.
                    foreach (var bounds in DrawWatermark(framebuffer, storyTimelineTime))
                        WidgetOverlay.AddDirtyBounds(currentDirtyBounds, bounds);
                }
                _dirtyBounds = currentDirtyBounds;
            }
        }).GetAwaiter().GetResult();
        // currentDirtyBounds is read after the blocking call, so it already holds the list
        // assigned on the UI thread.
        return new OverlayFrame(bitmap, currentDirtyBounds);
    }

    /// <summary>Releases the overlay bitmap and cached widget resources right away.</summary>
    public void Clear()
    {
        // The field is cleared first, so the next Render allocates a new bitmap.
        var bitmap = _bitmap;
        _bitmap = null;
        _dirtyBounds.Clear();
        // Disposal runs on the UI thread, directly when already there and otherwise marshalled and
        // awaited.
        if (Dispatcher.UIThread.CheckAccess())
        {
            bitmap?.Dispose();
            _widgetRenderer.Clear();
        }
        else
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                bitmap?.Dispose();
                _widgetRenderer.Clear();
            }).GetAwaiter().GetResult();
        }
    }

    public void Dispose()
    {
        Clear();
        _widgetRenderer.Dispose();
    }

    private static unsafe void ClearBounds(ILockedFramebuffer framebuffer, SKRectI bounds)
    {
        // Clamping right to at least left and bottom to at least top keeps the width non-negative;
        // for bounds (-5, 10, 30, 12) on a 100-wide frame, 120 bytes are zeroed on rows 10 and 11.
        var left = Math.Clamp(bounds.Left, 0, framebuffer.Size.Width);
        var top = Math.Clamp(bounds.Top, 0, framebuffer.Size.Height);
        var right = Math.Clamp(bounds.Right, left, framebuffer.Size.Width);
        var bottom = Math.Clamp(bounds.Bottom, top, framebuffer.Size.Height);
        var byteCount = (uint)((right - left) * 4);
        for (var y = top; y < bottom; y++)
        {
            // RowBytes may exceed width*4, so the start of each row comes from the stride.
            Unsafe.InitBlockUnaligned((void*)((byte*)framebuffer.Address +
                y * framebuffer.RowBytes + left * 4), 0, byteCount);
        }
    }

    private static IReadOnlyList<SKRectI> DrawWatermark(ILockedFramebuffer framebuffer,
        TimeSpan timelineTime)
    {
        var size = framebuffer.Size;
        if (size.Width <= 0 || size.Height <= 0) return Array.Empty<SKRectI>();
        // The surface draws straight into the locked framebuffer memory with its stride, so no
        // copy is needed.
        using var surface = SKSurface.Create(new SKImageInfo(size.Width, size.Height,
            SKColorType.Rgba8888, SKAlphaType.Premul), framebuffer.Address, framebuffer.RowBytes);
        return surface?.Canvas is { } canvas
            ? FreeWatermark.Draw(canvas, size.Width, size.Height, timelineTime)
            : throw new InvalidOperationException("Could not render the Free watermark.");
    }
}
