/*
 * Renders each widget offscreen into a bitmap that is cached per widget index, and works out each
 * widget's animation state for the current frame. RenderControl keeps one RenderEntry per id and
 * rebuilds it when the config list instance, the pixel size or the logical size changes. Passing a
 * different list clears every entry. Before each call the caller sets FramePos, TimelinePos, the
 * timer fields, ResxDir and VideoFilePath, and UpdateControl pushes these into the control before
 * it is drawn. EvaluateAnimation builds a skip-aware timeline lazily, keys it by resource
 * directory and video path, and Clear resets it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Alvilix.Metrics;
using Alvilix.Models;
using JalneTro.Factories;
using JalneTro.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneTro.Exporter;

/// <summary>
/// Renders Avalonia controls to Avalonia.Media.Imaging.WriteableBitmaps for video export,
/// using an offscreen RenderTargetBitmap.
/// </summary>
public sealed class Renderer : IDisposable
{
	/// <summary>
	/// Holds the render state for each widget index. Each entry owns its bitmaps and is disposed
	/// when it is replaced or cleared.
	/// </summary>
	private readonly Dictionary<int, RenderEntry> _entries = new();
	/// <summary>
	/// The list the cached entries were built from. It is compared by reference, so changes made
	/// inside the same list instance do not trigger a rebuild.
	/// </summary>
	private List<WidgetConfig>? _activeConfig;
	/// <summary>
	/// The timeline is cached together with the key it was built for, so a rebuild happens only
	/// when the paths change or Clear runs.
	/// </summary>
	private SpeedChartTimeline? animationTimeline;
	private string? animationTimelineKey;

	internal Telemetry? ExportTelemetry { get; set; }

	public TimeSpan FramePos { get; set; }
	public TimeSpan TimelinePos { get; set; }
	internal TimeSpan TimerElapsed { get; set; }
	internal TimeSpan TimerDuration { get; set; }
	internal bool FinalTimerFrame { get; set; }
	public string? ResxDir { get; set; }
	public string? VideoFilePath { get; set; }

	public WidgetAnimationState EvaluateAnimation(WidgetConfig config)
	{
		// Hidden widgets return early, before any timeline is loaded.
		if (!config.IsVisibleAt(TimelinePos.TotalSeconds))
			return new WidgetAnimationState(0, 1, 0, 0);

		WidgetAnimation animation = Factories.WidgetBase.AnimationSettings(config);
		if (!animation.Enabled)
			return new WidgetAnimationState(1, 1, 0, 0);

		// Changing either path changes this key and forces a new timeline. A null path is
		// interpolated as empty text.
		string timelineKey = $"{ResxDir}|{VideoFilePath}";
		if (animationTimeline is null || animationTimelineKey != timelineKey)
		{
			var loader = new SegmentsLoader(ResxDir, VideoFilePath);
			var skipSegments = loader.GetTimelineSkipSegments(out TimeSpan timelineDuration);
			// If the loader reports no positive duration, the video duration is taken from the
			// export telemetry, or from the shared instance when none is set.
			if (timelineDuration <= TimeSpan.Zero)
				timelineDuration = (ExportTelemetry ?? Telemetry.Instance).VideoDuration;

			// Only the duration and the skip segments, converted to seconds, shape this timeline.
			// The other request arguments are empty or zero.
			animationTimeline = SpeedChartTimeline.Build(new SpeedChartRequest(
				[],
				0,
				timelineDuration.TotalSeconds,
				0,
				skipSegments.Select(skip => new SpeedChartSpan(
					skip.Start.TotalSeconds,
					skip.End.TotalSeconds)).ToArray()));
			animationTimelineKey = timelineKey;
		}

		// PositionAt's result is scaled by Duration to turn the frame position into a source time
		// in seconds.
		double sourceTime = animationTimeline.PositionAt(FramePos.TotalSeconds) * animationTimeline.Duration;
		// Picks the first range that contains the timeline position, treating each range as
		// half-open: Start is included and End is not.
		WidgetTimeRange? visibilityRange = config.VisibilityRanges?
			.FirstOrDefault(range => TimelinePos.TotalSeconds >= range.Start && TimelinePos.TotalSeconds < range.End);
		// Any visibility setting, even one with no range matching now, makes the animation clock
		// run on the timeline position instead of the skip-aware source time.
		bool hasVisibilityRange = config.VisibilityRanges is not null ||
			config.VisibleFromSeconds.HasValue ||
			config.VisibleUntilSeconds.HasValue;
		// The window bounds fall back in order: the matched range, then VisibleFrom/VisibleUntil,
		// then 0 and the timeline duration.
		return WidgetAnimationEvaluator.Evaluate(new WidgetAnimationRequest(
			animation,
			hasVisibilityRange ? TimelinePos.TotalSeconds : sourceTime,
			visibilityRange?.Start ?? config.VisibleFromSeconds ?? 0,
			visibilityRange?.End ?? config.VisibleUntilSeconds ?? animationTimeline.Duration));
	}

	/// <summary>
	/// Renders the given widget control at the supplied logical size, returning a
	/// WriteableBitmap that can be copied back to managed memory or written into the encoder.
	/// </summary>
	public WriteableBitmap RenderControl(double width, double height, int id, List<WidgetConfig> config, double rasterScale = 1)
	{
		// A new list instance invalidates every cached entry, because each control holds a
		// reference to the list it was created with.
		if (!ReferenceEquals(_activeConfig, config))
		{
			Clear();
			_activeConfig = config;
		}

		// A non-finite or non-positive scale becomes 1. For example, width 200.4 at scale 1.5
		// gives 300.6, which rounds to 301 pixels. A width of 0 still yields 1 pixel.
		rasterScale = double.IsFinite(rasterScale) && rasterScale > 0 ? rasterScale : 1;
		var pixelSize = new PixelSize(
			Math.Max(1, (int)Math.Round(width * rasterScale)),
			Math.Max(1, (int)Math.Round(height * rasterScale)));
		// Logical size is compared as well as pixel size, because the same pixel size can come
		// from different width and scale pairs.
		bool isNewControl =
			!_entries.TryGetValue(id, out RenderEntry? entry) ||
			entry.PixelSize != pixelSize ||
			entry.LogicalWidth != width ||
			entry.LogicalHeight != height;
		if (isNewControl)
		{
			// entry is null here when the id was not cached yet.
			entry?.Dispose();
			entry = CreateEntry(id, config, width, height, rasterScale, pixelSize);
			_entries[id] = entry;
		}

		// Values are pushed before invalidation so that this frame draws the current data. entry
		// is non-null on both branches.
		UpdateControl(entry!.Control, isNewControl);
		entry.Control.InvalidateVisual();
		entry.Root.InvalidateVisual();
		// The root is drawn into the render target, then its pixels are copied into the output
		// bitmap while that bitmap is locked.
		entry.Target.Render(entry.Root);

		using (ILockedFramebuffer framebuffer = entry.Output.Lock())
			entry.Target.CopyPixels(framebuffer);

		// The returned bitmap belongs to the cache. It is overwritten by the next render of the
		// same id and disposed when the entry is replaced or cleared.
		return entry.Output;
	}

	private RenderEntry CreateEntry(int id, List<WidgetConfig> config, double width, double height, double scale, PixelSize pixelSize)
	{
		// Controls and render targets cannot be created without a running Avalonia application.
		if (Application.Current is null)
			throw new InvalidOperationException("Avalonia Application must be initialized before rendering.");

		Control control = CreateControl(id, config, width, height);
		control.UseLayoutRounding = true;
		RenderOptions.SetTextRenderingMode(control, TextRenderingMode.Antialias);

		var root = new Panel
		{
			Width = width,
			Height = height,
			Background = Brushes.Transparent
		};
		root.Children.Add(control);

		var availableSize = new Size(width, height);
		// Layout is measured and arranged only when the entry is created. Later frames only
		// invalidate visuals.
		root.Measure(availableSize);
		root.Arrange(new Rect(0, 0, width, height));

		// DPI scales with the raster scale. For example, scale 2 gives 192 DPI, so one logical
		// unit maps to two pixels.
		var dpi = new Vector(96 * scale, 96 * scale);
		var target = new RenderTargetBitmap(pixelSize, dpi);
		// The output uses premultiplied BGRA and has the same pixel size and DPI as the render
		// target, so CopyPixels fills it one to one.
		var output = new WriteableBitmap(
			pixelSize,
			dpi,
			PixelFormat.Bgra8888,
			AlphaFormat.Premul);
		return new RenderEntry
		{
			Control = control,
			Root = root,
			Target = target,
			Output = output,
			PixelSize = pixelSize,
			LogicalWidth = width,
			LogicalHeight = height
		};
	}

	private Control CreateControl(int id, List<WidgetConfig> widgetConfig, double width, double height)
	{
		// id indexes the list directly, so an id outside the list throws. An unknown type yields
		// an empty control that renders as transparent.
		switch (widgetConfig[id].Type)
		{
			case "Text":
				var text = new TextWidget(false) { _id = id, Config = widgetConfig, Width = width, Height = height };
				return text;

			case "Speedometer":
				var speedometer = new Speedometer(false) { _id = id, Config = widgetConfig, Width = width, Height = height };
				return speedometer;

			case "GPSPath":
				var gpsPath = new GPSPath(false) { _id = id, Config = widgetConfig, Width = width, Height = height };
				return gpsPath;

			case "Altimeter":
				var altimeter = new Altimeter(false) { _id = id, Config = widgetConfig, Width = width, Height = height };
				return altimeter;

			case "SpeedChart":
				var speedChart = new SpeedChart(false) { _id = id, Config = widgetConfig, Width = width, Height = height };
				return speedChart;

			case "Speed_Digital":
				var speedDigital = new SpeedDigital(false) { _id = id, Config = widgetConfig, Width = width, Height = height };
				return speedDigital;

			case "Total_Distance":
				var totalDistance = new TotalDistance(false) { _id = id, Config = widgetConfig, Width = width, Height = height };
				return totalDistance;

			case "Elevation_Digital":
				var elevationDigital = new ElevationDigital(false) { _id = id, Config = widgetConfig, Width = width, Height = height };
				return elevationDigital;

			case "Image":
				var image = new ImageWidget(false) { _id = id, Config = widgetConfig, Width = width, Height = height };
				return image;

			case "DistanceProgress":
				var distanceProgress = new DistanceProgressWidget(false) { _id = id, Config = widgetConfig, Width = width, Height = height };
				return distanceProgress;

			case "Horizon":
			case "VerticalSpeed":
			case "Grade":
				// All three types share one widget class. VerticalSpeed is passed with a space,
				// and the other two are passed by their type name.
				var flightMetric = new FlightMetricWidget(widgetConfig[id].Type == "VerticalSpeed" ? "Vertical Speed" : widgetConfig[id].Type, false)
				{
					_id = id,
					Config = widgetConfig,
					Width = width,
					Height = height
				};
				return flightMetric;
			case "Timer":
				var timer = new TimerWidget(false) { _id = id, Config = widgetConfig, Width = width, Height = height };
				return timer;

			case "Compass":
				var compass = new CompassWidget(false) { _id = id, Config = widgetConfig, Width = width, Height = height };
				return compass;

			default:
				return new Control { Width = width, Height = height };
		}
	}

	private void UpdateControl(Control control, bool isNewControl)
	{
		// Every widget derived from WidgetBase receives the export telemetry before its values are
		// set.
		if (control is WidgetBase timedWidget)
			timedWidget.ExportTelemetry = ExportTelemetry;

		switch (control)
		{
			case Speedometer speedometer:
				speedometer.SetValues(true);
				break;

			case GPSPath gpsPath:
				gpsPath.FramePos = FramePos;
				gpsPath.ResourceLocation = ResxDir;
				gpsPath.VideoFilePath = VideoFilePath;
				// GPSPath recomputes its values only when the control is created, while its
				// position and paths are refreshed on every frame.
				if (isNewControl)
					gpsPath.SetValues();
				break;

			case Altimeter altimeter:
				altimeter.SetValues(true);
				break;

			case SpeedChart speedChart:
				speedChart.FramePos = FramePos;
				speedChart.ResourceLocation = ResxDir;
				speedChart.VideoFilePath = VideoFilePath;
				speedChart.SetValues(true);
				break;

			case SpeedDigital speedDigital:
				speedDigital.SetValues(true);
				break;

			case TotalDistance totalDistance:
				totalDistance.SetValues(true);
				break;

			case ElevationDigital elevationDigital:
				elevationDigital.SetValues(true);
				break;

			case DistanceProgressWidget distanceProgress:
				distanceProgress.SetPosition(FramePos, true);
				break;

			case FlightMetricWidget flightMetric:
				flightMetric.SetPosition(FramePos, ResxDir, VideoFilePath);
				break;

			case ImageWidget image:
				// Image and text widgets follow TimelinePos, whereas the data widgets above follow
				// FramePos.
				image.SetFramePosition(TimelinePos);
				break;

			case TextWidget text:
				text.SetFramePosition(TimelinePos);
				break;

			case TimerWidget timer:
				timer.SetElapsed(TimerElapsed, TimerDuration, FinalTimerFrame);
				break;

			case CompassWidget compass:
				compass.SetValues(true);
				break;
			default:
				break;
		}
	}

	public void Clear()
	{
		// Every entry is disposed before the dictionary is emptied, so no bitmaps are left
		// undisposed.
		foreach (RenderEntry entry in _entries.Values)
			entry.Dispose();

		_entries.Clear();
		_activeConfig = null;
		animationTimeline = null;
		animationTimelineKey = null;
	}

	public void Dispose() => Clear();

	private sealed class RenderEntry : IDisposable
	{
		public required Control Control { get; init; }
		public required Panel Root { get; init; }
		public required RenderTargetBitmap Target { get; init; }
		public required WriteableBitmap Output { get; init; }
		public required PixelSize PixelSize { get; init; }
		public required double LogicalWidth { get; init; }
		public required double LogicalHeight { get; init; }

		public void Dispose()
		{
			// Detaches the control from the root panel and disposes both bitmaps. The control
			// itself is not disposed.
			Root.Children.Clear();
			Target.Dispose();
			Output.Dispose();
		}
	}
}
