/*
 * Draws the widget overlay for one video frame into a reused premultiplied RGBA bitmap, and
 * records the rectangles it drew so the next frame can clear just those instead of the whole
 * bitmap. Locking and drawing happen on the Avalonia UI thread, and Render blocks its caller until
 * that work is done. The bitmap is rebuilt and zero-filled whenever the requested size changes.
 * Clear and Dispose release the bitmap on the UI thread and reset the widget renderer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Alvilix.Models;
using SkiaSharp;
using JalneTro.Models;

namespace JalneTro.Exporter;

/// <summary>
/// Bitmap is the renderer's own reused instance, so its pixels are overwritten by the next Render
/// call of the same size; DirtyBounds lists the regions drawn in this frame.
/// </summary>
internal readonly record struct OverlayFrame(
    WriteableBitmap Bitmap,
    IReadOnlyList<SKRectI> DirtyBounds);

internal sealed class OverlayFrameRenderer : IDisposable
{
    private readonly Renderer _widgetRenderer = new();
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Rectangles drawn in the previous frame; they are the only pixels wiped before the next draw
    /// on the same bitmap.
    /// </summary>
    private List<SKRectI> _dirtyBounds = [];

    /// <summary>
    /// Produces one overlay frame: it prepares the bitmap, clears what the last frame drew, lets
    /// WidgetOverlay draw the widgets, optionally adds the watermark, and returns the bitmap with
    /// the union of drawn rectangles.
    /// </summary>
    public unsafe OverlayFrame Render(int width, int height,
        List<WidgetConfig> widgetConfigs, int sourceWidth, int sourceHeight,
        TimeSpan frameTime, string resourceDirectory, string videoFilePath,
        StoryPlan storyPlan, TimeSpan storyTimelineTime, bool includeTrialWatermark)
    {
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));
        ArgumentNullException.ThrowIfNull(widgetConfigs);

        // A new bitmap is needed when none exists or either dimension differs; for example, a
        // 1920x1080 bitmap followed by a 1280x720 request is replaced.
        var bitmapCreated = _bitmap is null || _bitmap.PixelSize.Width != width ||
                            _bitmap.PixelSize.Height != height;
        if (bitmapCreated)
        {
            _bitmap?.Dispose();
            _bitmap = new WriteableBitmap(
                new PixelSize(width, height),
                new Vector(96, 96),
                PixelFormat.Rgba8888,
                AlphaFormat.Premul);
            // The old rectangles refer to the discarded bitmap, and the new one is zero-filled in
            // full below, so they are dropped.
            _dirtyBounds.Clear();
        }

        var bitmap = _bitmap!;
        var currentDirtyBounds = new List<SKRectI>();
        // InvokeAsync followed by GetResult runs the block on the UI thread and waits for it, so
        // currentDirtyBounds and _dirtyBounds are set before the method returns.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            using (var framebuffer = bitmap.Lock())
            {
                if (bitmapCreated)
                {
                    // A fresh bitmap's contents are not defined here, so RowBytes * height bytes
                    // (row padding included) are zeroed, which is fully transparent in
                    // premultiplied alpha.
                    Unsafe.InitBlockUnaligned(
                        (void*)framebuffer.Address,
                        0,
                        (uint)(framebuffer.RowBytes * height));
                }
                else
                {
                    // On a reused bitmap, everything outside last frame's rectangles is already
                    // transparent, so clearing only those rectangles restores a blank overlay.
                    foreach (var bounds in _dirtyBounds)
                        ClearBounds(framebuffer, bounds);
                }

                currentDirtyBounds = WidgetOverlay.Draw(
                    framebuffer,
                    widgetConfigs,
                    _widgetRenderer,
                    sourceWidth,
                    sourceHeight,
                    frameTime,
                    resourceDirectory,
                    videoFilePath,
                    storyPlan,
                    storyTimelineTime);

                if (includeTrialWatermark)
                {
                    foreach (var bounds in DrawWatermark(
                                 framebuffer, storyTimelineTime))
                    {
                        // Watermark rectangles are merged into the widget list so the next frame
                        // also clears the watermark.
                        WidgetOverlay.AddDirtyBounds(currentDirtyBounds, bounds);
                    }
                }

                // Saved here so the next Render on this bitmap knows which regions to wipe.
                _dirtyBounds = currentDirtyBounds;
            }
        }).GetAwaiter().GetResult();

        return new OverlayFrame(bitmap, currentDirtyBounds);
    }

    public void Clear()
    {
        // The field is detached and the bounds are emptied right away on the calling thread, so a
        // later Render builds a fresh bitmap. The actual disposal happens on the UI thread.
        var bitmap = _bitmap;
        _bitmap = null;
        _dirtyBounds.Clear();

        void DisposeBitmap()
        {
            bitmap?.Dispose();
            _widgetRenderer.Clear();
        }
        // Runs directly when already on the UI thread; otherwise it is marshalled there and waited
        // for.
        if (Dispatcher.UIThread.CheckAccess())
        {
            DisposeBitmap();
            return;
        }

        Dispatcher.UIThread.InvokeAsync(DisposeBitmap)
                  .GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Clear comes first so the bitmap and the renderer's cached controls are released on the
        // UI thread before the renderer itself is disposed.
        Clear();
        _widgetRenderer.Dispose();
    }

    private static unsafe void ClearBounds(
        ILockedFramebuffer framebuffer, SKRectI bounds)
    {
        // Clamping keeps each row's writes inside the framebuffer, and right and bottom are
        // clamped to at least left and top so the width never goes negative. For example, bounds
        // (-10, 5, 50, 20) on a 40-pixel-wide buffer become columns 0 to 40, so 160 bytes per row
        // are zeroed.
        var left = Math.Clamp(bounds.Left, 0, framebuffer.Size.Width);
        var top = Math.Clamp(bounds.Top, 0, framebuffer.Size.Height);
        var right = Math.Clamp(bounds.Right, left, framebuffer.Size.Width);
        var bottom = Math.Clamp(bounds.Bottom, top, framebuffer.Size.Height);
        // Four bytes per pixel match the Rgba8888 format of the bitmap.
        var byteCount = (uint)((right - left) * 4);

        for (var row = top; row < bottom; row++)
        {
            // The row start is found from RowBytes rather than width * 4 because rows may be
            // padded.
            Unsafe.InitBlockUnaligned(
                (void*)((byte*)framebuffer.Address +
                        (row * framebuffer.RowBytes) + (left * 4)),
                0,
                byteCount);
        }
    }

    private static IReadOnlyList<SKRectI> DrawWatermark(
        ILockedFramebuffer framebuffer, TimeSpan timelineTime)
    {
        var size = framebuffer.Size;
        if (size.Width <= 0 || size.Height <= 0)
            return Array.Empty<SKRectI>();

        // Wraps the locked pixels, using the same RGBA premultiplied format and row stride, so the
        // watermark is drawn straight into the bitmap with no copy.
        using var surface = SKSurface.Create(
            new SKImageInfo(size.Width, size.Height,
                            SKColorType.Rgba8888, SKAlphaType.Premul),
            framebuffer.Address,
            framebuffer.RowBytes);
        if (surface is null)
            throw new InvalidOperationException("Could not render the Free watermark.");

        // Returns the rectangles FreeWatermark reports as drawn, which Render merges into the
        // dirty list.
        return FreeWatermark.Draw(
            surface.Canvas, size.Width, size.Height, timelineTime);
    }
}
