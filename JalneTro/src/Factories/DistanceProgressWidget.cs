/*
 * Shows how far along the telemetry route the video currently is, as traveled distance against the
 * route total. SetPosition turns the telemetry track into a cached table of video times and
 * distances and looks up or interpolates the current value. Render draws it with the widget's
 * config. In live mode frame events and Render both drive SetPosition; otherwise the caller must
 * call it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Alvilix.Metrics;
using Alvilix.Models;
using JalneTro.Rendering;
using JalneTro.ViewModels;

namespace JalneTro.Factories
{
	public sealed class DistanceProgressWidget : WidgetBase
	{
		public List<WidgetConfig>? Config { get; set; }

		/// <summary>
		/// These three fields identify the track the cached times and distances were built from;
		/// any change in them forces a rebuild.
		/// </summary>
		private object? loadedTrack;
		private int loadedCount;
		private TimeSpan loadedOffset;
		private double[] times = Array.Empty<double>();
		private double?[] distances = Array.Empty<double?>();
		private double total;
		private double? traveled;

		public DistanceProgressWidget(bool subscribeToLiveFrames = true)
			: base(subscribeToLiveFrames)
		{
			Content = PlaceHolder;
			Style = "Glass";
			Unit = "KM";

			if (!SubscribeToLiveFrames)
				return;
			if (App.ViewModel?.MediaElement is not null)
				App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
		}

		/// <summary>
		/// Missing media falls back to position zero, which lands before any sample and yields no
		/// distance.
		/// </summary>
		private void OnFrameRendered(object? sender, EventArgs e) =>
			SetPosition(App.ViewModel?.MediaElement?.FramePosition ?? TimeSpan.Zero);

		public void SetPosition(TimeSpan position, bool invalidate = true)
		{
			var telemetry = TelemetrySource;
			var source = telemetry?.TelemetryData;
			if (source is null || source.Count == 0)
			{
				traveled = null;
				total = 0;
				if (invalidate) InvalidateVisual();
				return;
			}
			// The cache is rebuilt when the list instance, its count or the sync offset changes,
			// since each alters the video time of every sample.
			if (!ReferenceEquals(source, loadedTrack) || source.Count != loadedCount ||
				loadedOffset != telemetry!.EffectiveSyncOffset)
			{
				// Samples without time are dropped, then sorted, and duplicate times keep the
				// later-listed sample, so times ascends strictly as Array.BinarySearch needs.
				var points = source.Where(point => point.Time.HasValue)
					.OrderBy(point => point.Time)
					.GroupBy(point => point.Time)
					.Select(group => group.Last())
					.Select(point => new RouteSample(telemetry!.GetVideoTime(point).TotalSeconds, 0,
						point.Lat, point.Lon)).ToArray();
				times = points.Select(point => point.Time).ToArray();
				distances = WidgetTelemetryBuilder.Build(points).Distance;
				// Total is the last non-null distance, or 0 when none exists.
				total = distances.LastOrDefault(value => value.HasValue) ?? 0;
				loadedTrack = source;
				loadedCount = source.Count;
				loadedOffset = telemetry!.EffectiveSyncOffset;
			}
			traveled = null;
			if (times.Length > 0 && position.TotalSeconds >= times[0])
			{
				var index = Array.BinarySearch(times, position.TotalSeconds);
				// A miss returns the complement of the insertion point, and one less selects the
				// sample just before the position.
				if (index < 0) index = Math.Max(0, ~index - 1);
				traveled = distances[index];
				// Between samples the value is interpolated linearly. With times 10 and 12 and
				// distances 100 and 140, position 11.5 gives 100 + 40 * 1.5 / 2 = 130. Gaps over 8
				// seconds or a missing distance give null. After the last sample the last distance
				// holds.
				if (index + 1 < times.Length && position.TotalSeconds > times[index])
				{
					var span = times[index + 1] - times[index];
					traveled = span <= 8 && distances[index + 1] is { } next && traveled is { } current
						? current + (next - current) * ((position.TotalSeconds - times[index]) / span)
						: null;
				}
			}
			if (invalidate) InvalidateVisual();
		}

		protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
		{
			base.OnAttachedToVisualTree(e);
			if (SubscribeToLiveFrames && App.ViewModel?.MediaElement != null)
			{
				// The constructor may already have subscribed, so removing first keeps a single
				// handler.
				App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
				App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
			}
		}

		protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
		{
			base.OnDetachedFromVisualTree(e);
			if (!SubscribeToLiveFrames)
				return;

			if (App.ViewModel?.MediaElement is not null)
				App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
		}

		public override void Render(DrawingContext context)
		{
			base.Render(context);
			// Passing false avoids requesting another render from inside Render.
			if (SubscribeToLiveFrames)
				SetPosition(App.ViewModel?.MediaElement?.FramePosition ?? TimeSpan.Zero, false);
			var configs = Config ?? App.ViewModel?.WidgetConfigs;
			if (configs is null || _id < 0 || _id >= configs.Count)
				return;
            var config = configs[_id];
			string Choice(string name, string fallback)
			{
				var index = config.PropName.FindIndex(value => string.Equals(value, name, StringComparison.OrdinalIgnoreCase));
				if (index < 0 || index >= config.PropValue.Count) return fallback;
				var parts = config.PropValue[index].Split(',');
				// A value such as "KM,MI,1" selects by its trailing index, giving MI. The index is
				// clamped to the options, and anything unparsable returns the fallback.
				return parts.Length > 1 && int.TryParse(parts[^1], out var choice)
					? parts[Math.Clamp(choice, 0, parts.Length - 2)] : fallback;
			}
			if (!SubscribeToLiveFrames)
			{
				Unit = Choice("UNIT", "KM");
				Style = Choice("Style", "Glass");
			}
			// The third property value is read as the color.
			SharedWidgetDrawing.Draw(context, new("Distance Progress",
				Style is "Segmented" ? "Flat" : Style is "Minimal" ? "Modern" : Style, Unit,
				SharedWidgetDrawing.CssColor(config.PropValue[2]), traveled, 0,
				total, Bounds.Width, Bounds.Height, 100, 260));
		}
	}
}
