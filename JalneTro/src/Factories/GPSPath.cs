/*
 * Draws a video's GPS track inside a shared widget frame and moves a marker along it with
 * playback. Telemetry points are placed on source-video time, then cut into the kept spans left by
 * the loader's skip ranges and start/end range. Those spans are laid end to end on an edited
 * timeline that closes the gaps. Each span is projected with Web Mercator, fitted into the control
 * bounds and smoothed, and cached behind hash signatures so that a render rebuilds geometry only
 * when its inputs change. Draw calls EnsurePrepared first, then maps the frame position to edited
 * time to place the marker, and adds a thinned trail and an optional cropped map for the Halo and
 * Circle styles.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Alvilix.ME;
using Alvilix.MP4Reader;
using Alvilix.Metrics;
using Alvilix.Models;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using JalneTro;
using JalneTro.Rendering;

namespace JalneTro.Factories
{
    /// <summary>
    /// The widget redraws on each DataFrameRendered event when built with live frames. Otherwise a
    /// caller sets FramePos and asks for a render.
    /// </summary>
    public class GPSPath : WidgetBase
    {
        /// <summary>
        /// One telemetry point, with its time already converted to source-video time by
        /// Telemetry.GetVideoTime. _sourceSamples holds these in telemetry timestamp order.
        /// </summary>
        private sealed class GeoSample
        {
            public TimeSpan SourceTime { get; set; }
            public double Lat { get; set; }
            public double Lon { get; set; }
        }

        /// <summary>
        /// A span of source time to drop. InvertSkipsToKeeps reuses the same type for the spans
        /// that are kept.
        /// </summary>
        private sealed class SkipRange
        {
            public TimeSpan Start { get; set; }
            public TimeSpan End { get; set; }
        }

        /// <summary>
        /// A kept source span and where it lands on the edited timeline.
        /// BuildTimelineSegmentsFromSkips gives both spans the same length, so mapping between them
        /// is a plain shift.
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
        /// A geographic point that carries both clocks, before projection into pixels.
        /// </summary>
        private sealed class RawPathSample
        {
            public TimeSpan SourceTime { get; set; }
            public TimeSpan EditedTime { get; set; }
            public double Lat { get; set; }
            public double Lon { get; set; }
        }

        /// <summary>
        /// The samples of one kept segment in edited order. AddRawSample keeps consecutive edited
        /// times distinct.
        /// </summary>
        private sealed class RawPathSegment
        {
            public TimeSpan EditedStart { get; set; }
            public TimeSpan EditedEnd { get; set; }
            public List<RawPathSample> Samples { get; } = new();
        }

        /// <summary>
        /// The same sample after projection and smoothing, with Point in control pixel coordinates.
        /// </summary>
        private sealed class DisplayPathSample
        {
            public TimeSpan SourceTime { get; set; }
            public TimeSpan EditedTime { get; set; }
            public Point Point { get; set; }
        }

        private sealed class DisplayPathSegment
        {
            public TimeSpan EditedStart { get; set; }
            public TimeSpan EditedEnd { get; set; }
            public List<DisplayPathSample> Samples { get; } = new();
        }

        /// <summary>
        /// Holds [x, y] pixel pairs for all display segments joined end to end. Null means the
        /// geometry cache is empty, and EnsureDisplayGeometry treats null as "rebuild".
        /// </summary>
        private double[][] _plot;
        private Size _lastRenderSize;
        /// <summary>
        /// Mercator bounding box of the track. RebuildDisplayGeometry drops the captured map when
        /// this box changes.
        /// </summary>
        private DesktopCircleMap.Extent _circleExtent;
        /// <summary>
        /// Map image bytes for _circleExtent, started lazily by CircleMap and cleared whenever the
        /// extent changes or the control detaches.
        /// </summary>
        private Task<byte[]> _circleCapture;
        private SKBitmap _circleAtlas;
        private WriteableBitmap _circleCrop;
        /// <summary>
        /// Pixels per Mercator unit. Together with _mercatorOrigin (the Mercator corner minX, maxY)
        /// and _plotOrigin (the pixel that corner maps to), CircleMap uses it to turn a pixel back
        /// into Mercator units.
        /// </summary>
        private double _mercatorScale;
        private Point _mercatorOrigin;
        private Point _plotOrigin;
        /// <summary>
        /// Sync offset used when _sourceSamples was last built. A different offset shifts every
        /// source time, so it forces a rebuild.
        /// </summary>
        private TimeSpan _loadedSyncOffset;

        /// <summary>
        /// These closures capture the loader results from SetValues or RefreshTimelineState. While
        /// SourceDurationProvider is null, no timeline is resolved and the whole track is shown on
        /// source time.
        /// </summary>
        private Func<TimeSpan> SourceDurationProvider { get; set; }
        private Func<TimeSpan> RangeStartProvider { get; set; }
        private Func<TimeSpan> RangeEndProvider { get; set; }
        private Func<IEnumerable<(TimeSpan Start, TimeSpan End)>> SkipRangesProvider { get; set; }

        public List<WidgetConfig> Config { get; set; }
        /// <summary>
        /// Source playback position. GetEditedFramePos treats null as zero.
        /// </summary>
        public TimeSpan? FramePos { get; set; }
        public string ResourceLocation { get; set; }
        public string VideoFilePath { get; set; }

        /// <summary>
        /// Smoothing and layout settings. They feed ComputeDisplayBuildSignature, so changing any
        /// of them forces a geometry rebuild.
        /// </summary>
        private int SmoothingRadius { get; set; } = 3;
        private int SmoothingPasses { get; set; } = 2;
        private double StrokeThickness { get; set; } = 2.0;
        private double InnerPadding { get; set; } = 5.0;

        private readonly List<GeoSample> _sourceSamples = new();
        private readonly List<TimelineSegment> _timelineSegments = new();
        private readonly List<DisplayPathSegment> _displaySegments = new();
        /// <summary>
        /// _haloPlot and _haloTimes are parallel arrays: _haloTimes[i] is the edited time of point
        /// _haloPlot[i]. Draw binary-searches _haloTimes, so the array must stay in ascending
        /// order.
        /// </summary>
        private double[][] _haloPlot = Array.Empty<double[]>();
        private TimeSpan[] _haloTimes = Array.Empty<TimeSpan>();

        /// <summary>
        /// The sentinels -1 and long.MinValue mean "nothing loaded" and "nothing resolved". No real
        /// state compares equal to them by design.
        /// </summary>
        private int _loadedTelemetryCount = -1;
        private long _resolvedTimelineSignature = long.MinValue;
        private long _displayBuildSignature = long.MinValue;

        /// <summary>
        /// Object-initializer assignments run after this body. SetValues here therefore always
        /// reads ResxDir and the selected gallery item from the view model, because
        /// ResourceLocation and VideoFilePath are still unset.
        /// </summary>
        public GPSPath(bool subscribeToLiveFrames = true) : base(subscribeToLiveFrames)
        {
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
        /// Removing the handler before adding it keeps a single subscription. This holds across
        /// repeated attaches and the subscription already made in the constructor.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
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

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);

            // Both bitmaps are released and the capture is dropped, so the next attach fetches and
            // decodes the map again.
            _circleAtlas?.Dispose();
            _circleCrop?.Dispose();
            _circleAtlas = null;
            _circleCrop = null;
            _circleCapture = null;

            if (SubscribeToLiveFrames)
            {
                if (App.ViewModel?.MediaElement != null)
                {
                    App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
                }
            }
        }

        /// <summary>
        /// Any sender still triggers a redraw, but only a MediaElement updates FramePos.
        /// </summary>
        private void OnFrameRendered(object sender, EventArgs e)
        {
            if (sender is MediaElement me)
            {
                FramePos = me.FramePosition;
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Each call replaces the providers with closures over fresh loader results. No signature
        /// is reset here, because RefreshTimelineSegmentsFromHost rebuilds the segments on every
        /// draw and notices any change by hash.
        /// </summary>
        public void SetValues()
        {
            var sourceDir = string.IsNullOrEmpty(ResourceLocation)
                ? App.ViewModel.ResxDir
                : ResourceLocation;

            var videoPath = string.IsNullOrEmpty(VideoFilePath)
                ? App.ViewModel.SelectedGalleryItem.VideoFilePath
                : VideoFilePath;

            var loader = new SegmentsLoader(sourceDir, videoPath);
            var segments = loader.GetTimelineSkipSegments(out var totalDuration);

            var skips = segments
                .Select(x => (Start: x.Start, End: x.End))
                .ToList();

            loader.GetRangeFromSkips(skips, totalDuration, out var rangeStart, out var rangeEnd);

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
        /// EnsurePrepared runs before the config check, so the caches stay current even when
        /// nothing is drawn. Nothing is drawn while _id falls outside the config list.
        /// </summary>
        private void Draw(DrawingContext ctx)
        {
            EnsurePrepared();

            var configs = Config ?? App.ViewModel?.WidgetConfigs;
            if (configs == null || _id < 0 || _id >= configs.Count)
            {
                return;
            }

            var editedFramePos = GetEditedFramePos();

            double[] marker = null;
            if (TryGetCurrentMarker(editedFramePos, out var markerPoint))
            {
                marker = new[] { markerPoint.X, markerPoint.Y };
            }

            var cfg = configs[_id];
            // The Style value is a comma list whose last entry is the index of the chosen option.
            // For example, "Glass,Halo,Circle,1" selects "Halo". Without a Style property the
            // style is "Glass".
            int styleIdx = cfg.PropName.IndexOf("Style");
            var styleValues = styleIdx < 0 ? null : cfg.PropValue[styleIdx].Split(',');
            var style = styleValues == null ? "Glass" : styleValues[int.Parse(styleValues[^1])];

            bool haloTrail = (style == "Halo" || style == "Circle") && _plot != null;
            // Array.BinarySearch returns the index of an exact match, or the bitwise complement of
            // the insertion point. The count is therefore the number of halo points at or before
            // the frame. With times 0, 5 and 10 s, a frame at 7 s gives ~2, which yields count 2;
            // a frame at 5 s gives 1, which also yields count 2. When haloTrail is false the -1
            // becomes a count of 0.
            int haloTrailEnd = haloTrail
                ? Array.BinarySearch(_haloTimes, editedFramePos)
                : -1;
            int haloTrailCount = haloTrailEnd < 0 ? ~haloTrailEnd : haloTrailEnd + 1;

            // A map is requested only for the Circle style, when a marker exists and the thinned
            // trail has at least two points.
            var circleMap = style == "Circle" && marker != null && _haloPlot.Length >= 2
                ? CircleMap(markerPoint)
                : null;

            // The background is passed as a CSS color only when Background is a solid brush. Any
            // other brush passes null.
            string background = (Background as ISolidColorBrush) is { } bg ? SharedWidgetDrawing.CssColor(bg.Color.ToString()) : null;

            // Halo and Circle draw the thinned trail up to haloTrailCount. The other styles get
            // the full plot. The last flag tells the frame whether a map crop comes with it.
            SharedWidgetDrawing.Draw(ctx, new WidgetFrame(
                "GPS Path",
                style,
                "KM/H",
                SharedWidgetDrawing.CssColor(configs[_id].PropValue[2]),
                0.0,
                0.0,
                100.0,
                Bounds.Width,
                Bounds.Height,
                100.0,
                260.0,
                0.0,
                0.0,
                18.0,
                (double?)null,
                haloTrail ? _haloPlot : _plot,
                marker,
                (double[])null,
                background,
                true,
                0.0,
                0.0,
                1.0,
                (string)null,
                (string)null,
                haloTrailCount,
                circleMap != null), circleMap, false);
        }

        /// <summary>
        /// Returns null until geometry has set a positive scale. With live frames, the map fetch
        /// never blocks a render: the first call starts the fetch and posts a UI-thread invalidate
        /// when it finishes, so a later render picks the map up. Until then, and for as long as a
        /// capture has not completed successfully, the result stays null. Without live frames,
        /// GetResult waits for the bytes, so a single render already includes the map.
        /// </summary>
        private WriteableBitmap CircleMap(Point position)
        {
            if (_mercatorScale <= 0)
            {
                return null;
            }

            if (_circleCapture == null)
            {
                _circleCapture = DesktopCircleMap.Get(_circleExtent);
                if (SubscribeToLiveFrames)
                {
                    _circleCapture.ContinueWith(
                        _ => Dispatcher.UIThread.Post(InvalidateVisual),
                        TaskScheduler.Default);
                }
            }

            if (SubscribeToLiveFrames && !_circleCapture.IsCompletedSuccessfully)
            {
                return null;
            }

            if (_circleAtlas == null)
            {
                var bytes = _circleCapture.GetAwaiter().GetResult();
                if (bytes != null)
                {
                    _circleAtlas = SKBitmap.Decode(bytes);
                }
            }

            if (_circleAtlas == null)
            {
                return null;
            }

            // One crop bitmap is created once and redrawn in place on every frame.
            _circleCrop ??= DesktopCircleMap.CreateCrop();

            // This inverts the pixel mapping in RebuildDisplayGeometry, x = offsetX + (mercX -
            // minX) * scale, with Y flipped. So lon and lat here are in the units ProjectMercator
            // produces, not degrees.
            var lon = _mercatorOrigin.X + (position.X - _plotOrigin.X) / _mercatorScale;
            var lat = _mercatorOrigin.Y - (position.Y - _plotOrigin.Y) / _mercatorScale;
            // The value grows with the smaller control side and shrinks as _mercatorScale grows.
            var metersPerPixel = 0.92 * Math.Min(Bounds.Width, Bounds.Height) / (2.30 * _mercatorScale);

            DesktopCircleMap.DrawCrop(_circleAtlas, _circleCrop, _circleExtent, lon, lat, metersPerPixel);
            return _circleCrop;
        }

        /// <summary>
        /// Does the same loading as SetValues, then throws away both caches and requests a redraw.
        /// </summary>
        private void RefreshTimelineState()
        {
            var sourceDir = string.IsNullOrEmpty(ResourceLocation)
                ? App.ViewModel.ResxDir
                : ResourceLocation;

            var videoPath = string.IsNullOrEmpty(VideoFilePath)
                ? App.ViewModel.SelectedGalleryItem.VideoFilePath
                : VideoFilePath;

            var loader = new SegmentsLoader(sourceDir, videoPath);
            var segments = loader.GetTimelineSkipSegments(out var totalDuration);

            var skipList = segments
                .Select(x => (Start: x.Start, End: x.End))
                .ToList();

            loader.GetRangeFromSkips(skipList, totalDuration, out var rangeStart, out var rangeEnd);

            SourceDurationProvider = () => totalDuration;
            RangeStartProvider = () => rangeStart;
            RangeEndProvider = () => rangeEnd;
            SkipRangesProvider = () => skipList;

            // Resetting the signature makes the next RefreshTimelineSegmentsFromHost copy its
            // segments in, even when they hash the same as before.
            _resolvedTimelineSignature = long.MinValue;
            InvalidateDisplayCache();
            InvalidateVisual();
        }

        /// <summary>
        /// The steps run in dependency order. Each earlier step can invalidate the display cache,
        /// and EnsureDisplayGeometry reads both the samples and the timeline segments.
        /// </summary>
        private void EnsurePrepared()
        {
            var instance = TelemetrySource;
            if (instance == null)
            {
                return;
            }

            if (instance.TelemetryData == null || instance.TelemetryData.Count == 0)
            {
                instance.LoadGPX();
            }

            EnsureSourceSamples(instance);
            RefreshTimelineSegmentsFromHost();
            EnsureDisplayGeometry();
        }

        /// <summary>
        /// Samples are rebuilt only when the telemetry count or EffectiveSyncOffset changes, or
        /// when no samples are held.
        /// </summary>
        private void EnsureSourceSamples(Telemetry instance)
        {
            var rawDataPoints = instance.TelemetryData;
            if (rawDataPoints == null || rawDataPoints.Count == 0)
            {
                _sourceSamples.Clear();
                _loadedTelemetryCount = -1;
                InvalidateDisplayCache();
                return;
            }

            if (_loadedTelemetryCount == rawDataPoints.Count &&
                _sourceSamples.Count > 0 &&
                _loadedSyncOffset == instance.EffectiveSyncOffset)
            {
                return;
            }
            _loadedSyncOffset = instance.EffectiveSyncOffset;

            _sourceSamples.Clear();

            // Points that are null or have no time are dropped. The rest are ordered by telemetry
            // time before conversion to video time.
            var sorted = rawDataPoints
                .Where(t => t != null && t.Time.HasValue)
                .OrderBy(t => t.Time.Value)
                .ToList();

            // Every point lacked a time, so _sourceSamples stays empty and no path can be built.
            if (sorted.Count == 0)
            {
                _loadedTelemetryCount = rawDataPoints.Count;
                InvalidateDisplayCache();
                return;
            }

            foreach (var klv in sorted)
            {
                _sourceSamples.Add(new GeoSample
                {
                    SourceTime = instance.GetVideoTime(klv),
                    Lat = klv.Lat,
                    Lon = klv.Lon
                });
            }

            _loadedTelemetryCount = rawDataPoints.Count;
            InvalidateDisplayCache();
        }

        /// <summary>
        /// Segments are rebuilt from the providers on every draw, but the display cache is dropped
        /// only when the segment hash changes. Without a usable timeline the segments are cleared,
        /// and the path falls back to source time.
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

            var rebuiltSegments = BuildTimelineSegmentsFromSkips(skips, sourceDuration);
            var signature = ComputeTimelineSignature(rebuiltSegments);
            if (signature == _resolvedTimelineSignature)
            {
                return;
            }

            _timelineSegments.Clear();
            _timelineSegments.AddRange(rebuiltSegments);
            _resolvedTimelineSignature = signature;
            InvalidateDisplayCache();
        }

        /// <summary>
        /// Nothing is built before layout gives the control a positive size. If a rebuild leaves
        /// _plot null, for example when there are too few samples, it is retried on every draw.
        /// </summary>
        private void EnsureDisplayGeometry()
        {
            var size = Bounds.Size;
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }

            var signature = ComputeDisplayBuildSignature(size);

            if (_plot != null && _displayBuildSignature == signature && _lastRenderSize == size)
            {
                return;
            }

            RebuildDisplayGeometry(size);
            _displayBuildSignature = signature;
            _lastRenderSize = size;
        }

        /// <summary>
        /// Only the path geometry is cleared here. The halo arrays and map fields stay until the
        /// next rebuild replaces them.
        /// </summary>
        private void InvalidateDisplayCache()
        {
            _plot = null;
            _displaySegments.Clear();
            _displayBuildSignature = long.MinValue;
            _lastRenderSize = default;
        }

        /// <summary>
        /// A hash of every input the geometry depends on. unchecked lets the multiplications wrap
        /// instead of throwing. Size is also compared on its own in EnsureDisplayGeometry.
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
        /// The first pass projects every sample to find the common bounds. The second pass projects
        /// again per segment and maps into pixels, so all segments share one scale.
        /// </summary>
        private void RebuildDisplayGeometry(Size size)
        {
            _displaySegments.Clear();
            _plot = null;

            var rawSegments = BuildRawDisplaySegments();
            if (rawSegments.Count == 0)
            {
                return;
            }

            // The plot area is the control inset by InnerPadding on each side, at least 1 pixel
            // wide and high. For example, a 200×100 control with padding 5 gives (5, 5, 190, 90).
            var plotArea = new Rect(
                InnerPadding,
                InnerPadding,
                Math.Max(1, size.Width - InnerPadding * 2),
                Math.Max(1, size.Height - InnerPadding * 2));

            var allMercator = new List<Point>();
            foreach (var seg in rawSegments)
            {
                foreach (var sample in seg.Samples)
                {
                    allMercator.Add(ProjectMercator(sample.Lat, sample.Lon));
                }
            }

            if (allMercator.Count == 0)
            {
                return;
            }

            var minX = allMercator.Min(p => p.X);
            var maxX = allMercator.Max(p => p.X);
            var minY = allMercator.Min(p => p.Y);
            var maxY = allMercator.Max(p => p.Y);

            // The minimum span prevents division by zero for a single point or a perfectly
            // straight north–south or east–west track.
            var spanX = Math.Max(maxX - minX, 0.000001);
            var spanY = Math.Max(maxY - minY, 0.000001);

            // One scale for both axes keeps the shape true, and the smaller ratio makes the larger
            // span fit. For example, spans 0.002 × 0.001 in a 190×90 area give min(95000, 90000) =
            // 90000. The scaled width is then 180, so offsetX = 5 + (190 - 180) / 2 = 10, which
            // centres the track horizontally.
            var scale = Math.Min(plotArea.Width / spanX, plotArea.Height / spanY);
            var scaledWidth = spanX * scale;
            var scaledHeight = spanY * scale;

            var offsetX = plotArea.X + (plotArea.Width - scaledWidth) / 2.0;
            var offsetY = plotArea.Y + (plotArea.Height - scaledHeight) / 2.0;

            // (minX, maxY) is the top-left corner in Mercator units because screen Y is flipped.
            _mercatorOrigin = new(minX, maxY);
            _plotOrigin = new(offsetX, offsetY);
            _mercatorScale = scale;

            // A new bounding box discards the captured bytes and the decoded atlas so that
            // CircleMap fetches a matching map. The crop bitmap is kept.
            var extent = new DesktopCircleMap.Extent(minX, minY, maxX, maxY);
            if (extent != _circleExtent)
            {
                _circleExtent = extent;
                _circleCapture = null;
                _circleAtlas?.Dispose();
                _circleAtlas = null;
            }

            foreach (var rawSeg in rawSegments)
            {
                var projected = new List<Point>(rawSeg.Samples.Count);

                foreach (var sample in rawSeg.Samples)
                {
                    var merc = ProjectMercator(sample.Lat, sample.Lon);
                    var x = offsetX + (merc.X - minX) * scale;
                    // Mercator Y grows northward while screen Y grows downward, hence maxY -
                    // merc.Y.
                    var y = offsetY + (maxY - merc.Y) * scale;
                    projected.Add(new Point(x, y));
                }

                // Smoothing runs per segment, so points are never averaged across a cut between
                // kept spans.
                var smoothed = SmoothPoints(projected, SmoothingRadius, SmoothingPasses);
                var displaySeg = BuildDisplaySegment(rawSeg, smoothed);

                if (displaySeg.Samples.Count >= 2)
                {
                    _displaySegments.Add(displaySeg);
                }
            }

            if (_displaySegments.Count == 0)
            {
                return;
            }

            var orderedDisplaySamples = _displaySegments
                .SelectMany(segment => segment.Samples)
                .ToArray();

            _plot = orderedDisplaySamples
                .Select(sample => new[] { sample.Point.X, sample.Point.Y })
                .ToArray();

            // The trail is thinned to roughly 96 points, and the last point is always kept. For
            // 1000 samples, step = 999 / 95 + 1 = 11, which keeps indices 0, 11, …, 990 plus 999,
            // for 92 points. Up to 95 samples give step 1, so every point is kept.
            var step = Math.Max(1, (orderedDisplaySamples.Length - 1) / 95 + 1);
            var haloIndices = Enumerable.Range(0, orderedDisplaySamples.Length)
                .Where(index => index % step == 0 || index == orderedDisplaySamples.Length - 1)
                .ToArray();
            _haloPlot = haloIndices.Select(index => _plot[index]).ToArray();
            _haloTimes = haloIndices.Select(index => orderedDisplaySamples[index].EditedTime).ToArray();
        }

        /// <summary>
        /// When the counts differ, or either list is empty, the segment comes back without samples,
        /// and RebuildDisplayGeometry then drops it.
        /// </summary>
        private DisplayPathSegment BuildDisplaySegment(RawPathSegment rawSeg, IReadOnlyList<Point> points)
        {
            var displaySeg = new DisplayPathSegment
            {
                EditedStart = rawSeg.EditedStart,
                EditedEnd = rawSeg.EditedEnd
            };

            if (rawSeg.Samples.Count == 0 || points.Count == 0 || rawSeg.Samples.Count != points.Count)
            {
                return displaySeg;
            }

            // A lone point is pinned to the segment start time.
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

            // Each point keeps its raw sample's edited time, so the marker is where the track was
            // at that moment.
            for (int i = 0; i < points.Count; i++)
            {
                displaySeg.Samples.Add(new DisplayPathSample
                {
                    SourceTime = rawSeg.Samples[i].SourceTime,
                    EditedTime = rawSeg.Samples[i].EditedTime,
                    Point = points[i]
                });
            }

            // The first and last points are pinned to the segment edges so the marker covers the
            // whole edited span. Without a timeline, for example, a first sample at 2 s source
            // time still starts at edited time 0.
            displaySeg.Samples[0].EditedTime = rawSeg.EditedStart;
            displaySeg.Samples[^1].EditedTime = rawSeg.EditedEnd;

            return displaySeg;
        }

        /// <summary>
        /// At least two source samples are needed. Without timeline segments, one segment spans
        /// edited time 0 to the last sample's source time, with edited time equal to source time.
        /// Otherwise each valid kept segment gets an interpolated point at its source start, the
        /// samples strictly inside it, and an interpolated point at its end. Any segment that ends
        /// up with fewer than two samples is left out.
        /// </summary>
        private List<RawPathSegment> BuildRawDisplaySegments()
        {
            var result = new List<RawPathSegment>();

            if (_sourceSamples.Count < 2)
            {
                return result;
            }

            if (_timelineSegments.Count == 0)
            {
                var fullSeg = new RawPathSegment
                {
                    EditedStart = TimeSpan.Zero,
                    EditedEnd = _sourceSamples[^1].SourceTime
                };

                foreach (var sample in _sourceSamples)
                {
                    fullSeg.Samples.Add(new RawPathSample
                    {
                        SourceTime = sample.SourceTime,
                        EditedTime = sample.SourceTime,
                        Lat = sample.Lat,
                        Lon = sample.Lon
                    });
                }

                result.Add(fullSeg);
                return result;
            }

            foreach (var segment in _timelineSegments)
            {
                if (!segment.IsValid)
                {
                    continue;
                }

                var rawSegment = new RawPathSegment
                {
                    EditedStart = segment.EditedStart,
                    EditedEnd = segment.EditedEnd
                };

                if (TryGetInterpolatedGeoAt(segment.SourceStart, out var lat0, out var lon0, out _))
                {
                    AddRawSample(rawSegment.Samples, new RawPathSample
                    {
                        SourceTime = segment.SourceStart,
                        EditedTime = segment.EditedStart,
                        Lat = lat0,
                        Lon = lon0
                    });
                }

                // Samples exactly on a boundary are skipped because the interpolated endpoints
                // already sit there.
                foreach (var geo in _sourceSamples)
                {
                    if (geo.SourceTime <= segment.SourceStart)
                    {
                        continue;
                    }

                    if (geo.SourceTime >= segment.SourceEnd)
                    {
                        continue;
                    }

                    AddRawSample(rawSegment.Samples, new RawPathSample
                    {
                        SourceTime = geo.SourceTime,
                        EditedTime = MapSourceToEditedTime(segment, geo.SourceTime),
                        Lat = geo.Lat,
                        Lon = geo.Lon
                    });
                }

                if (TryGetInterpolatedGeoAt(segment.SourceEnd, out var lat1, out var lon1, out _))
                {
                    AddRawSample(rawSegment.Samples, new RawPathSample
                    {
                        SourceTime = segment.SourceEnd,
                        EditedTime = segment.EditedEnd,
                        Lat = lat1,
                        Lon = lon1
                    });
                }

                if (rawSegment.Samples.Count >= 2)
                {
                    result.Add(rawSegment);
                }
            }

            return result;
        }

        /// <summary>
        /// A sample with the same edited time as the previous one replaces it, so no two
        /// consecutive samples share a time. This keeps zero-length spans out of the
        /// marker interpolation.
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
        /// Times before the first sample or after the last one clamp to that sample. In between,
        /// the position is interpolated linearly. For samples at 10 s (lat 1) and 20 s (lat 3), a
        /// query at 15 s gives t = 0.5 and lat 2. index is the lower neighbour: 0 before the range
        /// and the last index after it.
        /// </summary>
        private bool TryGetInterpolatedGeoAt(TimeSpan sourceTime, out double lat, out double lon, out int index)
        {
            lat = 0;
            lon = 0;
            index = 0;

            if (_sourceSamples.Count == 0)
            {
                return false;
            }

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

            // sourceTime lies strictly between the first and last sample here, so hi is at least 1
            // and lo is hi - 1.
            var hi = FindFirstSourceIndexAtOrAfter(sourceTime);
            var lo = Math.Max(0, hi - 1);

            var a = _sourceSamples[lo];
            var b = _sourceSamples[hi];

            var span = (b.SourceTime - a.SourceTime).TotalMilliseconds;
            // When two samples share a time, t = 1 picks the later one instead of dividing by
            // zero.
            var t = span <= 0.001 ? 1.0 : (sourceTime - a.SourceTime).TotalMilliseconds / span;
            t = Math.Clamp(t, 0.0, 1.0);

            lat = Lerp(a.Lat, b.Lat, t);
            lon = Lerp(a.Lon, b.Lon, t);
            index = lo;
            return true;
        }

        /// <summary>
        /// A lower-bound search for the first sample with time at or after sourceTime. Past the end
        /// it returns the last index rather than Count. With times 0, 5 and 10 s, 6 s gives 2 and 5
        /// s gives 1.
        /// </summary>
        private int FindFirstSourceIndexAtOrAfter(TimeSpan sourceTime)
        {
            if (_sourceSamples.Count == 0)
            {
                return 0;
            }

            int lo = 0;
            int hi = _sourceSamples.Count - 1;
            int answer = _sourceSamples.Count;

            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (_sourceSamples[mid].SourceTime >= sourceTime)
                {
                    answer = mid;
                    hi = mid - 1;
                }
                else
                {
                    lo = mid + 1;
                }
            }

            return answer < _sourceSamples.Count ? answer : _sourceSamples.Count - 1;
        }

        /// <summary>
        /// Before the first segment the marker sits on its first point, and after the last segment
        /// on its last point. In a gap left by a dropped segment, the marker holds at the end of
        /// the previous segment.
        /// </summary>
        private bool TryGetCurrentMarker(TimeSpan editedFramePos, out Point point)
        {
            point = default;

            if (_displaySegments.Count == 0)
            {
                return false;
            }

            var first = _displaySegments[0];
            var last = _displaySegments[^1];

            if (editedFramePos <= first.EditedStart)
            {
                point = first.Samples[0].Point;
                return true;
            }

            if (editedFramePos >= last.EditedEnd)
            {
                point = last.Samples[^1].Point;
                return true;
            }

            for (int i = 0; i < _displaySegments.Count; i++)
            {
                var seg = _displaySegments[i];

                if (editedFramePos < seg.EditedStart)
                {
                    point = i == 0
                        ? seg.Samples[0].Point
                        : _displaySegments[i - 1].Samples[^1].Point;
                    return true;
                }

                // The end is inclusive, so at a shared boundary the earlier segment wins.
                if (editedFramePos >= seg.EditedStart && editedFramePos <= seg.EditedEnd)
                {
                    return TryGetMarkerWithinSegment(seg, editedFramePos, out point);
                }
            }

            point = last.Samples[^1].Point;
            return true;
        }

        /// <summary>
        /// Finds the first sample at or after editedTime and interpolates from the sample before
        /// it. For samples at 0 s (0, 0) and 4 s (8, 4), 1 s gives t = 0.25 and the point (2, 1).
        /// </summary>
        private static bool TryGetMarkerWithinSegment(DisplayPathSegment seg, TimeSpan editedTime, out Point point)
        {
            point = default;

            if (seg.Samples.Count == 0)
            {
                return false;
            }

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

            int lo = 0;
            int hi = seg.Samples.Count - 1;
            int answer = seg.Samples.Count - 1;

            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (seg.Samples[mid].EditedTime >= editedTime)
                {
                    answer = mid;
                    hi = mid - 1;
                }
                else
                {
                    lo = mid + 1;
                }
            }

            int hiIndex = answer;
            int loIndex = Math.Max(0, hiIndex - 1);

            var a = seg.Samples[loIndex];
            var b = seg.Samples[hiIndex];

            var span = (b.EditedTime - a.EditedTime).TotalMilliseconds;
            var t = span <= 0.001
                ? 1.0
                : (editedTime - a.EditedTime).TotalMilliseconds / span;

            t = Math.Clamp(t, 0.0, 1.0);
            point = LerpPoint(a.Point, b.Point, t);
            return true;
        }

        private TimeSpan GetEditedFramePos()
        {
            var sourceFramePos = FramePos ?? TimeSpan.Zero;

            if (_timelineSegments.Count == 0)
            {
                return sourceFramePos;
            }

            return MapSourcePlaybackToEditedTime(sourceFramePos);
        }

        /// <summary>
        /// The time is clamped to zero through the last kept source end. Inside a kept segment it
        /// maps linearly. Inside a skipped gap it returns the previous segment's edited end. For
        /// example, skipping 10–20 s of 60 s gives segments 0–10 mapped to 0–10 and 20–60 mapped to
        /// 10–50. Source 15 s then gives 10 s, and source 30 s gives 20 s.
        /// </summary>
        private TimeSpan MapSourcePlaybackToEditedTime(TimeSpan sourceTime)
        {
            if (_timelineSegments.Count == 0)
            {
                return sourceTime;
            }

            sourceTime = ClampTime(sourceTime, TimeSpan.Zero, GetSourceDuration());

            var first = _timelineSegments[0];
            var last = _timelineSegments[^1];

            if (sourceTime <= first.SourceStart)
            {
                return first.EditedStart;
            }

            if (sourceTime >= last.SourceEnd)
            {
                return last.EditedEnd;
            }

            for (int i = 0; i < _timelineSegments.Count; i++)
            {
                var seg = _timelineSegments[i];

                if (sourceTime >= seg.SourceStart && sourceTime <= seg.SourceEnd)
                {
                    return MapSourceToEditedTime(seg, sourceTime);
                }

                if (sourceTime < seg.SourceStart)
                {
                    return i == 0 ? seg.EditedStart : _timelineSegments[i - 1].EditedEnd;
                }
            }

            return last.EditedEnd;
        }

        /// <summary>
        /// Maps by the fraction of the source span covered, clamped to the segment. Zero-length
        /// spans map to EditedStart.
        /// </summary>
        private static TimeSpan MapSourceToEditedTime(TimelineSegment seg, TimeSpan sourceTime)
        {
            var sourceDuration = seg.SourceEnd - seg.SourceStart;
            var editedDuration = seg.EditedEnd - seg.EditedStart;

            if (sourceDuration <= TimeSpan.Zero || editedDuration <= TimeSpan.Zero)
            {
                return seg.EditedStart;
            }

            var progress = (sourceTime - seg.SourceStart).TotalMilliseconds / sourceDuration.TotalMilliseconds;
            progress = Math.Clamp(progress, 0, 1);

            return seg.EditedStart + TimeSpan.FromMilliseconds(editedDuration.TotalMilliseconds * progress);
        }

        /// <summary>
        /// Prefers the last kept segment's source end, then the last sample time, then zero.
        /// </summary>
        private TimeSpan GetSourceDuration()
        {
            if (_timelineSegments.Count > 0)
            {
                return _timelineSegments[^1].SourceEnd;
            }

            if (_sourceSamples.Count > 0)
            {
                return _sourceSamples[^1].SourceTime;
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// Assumes min is not greater than max.
        /// </summary>
        private static TimeSpan ClampTime(TimeSpan value, TimeSpan min, TimeSpan max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Spherical Mercator on a unit sphere: x is longitude in radians and y = ln(tan(π/4 +
        /// φ/2)). The equator at longitude 0 maps to (0, 0). Clamping to ±85.05112878° keeps y
        /// finite near the poles.
        /// </summary>
        private static Point ProjectMercator(double lat, double lon)
        {
            var clampedLat = Math.Clamp(lat, -85.05112878, 85.05112878);
            var x = lon * Math.PI / 180.0;
            var y = Math.Log(Math.Tan((Math.PI / 4.0) + (clampedLat * Math.PI / 180.0 / 2.0)));
            return new Point(x, y);
        }

        /// <summary>
        /// A moving average over a window of up to 2·radius + 1 points, cut short at the ends, with
        /// the first and last points fixed. Each pass reads the previous pass's list, never the one
        /// being written. With radius 3, point 1 averages points 0 through 4. Lists shorter than 3
        /// come back as plain copies.
        /// </summary>
        private static List<Point> SmoothPoints(IReadOnlyList<Point> points, int radius, int passes)
        {
            if (points == null || points.Count == 0)
            {
                return new List<Point>();
            }

            if (points.Count < 3 || radius <= 0 || passes <= 0)
            {
                return points.ToList();
            }

            var current = points.ToList();

            for (int pass = 0; pass < passes; pass++)
            {
                var next = new List<Point>(current.Count);
                next.Add(current[0]);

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

        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// t is clamped, so the result always lies on segment ab.
        /// </summary>
        private static Point LerpPoint(Point a, Point b, double t)
        {
            t = Math.Clamp(t, 0, 1);
            return new Point(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t);
        }

        /// <summary>
        /// Collects the provider's skips and drops empty or inverted ones. It then adds skips for
        /// the parts outside the start/end range; an inverted range is swapped first. For example,
        /// duration 60 s with range 5–50 s adds skips 0–5 and 50–60. Returns false when there is no
        /// duration provider or the duration is not positive.
        /// </summary>
        private bool TryResolveHostTimeline(out List<SkipRange> skips, out TimeSpan sourceDuration)
        {
            skips = new List<SkipRange>();
            sourceDuration = TimeSpan.Zero;

            if (SourceDurationProvider == null)
            {
                return false;
            }

            sourceDuration = SourceDurationProvider();
            if (sourceDuration <= TimeSpan.Zero)
            {
                return false;
            }

            if (SkipRangesProvider != null)
            {
                foreach (var range in SkipRangesProvider())
                {
                    if (range.End <= range.Start)
                    {
                        continue;
                    }

                    skips.Add(new SkipRange
                    {
                        Start = range.Start,
                        End = range.End
                    });
                }
            }

            var rangeStart = RangeStartProvider?.Invoke() ?? TimeSpan.Zero;
            var rangeEnd = RangeEndProvider?.Invoke() ?? sourceDuration;

            rangeStart = ClampTime(rangeStart, TimeSpan.Zero, sourceDuration);
            rangeEnd = ClampTime(rangeEnd, TimeSpan.Zero, sourceDuration);

            if (rangeEnd < rangeStart)
            {
                var tmp = rangeStart;
                rangeStart = rangeEnd;
                rangeEnd = tmp;
            }

            if (rangeStart > TimeSpan.Zero)
            {
                skips.Add(new SkipRange
                {
                    Start = TimeSpan.Zero,
                    End = rangeStart
                });
            }

            if (rangeEnd < sourceDuration)
            {
                skips.Add(new SkipRange
                {
                    Start = rangeEnd,
                    End = sourceDuration
                });
            }

            skips = NormalizeSkips(skips, sourceDuration);
            return true;
        }

        /// <summary>
        /// Skips are normalized and turned into keeps, and each keep is laid right after the
        /// previous one on the edited clock. For example, keeps 5–10 s and 20–50 s become edited
        /// 0–5 s and 5–35 s.
        /// </summary>
        private static List<TimelineSegment> BuildTimelineSegmentsFromSkips(
            IReadOnlyList<SkipRange> skips,
            TimeSpan sourceDuration)
        {
            var list = new List<TimelineSegment>();

            if (sourceDuration <= TimeSpan.Zero)
            {
                return list;
            }

            var normalizedSkips = NormalizeSkips(skips, sourceDuration);
            var keeps = InvertSkipsToKeeps(normalizedSkips, sourceDuration);

            TimeSpan editedClock = TimeSpan.Zero;

            foreach (var keep in keeps)
            {
                var sourceStart = keep.Start;
                var sourceEnd = keep.End;

                var sourceDurationForSegment = sourceEnd - sourceStart;
                if (sourceDurationForSegment <= TimeSpan.Zero)
                {
                    continue;
                }

                var editedStart = editedClock;
                var editedEnd = editedClock + sourceDurationForSegment;

                list.Add(new TimelineSegment
                {
                    SourceStart = sourceStart,
                    SourceEnd = sourceEnd,
                    EditedStart = editedStart,
                    EditedEnd = editedEnd
                });

                editedClock = editedEnd;
            }

            return list;
        }

        /// <summary>
        /// Skips are clipped to 0 through the duration, empty ones are dropped, and the rest are
        /// sorted by start. Overlapping skips, or skips less than 2 ms apart, are merged. For
        /// example, 0–5 s and 5.001–8 s become 0–8 s, while 0–5 s and 6–8 s stay separate.
        /// </summary>
        private static List<SkipRange> NormalizeSkips(
            IReadOnlyList<SkipRange> skips,
            TimeSpan sourceDuration)
        {
            var normalized = new List<SkipRange>();

            if (sourceDuration <= TimeSpan.Zero || skips == null || skips.Count == 0)
            {
                return normalized;
            }

            var clipped = skips
                .Select(s =>
                {
                    var start = s.Start < TimeSpan.Zero ? TimeSpan.Zero : s.Start;
                    var end = s.End > sourceDuration ? sourceDuration : s.End;
                    if (end < start)
                    {
                        end = start;
                    }

                    return new SkipRange { Start = start, End = end };
                })
                .Where(s => s.End > s.Start)
                .OrderBy(s => s.Start)
                .ToList();

            if (clipped.Count == 0)
            {
                return normalized;
            }

            var mergeEpsilon = TimeSpan.FromMilliseconds(2);
            SkipRange current = clipped[0];

            for (int i = 1; i < clipped.Count; i++)
            {
                var next = clipped[i];

                if (next.Start <= current.End + mergeEpsilon)
                {
                    current = new SkipRange
                    {
                        Start = current.Start,
                        End = next.End > current.End ? next.End : current.End
                    };
                }
                else
                {
                    normalized.Add(current);
                    current = next;
                }
            }

            normalized.Add(current);
            return normalized;
        }

        /// <summary>
        /// Expects sorted, merged skips, and walks a cursor over them to emit the spans between.
        /// For example, duration 60 s with skips 0–5, 10–20 and 50–60 gives keeps 5–10 and 20–50.
        /// </summary>
        private static List<SkipRange> InvertSkipsToKeeps(
            IReadOnlyList<SkipRange> skips,
            TimeSpan sourceDuration)
        {
            var keeps = new List<SkipRange>();

            if (sourceDuration <= TimeSpan.Zero)
            {
                return keeps;
            }

            if (skips == null || skips.Count == 0)
            {
                keeps.Add(new SkipRange
                {
                    Start = TimeSpan.Zero,
                    End = sourceDuration
                });
                return keeps;
            }

            TimeSpan cursor = TimeSpan.Zero;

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
                {
                    cursor = skip.End;
                }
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
        /// Order-sensitive hash over every segment's four tick values. An empty list hashes to 17.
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

        /// <summary>
        /// Compares objects by identity. RuntimeHelpers.GetHashCode ignores any GetHashCode
        /// override.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new();

            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
