/*
 * Draws a GPS track as a fitted, smoothed path with a marker at the current playback position.
 * Telemetry points are sorted and converted to video time, and skip ranges from SegmentsLoader are
 * turned into kept segments that are laid end to end on a gapless edited timeline. Every render
 * runs EnsurePrepared, which rebuilds the samples, the timeline and the cached StreamGeometry only
 * when their inputs change; InvalidateDisplayCache links these caches so that a change in samples
 * or timeline forces new geometry. Frame events update FramePos and request a repaint, and Draw
 * maps that source position to edited time to place the marker by interpolating along the display
 * segments.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Alvilix.Metrics;
using Alvilix.ME;
using Alvilix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace JalneTro.Factories;

/// <summary>
/// The foreground colour comes from PropValue[2] of the widget config at index _id. No track or
/// marker is drawn when that config cannot be found.
/// </summary>
public class GPSPath : WidgetBase
{
    /// <summary>
    /// These providers are filled by SetValues and read on every frame by TryResolveHostTimeline.
    /// When the duration provider is null or returns a value of zero or less, no timeline is
    /// resolved and the whole track is drawn as one segment on source time.
    /// </summary>
    Func<TimeSpan>? SourceDurationProvider { get; set; }
    Func<TimeSpan>? RangeStartProvider { get; set; }
    Func<TimeSpan>? RangeEndProvider { get; set; }
    /// <summary>
    /// Skip ranges are in source time. Ranges whose End is not after Start are dropped when the
    /// timeline is resolved.
    /// </summary>
    Func<IEnumerable<(TimeSpan Start, TimeSpan End)>>? SkipRangesProvider { get; set; }

    /// <summary>
    /// One telemetry point, with its time already converted to video (source) time by GetVideoTime
    /// so that it shares a clock with FramePos.
    /// </summary>
    private sealed class GeoSample
    {
        public TimeSpan SourceTime { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
    }

    private sealed class SkipRange
    {
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
    }

    /// <summary>
    /// A kept span of source time and the place it lands on the edited timeline.
    /// BuildTimelineSegmentsFromSkips gives each edited span the same length as its source span and
    /// places the spans back to back from zero.
    /// </summary>
    private sealed class TimelineSegment
    {
        public TimeSpan SourceStart { get; set; }
        public TimeSpan SourceEnd { get; set; }
        public TimeSpan EditedStart { get; set; }
        public TimeSpan EditedEnd { get; set; }
        public bool IsValid => SourceEnd > SourceStart && EditedEnd > EditedStart;
    }

    /// <summary>
    /// A geo sample that carries both clocks before projection; EditedTime drives the marker and
    /// SourceTime records where the sample came from.
    /// </summary>
    private sealed class RawPathSample
    {
        public TimeSpan SourceTime { get; set; }
        public TimeSpan EditedTime { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
    }

    /// <summary>
    /// The samples of one kept segment, in increasing edited time, bounded by EditedStart and
    /// EditedEnd.
    /// </summary>
    private sealed class RawPathSegment
    {
        public TimeSpan EditedStart { get; set; }
        public TimeSpan EditedEnd { get; set; }
        public List<RawPathSample> Samples { get; } = new();
    }

    /// <summary>
    /// A projected and smoothed screen point. Its EditedTime is used to find the marker position.
    /// </summary>
    private sealed class DisplayPathSample
    {
        public TimeSpan SourceTime { get; set; }
        public TimeSpan EditedTime { get; set; }
        public Point Point { get; set; }
    }

    /// <summary>
    /// The screen-space counterpart of a RawPathSegment. Only segments with at least two samples
    /// are kept in _displaySegments.
    /// </summary>
    private sealed class DisplayPathSegment
    {
        public TimeSpan EditedStart { get; set; }
        public TimeSpan EditedEnd { get; set; }
        public List<DisplayPathSample> Samples { get; } = new();
    }

    /// <summary>
    /// Kept sorted by SourceTime. The binary search in FindFirstSourceIndexAtOrAfter depends on
    /// this order.
    /// </summary>
    private readonly List<GeoSample> _sourceSamples = [];
    /// <summary>
    /// Kept segments in increasing source and edited order. When this list is empty, edited time is
    /// the same as source time.
    /// </summary>
    private readonly List<TimelineSegment> _timelineSegments = [];
    /// <summary>
    /// Holds the display segments that _pathGeometry was built from. Both are cleared together by
    /// InvalidateDisplayCache, so the marker and the path always come from the same build.
    /// </summary>
    private readonly List<DisplayPathSegment> _displaySegments = [];

    ImmutableSolidColorBrush BrushFore;
    StreamGeometry? _pathGeometry;
    Size _lastRenderSize;

    /// <summary>
    /// A value of -1 means nothing is loaded. The count and _loadedSyncOffset together decide
    /// whether the samples are rebuilt.
    /// </summary>
    private int _loadedTelemetryCount = -1;
    /// <summary>
    /// long.MinValue works as a marker meaning "not built", so the next comparison against a real
    /// signature fails and forces a rebuild.
    /// </summary>
    private long _resolvedTimelineSignature = long.MinValue;
    private long _displayBuildSignature = long.MinValue;
    private TimeSpan _loadedSyncOffset;

    /// <summary>
    /// The smoothing, stroke and padding settings are all folded into ComputeDisplayBuildSignature,
    /// so changing any of them rebuilds the geometry on the next render.
    /// </summary>
    private int SmoothingRadius { get; set; } = 3;
    private int SmoothingPasses { get; set; } = 2;
    private double StrokeThickness { get; set; } = 2;
    private double DotSize { get; set; } = 10;
    private double DotGlowScale { get; set; } = 1.8;
    private double DotCoreScale { get; set; } = 0.38;
    private double InnerPadding { get; set; } = 5;
    public List<WidgetConfig> Config { get; set; }
    public TimeSpan? FramePos { get; set; }
    public string ResourceLocation { get; set; }
    public string VideoFilePath { get; set; }

    /// <summary>
    /// The frame handler is hooked and SetValues runs only when live frames are requested and a
    /// MediaElement exists. SetValues falls back to App.ViewModel for any path left empty.
    /// </summary>
    public GPSPath(bool subscribeToLiveFrames = true) : base(subscribeToLiveFrames)
    {
        MinHeight = 100;
        MinWidth = 150;
        Content = PlaceHolder;

        if (SubscribeToLiveFrames)
        {
            if (App.ViewModel?.MediaElement != null)
            {
                App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
                SetValues();
            }
        }
    }

    /// <summary>
    /// The handler is removed and then added again so that repeated attach calls leave exactly one
    /// subscription.
    /// </summary>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        if (SubscribeToLiveFrames)
        {
            if (App.ViewModel?.MediaElement != null)
            {
                App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
                App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
            }
        }
    }

    /// <summary>
    /// Unsubscribing here means the MediaElement no longer holds this widget through the handler
    /// delegate.
    /// </summary>
    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);

        if (SubscribeToLiveFrames)
        {
            if (App.ViewModel?.MediaElement != null)
            {
                App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
            }
        }
    }

    /// <summary>
    /// FramePos changes only when the sender is a MediaElement; any other sender still triggers a
    /// repaint.
    /// </summary>
    private void OnFrameRendered(object? sender, EventArgs e)
    {
        if (sender is MediaElement player)
        {
            FramePos = player.FramePosition;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Resolves the resource and video paths, falling back to the view model, and asks
    /// SegmentsLoader for the skip segments and the kept range. The providers capture these locals.
    /// No cache is reset here; on the next render RefreshTimelineSegmentsFromHost sees the new
    /// timeline through its signature.
    /// </summary>
    public void SetValues()
    {
        string rsxPath = string.IsNullOrEmpty(ResourceLocation) ? App.ViewModel.ResxDir : ResourceLocation;
        string path = string.IsNullOrEmpty(VideoFilePath) ? App.ViewModel.SelectedGalleryItem.VideoFilePath : VideoFilePath;

        SegmentsLoader loader = new SegmentsLoader(rsxPath, path);

        var timelineSegments = loader.GetTimelineSkipSegments(out TimeSpan totalDuration);
        var skips = timelineSegments.Select(x => (x.Start, x.End));

        loader.GetRangeFromSkips(skips.ToList(), totalDuration, out var rangeStart, out var rangeEnd);

        SourceDurationProvider = () => totalDuration;
        RangeStartProvider = () => rangeStart;
        RangeEndProvider = () => rangeEnd;
        SkipRangesProvider = () => skips;
    }

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        Draw(ctx);
    }

    /// <summary>
    /// EnsurePrepared runs first so the caches match the current bounds. The background is painted
    /// even when there is no track yet.
    /// </summary>
    private void Draw(DrawingContext ctx)
    {
        EnsurePrepared();

        Rect r = Bounds;
        var size = new Size(r.Width, r.Height);

        if (size.Width <= 0 || size.Height <= 0)
            return;

        if (Background is not null)
            ctx.DrawRectangle(Background, null, r);

        if (_displaySegments.Count == 0 || _pathGeometry is null)
            return;

        // Uses the view model's config list when a view model exists, and otherwise the Config
        // property. _id must be a valid index into that list.
        var configs = App.ViewModel == null ? Config : App.ViewModel.WidgetConfigs;
        if (configs == null || _id < 0 || _id >= configs.Count)
            return;

        // The colour string is parsed on every render, so a config change shows on the next frame
        // without a rebuild.
        var foreBrs = SolidColorBrush.Parse(configs[_id].PropValue[2]);
        BrushFore = (ImmutableSolidColorBrush)foreBrs.ToImmutable();

        var baseColor = BrushFore.Color;

        // The path stroke uses flat caps and mitred joins at StrokeThickness.
        var strokePen = new ImmutablePen(
            brush: BrushFore,
            thickness: StrokeThickness,
            dashStyle: null,
            lineCap: PenLineCap.Flat,
            lineJoin: PenLineJoin.Miter,
            miterLimit: 10);

        // The glow is the foreground colour at alpha 90 out of 255. The inner core is white at
        // alpha 235.
        var glowOuterBrush = new SolidColorBrush(
            Avalonia.Media.Color.FromArgb(90, baseColor.R, baseColor.G, baseColor.B));

        var innerBrush = new SolidColorBrush(
            Avalonia.Media.Color.FromArgb(235, 255, 255, 255));

        // The path is drawn before the marker so the marker sits on top of it.
        ctx.DrawGeometry(null, strokePen, _pathGeometry);

        TimeSpan editedFramePos = GetEditedFramePos();

        // The marker is three concentric circles. With DotSize 10 the radii are 10*1.8/2 = 9 for
        // the glow, 5 for the outlined dot and 10*0.38/2 = 1.9 for the white core.
        if (TryGetCurrentMarker(editedFramePos, out var currentPoint))
        {
            var dotfillBrush = Brushes.Azure;
            var dotOutlinePen = new Pen(Brushes.Blue, 2);

            ctx.DrawEllipse(glowOuterBrush, null, currentPoint, DotSize * DotGlowScale / 2, DotSize * DotGlowScale / 2);
            ctx.DrawEllipse(dotfillBrush, dotOutlinePen, currentPoint, DotSize / 2, DotSize / 2);
            ctx.DrawEllipse(innerBrush, null, currentPoint, DotSize * DotCoreScale / 2, DotSize * DotCoreScale / 2);
        }
    }

    private void RefreshTimelineState()
    {
        string rsxPath = string.IsNullOrEmpty(ResourceLocation) ? App.ViewModel.ResxDir : ResourceLocation;
        string path = string.IsNullOrEmpty(VideoFilePath) ? App.ViewModel.SelectedGalleryItem.VideoFilePath : VideoFilePath;

        SegmentsLoader loader = new SegmentsLoader(rsxPath, path);

        var timelineSegments = loader.GetTimelineSkipSegments(out TimeSpan totalDuration);
        var skipList = timelineSegments.Select(x => (x.Start, x.End)).ToList();

        loader.GetRangeFromSkips(skipList, totalDuration, out var rangeStart, out var rangeEnd);

        SourceDurationProvider = () => totalDuration;
        RangeStartProvider = () => rangeStart;
        RangeEndProvider = () => rangeEnd;
        SkipRangesProvider = () => skipList;

        _resolvedTimelineSignature = long.MinValue;
        InvalidateDisplayCache();
        InvalidateVisual();
    }

    /// <summary>
    /// The order matters: the geometry build reads both the samples and the timeline, and a change
    /// in either clears the display cache first. GPX data is loaded only when the telemetry list is
    /// null or empty.
    /// </summary>
    private void EnsurePrepared()
    {
        var telemetry = Alvilix.Metrics.Telemetry.Instance;
        if (telemetry is null)
            return;

        if (telemetry.TelemetryData is null || telemetry.TelemetryData.Count == 0)
            telemetry.LoadGPX();

        EnsureSourceSamples(telemetry);
        RefreshTimelineSegmentsFromHost();
        EnsureDisplayGeometry();
    }

    /// <summary>
    /// Returns early when the telemetry count and the sync offset are both unchanged. Otherwise it
    /// drops entries with no time, sorts the rest by telemetry time and converts each time to video
    /// time, so a new sync offset moves every sample.
    /// </summary>
    private void EnsureSourceSamples(Alvilix.Metrics.Telemetry instance)
    {
        var klvList = instance.TelemetryData;

        if (klvList is null || klvList.Count == 0)
        {
            _sourceSamples.Clear();
            _loadedTelemetryCount = -1;
            InvalidateDisplayCache();
            return;
        }

        if (_loadedTelemetryCount == klvList.Count && _sourceSamples.Count > 0 && _loadedSyncOffset == instance.EffectiveSyncOffset)
            return;

        _loadedSyncOffset = instance.EffectiveSyncOffset;
        _sourceSamples.Clear();

        var ordered = klvList
            .Where(t => t is not null && t.Time.HasValue)
            .OrderBy(t => t.Time!.Value)
            .ToList();

        // Every entry lacked a time. The count is still stored so the next frame does not retry,
        // and the sample list stays empty.
        if (ordered.Count == 0)
        {
            _loadedTelemetryCount = klvList.Count;
            InvalidateDisplayCache();
            return;
        }

        foreach (var entry in ordered)
        {
            _sourceSamples.Add(new GeoSample
            {
                SourceTime = instance.GetVideoTime(entry.Time!.Value),
                Lat = entry.Lat,
                Lon = entry.Lon
            });
        }

        _loadedTelemetryCount = klvList.Count;
        InvalidateDisplayCache();
    }

    /// <summary>
    /// When no timeline can be resolved, any earlier segments are cleared so the track falls back
    /// to a single segment. Otherwise the kept segments are rebuilt on every frame but replace the
    /// list only when their signature differs.
    /// </summary>
    private void RefreshTimelineSegmentsFromHost()
    {
        if (!TryResolveHostTimeline(out var skips, out var sourceDuration))
        {
            if (_timelineSegments.Count > 0)
            {
                _timelineSegments.Clear();
                _resolvedTimelineSignature = long.MinValue;
                InvalidateDisplayCache();
            }
            return;
        }

        // For example, a duration of 60 s with a kept range of 5 s to 50 s and no other skips
        // gives one segment with source 5 s to 50 s and edited 0 s to 45 s.
        var timeline = BuildTimelineSegmentsFromSkips(skips, sourceDuration);
        var signature = ComputeTimelineSignature(timeline);

        if (signature == _resolvedTimelineSignature)
            return;

        _timelineSegments.Clear();
        _timelineSegments.AddRange(timeline);
        _resolvedTimelineSignature = signature;
        InvalidateDisplayCache();
    }

    /// <summary>
    /// Nothing is built while the control has no area. The geometry is rebuilt when it is missing,
    /// when the signature differs, or when the size differs.
    /// </summary>
    private void EnsureDisplayGeometry()
    {
        var size = Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0)
            return;

        var signature = ComputeDisplayBuildSignature(size);
        if (_pathGeometry is not null && _displayBuildSignature == signature && _lastRenderSize == size)
            return;

        RebuildDisplayGeometry(size);
        _displayBuildSignature = signature;
        _lastRenderSize = size;
    }

    /// <summary>
    /// Resetting the signature to long.MinValue and the size to default makes the next
    /// EnsureDisplayGeometry call rebuild the geometry.
    /// </summary>
    private void InvalidateDisplayCache()
    {
        _pathGeometry = null;
        _displaySegments.Clear();
        _displayBuildSignature = long.MinValue;
        _lastRenderSize = default;
    }

    /// <summary>
    /// Folds every input of the geometry build into one value with the 17/31 multiply-add pattern.
    /// The unchecked block lets the arithmetic wrap instead of throwing on overflow.
    /// </summary>
    private long ComputeDisplayBuildSignature(Size size)
    {
        unchecked
        {
            long hash = 17;
            hash = hash * 31 + _loadedTelemetryCount;
            hash = hash * 31 + _resolvedTimelineSignature;
            hash = hash * 31 + size.Width.GetHashCode();
            hash = hash * 31 + size.Height.GetHashCode();
            hash = hash * 31 + SmoothingRadius;
            hash = hash * 31 + SmoothingPasses;
            hash = hash * 31 + StrokeThickness.GetHashCode();
            hash = hash * 31 + InnerPadding.GetHashCode();
            return hash;
        }
    }

    /// <summary>
    /// Projects every sample to Mercator, finds the combined bounds and picks one scale for both
    /// axes so the track keeps its shape. It then centres the track in the padded area. For
    /// example, a 150x100 control with padding 5 gives a 140x90 area; data 0.002 wide and 0.001
    /// high gives scales of 70000 and 90000, and the smaller, 70000, is used. The scaled height is
    /// then 70, so offsetY = 5 + (90 - 70)/2 = 15.
    /// </summary>
    private void RebuildDisplayGeometry(Size size)
    {
        _displaySegments.Clear();
        _pathGeometry = null;

        var rawSegments = BuildRawDisplaySegments();
        if (rawSegments.Count == 0)
            return;

        // Math.Max keeps the draw area at least 1 unit wide and high when the padding is larger
        // than the control.
        var drawArea = new Rect(
            InnerPadding,
            InnerPadding,
            Math.Max(1, size.Width - (InnerPadding * 2)),
            Math.Max(1, size.Height - (InnerPadding * 2)));

        var allMercator = new List<Point>();

        foreach (var seg in rawSegments)
        {
            foreach (var sample in seg.Samples)
                allMercator.Add(ProjectMercator(sample.Lat, sample.Lon));
        }

        if (allMercator.Count == 0)
            return;

        var minX = allMercator.Min(p => p.X);
        var maxX = allMercator.Max(p => p.X);
        var minY = allMercator.Min(p => p.Y);
        var maxY = allMercator.Max(p => p.Y);

        // The minimum extent avoids dividing by zero when all points share an x or y value, for
        // example a single point or a due north-south line.
        var dataWidth = Math.Max(maxX - minX, 0.000001);
        var dataHeight = Math.Max(maxY - minY, 0.000001);

        var scaleX = drawArea.Width / dataWidth;
        var scaleY = drawArea.Height / dataHeight;
        var scale = Math.Min(scaleX, scaleY);

        var scaledWidth = dataWidth * scale;
        var scaledHeight = dataHeight * scale;
        var offsetX = drawArea.X + (drawArea.Width - scaledWidth) / 2;
        var offsetY = drawArea.Y + (drawArea.Height - scaledHeight) / 2;

        foreach (var seg in rawSegments)
        {
            var projected = new List<Point>(seg.Samples.Count);

            foreach (var sample in seg.Samples)
            {
                var merc = ProjectMercator(sample.Lat, sample.Lon);

                var x = offsetX + ((merc.X - minX) * scale);
                // The y value is flipped, because Mercator y grows northwards while screen y grows
                // downwards.
                var y = offsetY + ((maxY - merc.Y) * scale);

                projected.Add(new Point(x, y));
            }

            // Each segment is smoothed on its own so points are never averaged across a cut.
            // SmoothPoints keeps the point count, which BuildDisplaySegment needs in order to pair
            // points with samples.
            var smoothed = SmoothPoints(projected, SmoothingRadius, SmoothingPasses);
            var displaySeg = BuildDisplaySegment(seg, smoothed);
            if (displaySeg.Samples.Count >= 2)
                _displaySegments.Add(displaySeg);
        }

        if (_displaySegments.Count == 0)
            return;

        // Builds one open, unfilled figure. Each new segment joins the previous one with a
        // straight LineTo, so a cut shows as a straight connector.
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            bool figureOpen = false;

            foreach (var seg in _displaySegments)
            {
                if (seg.Samples.Count < 2)
                    continue;

                var pts = seg.Samples.Select(s => s.Point).ToList();

                if (!figureOpen)
                {
                    ctx.BeginFigure(pts[0], false);
                    figureOpen = true;
                }
                else
                {
                    ctx.LineTo(pts[0]);
                }

                if (pts.Count == 2)
                {
                    ctx.LineTo(pts[1]);
                    continue;
                }

                // Each interior point becomes a quadratic control point that ends at the midpoint
                // to the next point. For points A, B, C, D this gives a curve with control B
                // ending at mid(B,C), then control C ending at mid(C,D), and then the LineTo below
                // reaches D.
                for (int i = 1; i < pts.Count - 1; i++)
                {
                    var current = pts[i];
                    var next = pts[i + 1];
                    var mid = new Point((current.X + next.X) / 2, (current.Y + next.Y) / 2);
                    ctx.QuadraticBezierTo(current, mid);
                }

                ctx.LineTo(pts[^1]);
            }

            // The figure is closed only if one was begun. Passing false leaves the path open.
            if (figureOpen)
                ctx.EndFigure(false);
        }

        _pathGeometry = geo;
    }

    /// <summary>
    /// Pairs each smoothed point with the raw sample at the same index. It returns an empty segment
    /// when the counts differ, and the caller then drops that segment.
    /// </summary>
    private DisplayPathSegment BuildDisplaySegment(RawPathSegment rawSeg, IReadOnlyList<Point> points)
    {
        var displaySeg = new DisplayPathSegment
        {
            EditedStart = rawSeg.EditedStart,
            EditedEnd = rawSeg.EditedEnd
        };

        if (rawSeg.Samples.Count == 0 || points.Count == 0 || rawSeg.Samples.Count != points.Count)
            return displaySeg;

        // A single point gets the segment's start as its edited time.
        if (points.Count == 1)
        {
            displaySeg.Samples.Add(new DisplayPathSample
            {
                SourceTime = rawSeg.Samples[0].SourceTime,
                EditedTime = rawSeg.EditedStart,
                Point = points[0]
            });

            return displaySeg;
        }

        var cumulative = new double[points.Count];
        double total = 0;

        for (int i = 1; i < points.Count; i++)
        {
            total += Distance(points[i - 1], points[i]);
            cumulative[i] = total;
        }

        var editedDuration = rawSeg.EditedEnd - rawSeg.EditedStart;
        var hasUsableArcLength = total > 0.001;

        for (int i = 0; i < points.Count; i++)
        {
            double t;

            if (!hasUsableArcLength)
            {
                t = i / (double)(points.Count - 1);
            }
            else
            {
                t = cumulative[i] / total;
            }

            t = Math.Clamp(t, 0d, 1d);

            var editedTime = rawSeg.Samples[i].EditedTime;

            displaySeg.Samples.Add(new DisplayPathSample
            {
                SourceTime = rawSeg.Samples[i].SourceTime,
                EditedTime = editedTime,
                Point = points[i]
            });
        }

        // The first and last edited times are pinned to the segment bounds so a marker lookup
        // covers the whole segment without gaps at its ends.
        displaySeg.Samples[0].EditedTime = rawSeg.EditedStart;
        displaySeg.Samples[^1].EditedTime = rawSeg.EditedEnd;

        return displaySeg;
    }

    private static double Distance(Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// With fewer than two samples there is nothing to draw. With no timeline the whole track is
    /// one segment whose edited time equals source time. Otherwise each valid kept segment gets an
    /// interpolated start point, the samples strictly inside it, and an interpolated end point.
    /// </summary>
    private List<RawPathSegment> BuildRawDisplaySegments()
    {
        var result = new List<RawPathSegment>();

        if (_sourceSamples.Count < 2)
            return result;

        if (_timelineSegments.Count == 0)
        {
            var single = new RawPathSegment
            {
                EditedStart = TimeSpan.Zero,
                EditedEnd = _sourceSamples[^1].SourceTime
            };

            foreach (var sample in _sourceSamples)
            {
                single.Samples.Add(new RawPathSample
                {
                    SourceTime = sample.SourceTime,
                    EditedTime = sample.SourceTime,
                    Lat = sample.Lat,
                    Lon = sample.Lon
                });
            }

            result.Add(single);
            return result;
        }

        foreach (var timelineSeg in _timelineSegments)
        {
            if (!timelineSeg.IsValid)
                continue;

            var seg = new RawPathSegment
            {
                EditedStart = timelineSeg.EditedStart,
                EditedEnd = timelineSeg.EditedEnd
            };

            if (TryGetInterpolatedGeoAt(timelineSeg.SourceStart, out var startLat, out var startLon, out _))
            {
                AddRawSample(seg.Samples, new RawPathSample
                {
                    SourceTime = timelineSeg.SourceStart,
                    EditedTime = timelineSeg.EditedStart,
                    Lat = startLat,
                    Lon = startLon
                });
            }

            foreach (var sample in _sourceSamples)
            {
                // The comparisons are strict because the interpolated start and end points already
                // stand for the boundary times.
                if (sample.SourceTime <= timelineSeg.SourceStart ||
                    sample.SourceTime >= timelineSeg.SourceEnd)
                    continue;

                AddRawSample(seg.Samples, new RawPathSample
                {
                    SourceTime = sample.SourceTime,
                    EditedTime = MapSourceToEditedTime(timelineSeg, sample.SourceTime),
                    Lat = sample.Lat,
                    Lon = sample.Lon
                });
            }

            if (TryGetInterpolatedGeoAt(timelineSeg.SourceEnd, out var endLat, out var endLon, out _))
            {
                AddRawSample(seg.Samples, new RawPathSample
                {
                    SourceTime = timelineSeg.SourceEnd,
                    EditedTime = timelineSeg.EditedEnd,
                    Lat = endLat,
                    Lon = endLon
                });
            }

            // A segment needs two samples to form a line. This can fail when every sample
            // collapses onto one edited time.
            if (seg.Samples.Count >= 2)
                result.Add(seg);
        }

        return result;
    }

    /// <summary>
    /// Samples arrive in increasing edited time. A sample with the same edited time as the last one
    /// replaces it, so edited times stay distinct; for example, an interior sample that maps to the
    /// segment's start time replaces the start point.
    /// </summary>
    private static void AddRawSample(List<RawPathSample> samples, RawPathSample sample)
    {
        if (samples.Count == 0)
        {
            samples.Add(sample);
            return;
        }

        var last = samples[^1];
        if (last.EditedTime == sample.EditedTime)
        {
            samples[^1] = sample;
            return;
        }

        samples.Add(sample);
    }

    /// <summary>
    /// Times before the first sample or after the last one take that sample's position. Times in
    /// between are interpolated linearly between the two surrounding samples. For example, samples
    /// at 10 s (lat 50.0) and 12 s (lat 50.2) give lat 50.1 at 11 s. When two samples are less than
    /// 0.001 ms apart, t is 1 and the later sample is used.
    /// </summary>
    private bool TryGetInterpolatedGeoAt(TimeSpan sourceTime, out double lat, out double lon, out int index)
    {
        lat = 0;
        lon = 0;
        index = 0;

        if (_sourceSamples.Count == 0)
            return false;

        if (_sourceSamples.Count == 1)
        {
            lat = _sourceSamples[0].Lat;
            lon = _sourceSamples[0].Lon;
            return true;
        }

        if (sourceTime <= _sourceSamples[0].SourceTime)
        {
            lat = _sourceSamples[0].Lat;
            lon = _sourceSamples[0].Lon;
            return true;
        }

        if (sourceTime >= _sourceSamples[^1].SourceTime)
        {
            lat = _sourceSamples[^1].Lat;
            lon = _sourceSamples[^1].Lon;
            index = _sourceSamples.Count - 1;
            return true;
        }

        var secondIndex = FindFirstSourceIndexAtOrAfter(sourceTime);
        var firstIndex = Math.Max(0, secondIndex - 1);

        var a = _sourceSamples[firstIndex];
        var b = _sourceSamples[secondIndex];

        var delta = (b.SourceTime - a.SourceTime).TotalMilliseconds;
        var t = delta <= 0.001 ? 1d : (sourceTime - a.SourceTime).TotalMilliseconds / delta;
        t = Math.Clamp(t, 0d, 1d);

        lat = Lerp(a.Lat, b.Lat, t);
        lon = Lerp(a.Lon, b.Lon, t);
        index = firstIndex;
        return true;
    }

    /// <summary>
    /// A lower-bound binary search that returns the first index whose time is at or after the
    /// query, or the last index when none is. For times [0, 2, 4, 6] and a query of 3: mid 1 is too
    /// early, so low becomes 2; mid 2 matches, so answer is 2 and high becomes 1; the search ends
    /// and returns 2.
    /// </summary>
    private int FindFirstSourceIndexAtOrAfter(TimeSpan sourceTime)
    {
        if (_sourceSamples.Count == 0)
            return 0;

        int low = 0;
        int high = _sourceSamples.Count - 1;
        int answer = _sourceSamples.Count;

        while (low <= high)
        {
            int mid = low + (high - low) / 2;

            if (_sourceSamples[mid].SourceTime >= sourceTime)
            {
                answer = mid;
                high = mid - 1;
            }
            else
            {
                low = mid + 1;
            }
        }

        return answer == _sourceSamples.Count ? _sourceSamples.Count - 1 : answer;
    }

    /// <summary>
    /// Before the first segment the marker sits on the first point, and after the last segment it
    /// sits on the last point. In a gap between segments it holds at the end of the previous
    /// segment. Inside a segment it is interpolated by TryGetMarkerWithinSegment.
    /// </summary>
    private bool TryGetCurrentMarker(TimeSpan editedFramePos, out Point point)
    {
        point = default;

        if (_displaySegments.Count == 0)
            return false;

        var firstSeg = _displaySegments[0];
        var lastSeg = _displaySegments[^1];

        if (editedFramePos <= firstSeg.EditedStart)
        {
            point = firstSeg.Samples[0].Point;
            return true;
        }

        if (editedFramePos >= lastSeg.EditedEnd)
        {
            point = lastSeg.Samples[^1].Point;
            return true;
        }

        for (int i = 0; i < _displaySegments.Count; i++)
        {
            var seg = _displaySegments[i];

            if (editedFramePos < seg.EditedStart)
            {
                point = i == 0 ? seg.Samples[0].Point : _displaySegments[i - 1].Samples[^1].Point;
                return true;
            }

            if (editedFramePos >= seg.EditedStart && editedFramePos <= seg.EditedEnd)
                return TryGetMarkerWithinSegment(seg, editedFramePos, out point);
        }

        point = _displaySegments[^1].Samples[^1].Point;
        return true;
    }

    /// <summary>
    /// Finds the first sample at or after the time with a lower-bound search, then interpolates in
    /// screen space between that sample and the one before it. The earlier checks make sure the
    /// query lies strictly between the first and last samples.
    /// </summary>
    private static bool TryGetMarkerWithinSegment(DisplayPathSegment seg, TimeSpan editedTime, out Point point)
    {
        point = default;

        if (seg.Samples.Count == 0)
            return false;

        if (seg.Samples.Count == 1 || editedTime <= seg.Samples[0].EditedTime)
        {
            point = seg.Samples[0].Point;
            return true;
        }

        if (editedTime >= seg.Samples[^1].EditedTime)
        {
            point = seg.Samples[^1].Point;
            return true;
        }

        int low = 0;
        int high = seg.Samples.Count - 1;
        int answer = seg.Samples.Count - 1;

        while (low <= high)
        {
            int mid = low + (high - low) / 2;

            if (seg.Samples[mid].EditedTime >= editedTime)
            {
                answer = mid;
                high = mid - 1;
            }
            else
            {
                low = mid + 1;
            }
        }

        int secondIndex = answer;
        int firstIndex = Math.Max(0, secondIndex - 1);

        var a = seg.Samples[firstIndex];
        var b = seg.Samples[secondIndex];

        var delta = (b.EditedTime - a.EditedTime).TotalMilliseconds;
        var t = delta <= 0.001 ? 1d : (editedTime - a.EditedTime).TotalMilliseconds / delta;
        t = Math.Clamp(t, 0d, 1d);

        point = LerpPoint(a.Point, b.Point, t);
        return true;
    }

    /// <summary>
    /// A missing FramePos counts as zero. Without a timeline the source time is used as is, which
    /// matches the single segment whose edited time equals source time.
    /// </summary>
    private TimeSpan GetEditedFramePos()
    {
        var sourcePlaybackPos = FramePos ?? TimeSpan.Zero;

        if (_timelineSegments.Count == 0)
            return sourcePlaybackPos;

        return MapSourcePlaybackToEditedTime(sourcePlaybackPos);
    }

    /// <summary>
    /// Clamps the time to the range from zero to the last kept end. Times before the first kept
    /// segment map to its edited start. A time inside a skipped gap maps to the edited end of the
    /// previous kept segment, so the marker waits at the cut. For keeps [0,10] and [20,30], which
    /// are edited [0,10] and [10,20], source 15 gives 10 and source 25 gives 15.
    /// </summary>
    private TimeSpan MapSourcePlaybackToEditedTime(TimeSpan sourceTime)
    {
        if (_timelineSegments.Count == 0)
            return sourceTime;

        sourceTime = ClampTime(sourceTime, TimeSpan.Zero, GetSourceDuration());

        var first = _timelineSegments[0];
        var last = _timelineSegments[^1];

        if (sourceTime <= first.SourceStart)
            return first.EditedStart;

        if (sourceTime >= last.SourceEnd)
            return last.EditedEnd;

        for (int i = 0; i < _timelineSegments.Count; i++)
        {
            var seg = _timelineSegments[i];

            if (sourceTime >= seg.SourceStart && sourceTime <= seg.SourceEnd)
                return MapSourceToEditedTime(seg, sourceTime);

            if (sourceTime < seg.SourceStart)
                return i == 0 ? seg.EditedStart : _timelineSegments[i - 1].EditedEnd;
        }

        return last.EditedEnd;
    }

    /// <summary>
    /// Maps a time linearly within one segment, using progress clamped to 0..1. A segment with no
    /// length in either clock maps every time to its edited start. For source [5,20] edited [0,15],
    /// source 12.5 gives progress 0.5 and edited 7.5.
    /// </summary>
    private static TimeSpan MapSourceToEditedTime(TimelineSegment seg, TimeSpan sourceTime)
    {
        var srcDuration = seg.SourceEnd - seg.SourceStart;
        var editedDuration = seg.EditedEnd - seg.EditedStart;

        if (srcDuration <= TimeSpan.Zero || editedDuration <= TimeSpan.Zero)
            return seg.EditedStart;

        var progress = (sourceTime - seg.SourceStart).TotalMilliseconds / srcDuration.TotalMilliseconds;
        progress = Math.Clamp(progress, 0d, 1d);

        return seg.EditedStart + TimeSpan.FromMilliseconds(editedDuration.TotalMilliseconds * progress);
    }

    /// <summary>
    /// When a timeline exists, this is the end of the last kept segment, not the full source
    /// length.
    /// </summary>
    private TimeSpan GetSourceDuration()
    {
        if (_timelineSegments.Count > 0)
            return _timelineSegments[^1].SourceEnd;

        if (_sourceSamples.Count > 0)
            return _sourceSamples[^1].SourceTime;

        return TimeSpan.Zero;
    }

    /// <summary>
    /// If min is greater than max, a value below min still returns min, because that check comes
    /// first.
    /// </summary>
    private static TimeSpan ClampTime(TimeSpan value, TimeSpan min, TimeSpan max)
    {
        if (value < min)
            return min;

        if (value > max)
            return max;

        return value;
    }

    /// <summary>
    /// Web Mercator in radians. Clamping the latitude to ±85.05112878 degrees keeps tan and log
    /// finite near the poles. The units do not matter because RebuildDisplayGeometry rescales to
    /// the bounds.
    /// </summary>
    private static Point ProjectMercator(double lat, double lon)
    {
        var clampedLat = Math.Clamp(lat, -85.05112878, 85.05112878);
        var x = lon * (Math.PI / 180.0);
        var y = Math.Log(Math.Tan((Math.PI / 4.0) + (clampedLat * Math.PI / 180.0 / 2.0)));
        return new Point(x, y);
    }

    /// <summary>
    /// A moving average over a window of 2*radius+1 points, cut short at the ends, with the first
    /// and last points fixed. Each pass averages the output of the previous pass. With radius 3,
    /// index 1 averages indices 0 to 4, which is five points. Lists of fewer than three points are
    /// returned unchanged.
    /// </summary>
    private static List<Point> SmoothPoints(IReadOnlyList<Point> points, int radius, int passes)
    {
        if (points == null || points.Count == 0)
            return [];

        if (points.Count < 3 || radius <= 0 || passes <= 0)
            return points.ToList();

        var current = points.ToList();

        for (int pass = 0; pass < passes; pass++)
        {
            var next = new List<Point>(current.Count)
            {
                current[0]
            };

            for (int i = 1; i < current.Count - 1; i++)
            {
                int start = Math.Max(0, i - radius);
                int end = Math.Min(current.Count - 1, i + radius);

                double sumX = 0;
                double sumY = 0;
                int count = 0;

                for (int j = start; j <= end; j++)
                {
                    sumX += current[j].X;
                    sumY += current[j].Y;
                    count++;
                }

                next.Add(new Point(sumX / count, sumY / count));
            }

            next.Add(current[^1]);
            current = next;
        }

        return current;
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    private static Point LerpPoint(Point a, Point b, double t)
    {
        t = Math.Clamp(t, 0d, 1d);
        return new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }

    /// <summary>
    /// Collects the valid host skips, then adds a skip from zero to the kept start and one from the
    /// kept end to the full duration. A reversed range is swapped first. For a duration of 60 s
    /// with range 5 s to 50 s, it adds [0,5] and [50,60]. Returns false only when there is no
    /// duration provider or the duration is not positive.
    /// </summary>
    private bool TryResolveHostTimeline(out List<SkipRange> skips, out TimeSpan sourceDuration)
    {
        skips = [];
        sourceDuration = TimeSpan.Zero;

        if (SourceDurationProvider is null)
            return false;

        sourceDuration = SourceDurationProvider();
        if (sourceDuration <= TimeSpan.Zero)
            return false;

        if (SkipRangesProvider is not null)
        {
            foreach (var skip in SkipRangesProvider())
            {
                if (skip.End <= skip.Start)
                    continue;

                skips.Add(new SkipRange
                {
                    Start = skip.Start,
                    End = skip.End
                });
            }
        }

        // A missing range provider keeps everything from zero to the full duration.
        var startOfKeep = RangeStartProvider?.Invoke() ?? TimeSpan.Zero;
        var endOfKeep = RangeEndProvider?.Invoke() ?? sourceDuration;

        startOfKeep = ClampTime(startOfKeep, TimeSpan.Zero, sourceDuration);
        endOfKeep = ClampTime(endOfKeep, TimeSpan.Zero, sourceDuration);

        if (endOfKeep < startOfKeep)
            (startOfKeep, endOfKeep) = (endOfKeep, startOfKeep);

        if (startOfKeep > TimeSpan.Zero)
        {
            skips.Add(new SkipRange
            {
                Start = TimeSpan.Zero,
                End = startOfKeep
            });
        }

        if (endOfKeep < sourceDuration)
        {
            skips.Add(new SkipRange
            {
                Start = endOfKeep,
                End = sourceDuration
            });
        }

        skips = NormalizeSkips(skips, sourceDuration);

        return true;
    }

    /// <summary>
    /// Normalizes the skips, turns them into kept ranges and lays those end to end on the edited
    /// timeline. For a duration of 60 with skips [0,5], [20,25] and [50,60], the keeps are [5,20]
    /// and [25,50], which become edited [0,15] and [15,40].
    /// </summary>
    private static List<TimelineSegment> BuildTimelineSegmentsFromSkips(
        IReadOnlyList<SkipRange> skips,
        TimeSpan sourceDuration)
    {
        var result = new List<TimelineSegment>();

        if (sourceDuration <= TimeSpan.Zero)
            return result;

        var normalizedSkips = NormalizeSkips(skips, sourceDuration);
        var keeps = InvertSkipsToKeeps(normalizedSkips, sourceDuration);

        var editedCursor = TimeSpan.Zero;

        foreach (var keep in keeps)
        {
            var keepDuration = keep.End - keep.Start;
            if (keepDuration <= TimeSpan.Zero)
                continue;

            result.Add(new TimelineSegment
            {
                SourceStart = keep.Start,
                SourceEnd = keep.End,
                EditedStart = editedCursor,
                EditedEnd = editedCursor + keepDuration
            });

            editedCursor += keepDuration;
        }

        return result;
    }

    /// <summary>
    /// Clamps each skip to the range from zero to the duration, drops empty ones, sorts by start
    /// and merges skips that overlap or lie within 2 ms of each other. For example, [10,20] and
    /// [20.001,30] merge into [10,30]. The result is sorted and has no overlaps.
    /// </summary>
    private static List<SkipRange> NormalizeSkips(IReadOnlyList<SkipRange> skips, TimeSpan sourceDuration)
    {
        var result = new List<SkipRange>();

        if (sourceDuration <= TimeSpan.Zero || skips == null || skips.Count == 0)
            return result;

        var sorted = skips
            .Select(s =>
            {
                var start = s.Start < TimeSpan.Zero ? TimeSpan.Zero : s.Start;
                var end = s.End > sourceDuration ? sourceDuration : s.End;

                if (end < start)
                    end = start;

                return new SkipRange { Start = start, End = end };
            })
            .Where(s => s.End > s.Start)
            .OrderBy(s => s.Start)
            .ToList();

        if (sorted.Count == 0)
            return result;

        var epsilon = TimeSpan.FromMilliseconds(2);
        var current = sorted[0];

        for (int i = 1; i < sorted.Count; i++)
        {
            var next = sorted[i];

            if (next.Start <= current.End + epsilon)
            {
                current = new SkipRange
                {
                    Start = current.Start,
                    End = next.End > current.End ? next.End : current.End
                };
            }
            else
            {
                result.Add(current);
                current = next;
            }
        }

        result.Add(current);
        return result;
    }

    /// <summary>
    /// Walks a cursor across skips sorted by start; each gap before a skip becomes a kept range,
    /// and whatever remains after the last skip is kept too. With no skips, the whole duration is
    /// kept.
    /// </summary>
    private static List<SkipRange> InvertSkipsToKeeps(IReadOnlyList<SkipRange> skips, TimeSpan sourceDuration)
    {
        var keeps = new List<SkipRange>();

        if (sourceDuration <= TimeSpan.Zero)
            return keeps;

        if (skips == null || skips.Count == 0)
        {
            keeps.Add(new SkipRange
            {
                Start = TimeSpan.Zero,
                End = sourceDuration
            });
            return keeps;
        }

        var cursor = TimeSpan.Zero;

        foreach (var skip in skips)
        {
            if (skip.Start > cursor)
            {
                keeps.Add(new SkipRange
                {
                    Start = cursor,
                    End = skip.Start
                });
            }

            if (skip.End > cursor)
                cursor = skip.End;
        }

        if (cursor < sourceDuration)
        {
            keeps.Add(new SkipRange
            {
                Start = cursor,
                End = sourceDuration
            });
        }

        return keeps;
    }

    /// <summary>
    /// Folds the ticks of every segment boundary into one value. An empty list gives 17, and
    /// unchecked arithmetic lets large tick values wrap.
    /// </summary>
    private static long ComputeTimelineSignature(IEnumerable<TimelineSegment> segments)
    {
        unchecked
        {
            long hash = 17;

            foreach (var seg in segments)
            {
                hash = hash * 31 + seg.SourceStart.Ticks;
                hash = hash * 31 + seg.SourceEnd.Ticks;
                hash = hash * 31 + seg.EditedStart.Ticks;
                hash = hash * 31 + seg.EditedEnd.Ticks;
            }

            return hash;
        }
    }

    private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new();
        public bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj!);
    }
}
