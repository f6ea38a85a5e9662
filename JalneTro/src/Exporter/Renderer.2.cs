/*
 * Rasterizes widget controls off screen. Each call builds or reuses an Avalonia control for one
 * widget index, wraps it in a fixed-size transparent panel, renders it into a RenderTargetBitmap
 * and copies the pixels into a WriteableBitmap that is returned. Per-frame inputs come from the
 * FramePos, TimelinePos, ResxDir and VideoFilePath properties, so they must be set before each
 * RenderControl call. Cached entries are keyed by widget index and discarded when a different
 * config list instance is passed in; the returned bitmap belongs to the cache.
 */
using System;
using System.Collections.Generic;
using AvaloniaPixelSize = Avalonia.PixelSize;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Media;
using Alvilix;
using Avalonia.Controls.Shapes;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Rendering;
using Avalonia.Collections;
using JalneTro.Factories;
using Avalonia.Platform;

namespace JalneTro.Exporter;

/// <summary>
/// Renders widget controls to bitmaps.
/// Controls are cached per widget id and reused; an entry is recreated when
/// its size changes, and all entries are dropped when the config list changes.
/// </summary>
public sealed class Renderer : IDisposable
{
    /// <summary>
    /// Compared by reference, so passing a new list with equal contents drops the cache, while
    /// changes made inside the same list do not.
    /// </summary>
    List<Alvilix.Models.WidgetConfig>? _activeConfig;

    /// <summary>
    /// Given to GPSPath and SpeedChart controls on every render.
    /// </summary>
    public TimeSpan FramePos { get; set; }
    /// <summary>
    /// Given to TimerWidget as its elapsed time on every render.
    /// </summary>
    public TimeSpan TimelinePos { get; set; }
    public string? ResxDir { get; set; }
    public string? VideoFilePath { get; set; }
    /// <summary>
    /// Keyed by widget index into the active config list; each entry owns its control tree and both
    /// bitmaps.
    /// </summary>
    private readonly Dictionary<int, RenderEntry> _entries = [];

    public WriteableBitmap RenderControl(
        double width,
        double height,
        int id,
        List<Alvilix.Models.WidgetConfig> config,
        double rasterScale = 1)
    {
        if (!ReferenceEquals(_activeConfig, config))
        {
            Clear();
            _activeConfig = config;
        }

        // A scale that is NaN, infinite, zero or negative falls back to 1.
        rasterScale = double.IsFinite(rasterScale) && rasterScale > 0
            ? rasterScale
            : 1;
        // Each dimension is rounded and held to at least one pixel; for example, width 150.4 at
        // scale 2 gives 301 pixels, and width 0.2 at scale 1 gives 1 pixel.
        var pixelSize = new Avalonia.PixelSize(
            Math.Max(1, (int)Math.Round(width * rasterScale)),
            Math.Max(1, (int)Math.Round(height * rasterScale)));
        // The logical size is compared as well because two sizes can round to the same pixel size
        // yet lay out differently; for example, 100 and 100.2 both give 100 pixels at scale 1.
        var entryChanged = !_entries.TryGetValue(id, out var entry) ||
                           entry.PixelSize != pixelSize ||
                           entry.LogicalWidth != width ||
                           entry.LogicalHeight != height;
        if (entryChanged)
        {
            // The old entry's bitmaps are disposed before being replaced so they are not left
            // behind.
            entry?.Dispose();
            entry = CreateEntry(id, config, width, height, rasterScale, pixelSize);
            _entries[id] = entry;
        }

        // isNewControl lets GPSPath load its values only when the control is first created.
        UpdateControl(entry!.Control, entryChanged);
        // Both the control and its panel are invalidated so the render picks up the values just
        // pushed in.
        entry.Control.InvalidateVisual();
        entry.Root.InvalidateVisual();
        entry.Target.Render(entry.Root);

        // The returned bitmap is the entry's Output, so it is overwritten by the next call for the
        // same index and disposed when the entry is replaced or cleared.
        using (var framebuffer = entry.Output.Lock())
            entry.Target.CopyPixels(framebuffer);

        return entry.Output;
    }

    private RenderEntry CreateEntry(
        int id,
        List<Alvilix.Models.WidgetConfig> config,
        double width,
        double height,
        double scale,
        Avalonia.PixelSize pixelSize)
    {
        // Controls cannot be created or rendered without an Avalonia application, so this fails
        // early with a clear message.
        if (Avalonia.Application.Current is null)
            throw new InvalidOperationException("Avalonia Application must be initialized before rendering.");

        var control = CreateControl(id, config, width, height);

        control.UseLayoutRounding = true;
        RenderOptions.SetTextRenderingMode(control, Avalonia.Media.TextRenderingMode.Antialias);
        // The control has no window, so it is placed in a fixed-size transparent panel that is
        // measured and arranged by hand to give it bounds before rendering.
        var wrapper = new Panel
        {
            Width = width,
            Height = height,
            Background = Brushes.Transparent,
        };
        wrapper.Children.Add(control);
        wrapper.Measure(new Avalonia.Size(width, height));
        wrapper.Arrange(new Avalonia.Rect(0, 0, width, height));

        // A DPI of 96 * scale maps logical units to pixels; for example, scale 2 gives 192 DPI, so
        // a 150-unit-wide widget fills 300 pixels.
        var dpi = new Avalonia.Vector(96 * scale, 96 * scale);
        return new RenderEntry
        {
            Control = control,
            Root = wrapper,
            Target = new RenderTargetBitmap(pixelSize, dpi),
            Output = new WriteableBitmap(
                pixelSize,
                dpi,
                PixelFormat.Bgra8888,
                AlphaFormat.Premul),
            PixelSize = pixelSize,
            LogicalWidth = width,
            LogicalHeight = height,
        };
    }

    /// <summary>
    /// Everything cached for one widget index, together with the sizes used to decide when it must
    /// be rebuilt.
    /// </summary>
    private sealed class RenderEntry : IDisposable
    {
        public required Control Control { get; init; }
        public required Panel Root { get; init; }
        public required RenderTargetBitmap Target { get; init; }
        public required WriteableBitmap Output { get; init; }
        public required AvaloniaPixelSize PixelSize { get; init; }
        public required double LogicalWidth { get; init; }
        public required double LogicalHeight { get; init; }

        public void Dispose()
        {
            // Detaches the control from its panel and frees both bitmaps; the control object
            // itself is not disposed.
            Root.Children.Clear();
            Target.Dispose();
            Output.Dispose();
        }
    }


    /// <summary>
    /// The Type string of config[id] picks the widget class, and each widget receives its index and
    /// the whole list so it can read its own settings. An unknown type yields an empty Control of
    /// the requested size, which renders transparent. An index outside the list throws.
    /// </summary>
    Control CreateControl(int id, List<Alvilix.Models.WidgetConfig> config, double width, double height)
    {
        switch (config[id].Type)
        {
            case "Speedometer":
                var sp = new Speedometer(designMode: false)
                {
                    _id = id,
                    Config = config,
                    Width = width,
                    Height = height
                };
                return sp;

            case "GPSPath":
                return new GPSPath(designMode: false)
                {
                    _id = id,
                    Config = config,
                    Width = width,
                    Height = height
                };

            case "Altimeter":
                var alt = new Altimeter(designMode: false)
                {
                    _id = id,
                    Config = config,
                    Width = width,
                    Height = height
                };
                return alt;

            case "SpeedChart":
                var sc = new SpeedChart(designMode: false)
                {
                    _id = id,
                    Config = config,
                    Width = width,
                    Height = height
                };
                return sc;

            case "Speed_Digital":
                var sd = new SpeedDigital(designMode: false)
                {
                    _id = id,
                    Config = config,
                    Width = width,
                    Height = height
                };
                return sd;

            case "Total_Distance":
                var td = new TotalDistance(designMode: false)
                {
                    _id = id,
                    Config = config,
                    Width = width,
                    Height = height
                };
                return td;

            case "Elevation_Digital":
                var ed = new ElevationDigital(designMode: false)
                {
                    _id = id,
                    Config = config,
                    Width = width,
                    Height = height
                };
                return ed;

            case "Image":
                var im = new ImageWidget()
                {
                    _id = id,
                    Config = config,
                    Width = width,
                    Height = height
                };
                return im;

            case "Timer":
                var tmr = new TimerWidget(designMode: false)
                {
                    _id = id,
                    Config = config,
                    Width = width,
                    Height = height
                };
                return tmr;

            case "Compass":
                var cmp = new CompassWidget(designMode: false)
                {
                    _id = id,
                    Config = config,
                    Width = width,
                    Height = height
                };
                return cmp;

            default:
                return new Control { Width = width, Height = height };

        }
    }

    /// <summary>
    /// Pushes per-frame data into the control before it is drawn. Most widgets recompute their
    /// values on every call; GPSPath only receives positions and paths and loads its values once,
    /// on creation. ImageWidget and unknown controls get nothing.
    /// </summary>
    void UpdateControl(Control control, bool isNewControl)
    {
        switch (control)
        {
            case Speedometer sp:
                sp.SetValues(isMarker: true);
                break;
            case GPSPath gp:
                gp.FramePos = FramePos;
                gp.ResourceLocation = ResxDir;
                gp.VideoFilePath = VideoFilePath;
                if (isNewControl) gp.SetValues();
                break;
            case Altimeter al:
                al.SetValues(isMarker: true);
                break;
            case SpeedChart sc:
                sc.FramePos = FramePos;
                sc.ResourceLocation = ResxDir;
                sc.VideoFilePath = VideoFilePath;
                sc.SetValues(isMarker: true);
                break;
            case SpeedDigital sd:
                sd.SetValues(isMarker: true);
                break;
            case TotalDistance td:
                td.SetValues(isMarker: true);
                break;
            case ElevationDigital ed:
                ed.SetValues(isMarker: true);
                break;
            case TimerWidget twgt:
                twgt.SetElapsed(TimelinePos);
                break;
            case CompassWidget cmp:
                cmp.SetValues(isMarker: true);
                break;
            // ImageWidget has no per-frame data to update
        }

    }

    /// <summary>
    /// Drops the visual tree and the reusable bitmap. Call before changing videos,
    /// because widgets can intentionally keep hidden controls alive.
    /// </summary>
    public void Clear()
    {
        // Disposing each entry detaches its control and frees its bitmaps before the dictionary is
        // emptied.
        foreach (var entry in _entries.Values)
            entry.Dispose();
        _entries.Clear();
        // With no active list, the next RenderControl call adopts whatever list it is given and
        // starts from an empty cache.
        _activeConfig = null;
    }

    public void Dispose()
    {
        // Releases the same resources as Clear; after that, the renderer can still build new
        // entries.
        Clear();
    }
}
