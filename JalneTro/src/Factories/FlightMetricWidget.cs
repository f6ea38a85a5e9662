/*
 * Draws one flight metric chosen by kind. Grade comes from the telemetry track, while vertical
 * speed and the horizon pitch and roll come from an SRT flight log found beside the video.
 * SetPosition finds the sample for a video position and stores value and roll, and Render reads
 * them when drawing. In live mode Render calls SetPosition on each frame; otherwise the caller
 * sets the position first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Alvilix.Metrics;
using Alvilix.Models;
using JalneTro.Rendering;
using JalneTro.ViewModels;

namespace JalneTro.Factories
{
	public sealed class FlightMetricWidget : WidgetBase
	{
		private readonly string kind;
		public List<WidgetConfig>? Config { get; init; }
		/// <summary>
		/// Cache key and tables for the grade lookup. They are rebuilt when the track instance, its
		/// count or its sync offset changes.
		/// </summary>
		private object? gradeTrack;
		private int gradeCount;
		private TimeSpan gradeOffset;
		private double[] gradeTimes = Array.Empty<double>();
		private double?[] grades = Array.Empty<double?>();
		/// <summary>
		/// Which flight log is loaded and when it was last checked on disk, so the file is reread
		/// only when it changes.
		/// </summary>
		private string? currentVideo, dronePath;
		private DateTime droneModified;
		private long nextFileCheck;
		private DroneSample[] flight = Array.Empty<DroneSample>();
		private double? value, roll;

		public FlightMetricWidget(string kind, bool live = true) : base(live)
		{
			this.kind = kind;
			Content = PlaceHolder;
			Style = "Glass";
			// Default unit per kind; Render may replace it from the config.
			Unit = kind == "Vertical Speed" ? "M/S" : kind == "Horizon" ? "DEG" : "%";
		}

		protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
		{
			base.OnAttachedToVisualTree(e);

			if (!SubscribeToLiveFrames)
				return;

			if (App.ViewModel?.MediaElement is not null)
				App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
		}

		protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
		{
			if (SubscribeToLiveFrames && App.ViewModel?.MediaElement is not null)
				App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;

			base.OnDetachedFromVisualTree(e);
		}

		/// <summary>
		/// Only repaints; Render itself reads the new frame position.
		/// </summary>
		private void OnFrameRendered(object? sender, EventArgs e) => InvalidateVisual();

		internal static string ImportedTrack(string directory, string videoPath) =>
			Path.Combine(directory, Path.GetFileNameWithoutExtension(videoPath) + ".flight.srt");

		/// <summary>
		/// An imported track wins. For directory D and video clip.mp4, D/clip.flight.srt is used if
		/// it exists, otherwise the video path with an .srt extension.
		/// </summary>
		private static string FlightPath(string directory, string videoPath)
		{
			var imported = string.IsNullOrEmpty(directory) ? null : ImportedTrack(directory, videoPath);
			return File.Exists(imported) ? imported! : Path.ChangeExtension(videoPath, ".srt");
		}

		/// <summary>
		/// A missing file, a null result or an I/O, argument or access error all give an empty
		/// array. Other exceptions propagate.
		/// </summary>
		private static DroneSample[] ReadFlight(string source)
		{
			try
			{
				return File.Exists(source) ? DroneSrt.Read(source) ?? Array.Empty<DroneSample>()
					: Array.Empty<DroneSample>();
			}
			catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
			{
				return Array.Empty<DroneSample>();
			}
		}

		internal static bool CanAdd(string type, string directory, string videoPath)
		{
			// Types other than these two can always be added. These two need a log with at least
			// two samples carrying their fields.
			if (type is not "VerticalSpeed" and not "Horizon")
				return true;
			if (string.IsNullOrEmpty(videoPath))
				return false;
			var flight = ReadFlight(FlightPath(directory, videoPath));
			return type == "VerticalSpeed"
				? flight.Count(point => point.VerticalSpeed is not null) >= 2
				: flight.Count(point => point.AircraftPitch is not null && point.AircraftRoll is not null) >= 2;
		}

		public void SetPosition(TimeSpan position, string directory, string videoPath)
		{
			var totalSeconds = position.TotalSeconds;
			var index = 0;
			// Both are cleared first, so any early return leaves no reading.
			value = null;
			roll = null;
			if (kind == "Grade")
			{
				var telemetry = TelemetrySource;
				var source = telemetry?.TelemetryData;
				if (source is null || source.Count == 0) return;
				if (!ReferenceEquals(source, gradeTrack) || source.Count != gradeCount ||
					gradeOffset != telemetry!.EffectiveSyncOffset)
				{
					var samples = source.Where(point => point.Time.HasValue).OrderBy(point => point.Time)
						.Select(point => new GradeSample(telemetry!.GetVideoTime(point).TotalSeconds, point.Alt,
							point.HasElevation ? point.Lat : null,
							point.HasElevation ? point.Lon : null)).ToArray();
					gradeTimes = samples.Select(point => point.Time).ToArray();
					grades = GradeTelemetry.Calculate(samples);
					gradeTrack = source;
					gradeCount = source.Count;
					gradeOffset = telemetry!.EffectiveSyncOffset;
				}
				var match = Array.BinarySearch(gradeTimes, totalSeconds);
				// Takes the sample at or just before the position. A value is kept only within the
				// track and at most 8 seconds after that sample, and a position before the first
				// sample yields -1.
				if (match < 0) match = ~match - 1;
				if (match >= 0 && totalSeconds <= gradeTimes[^1] && totalSeconds - gradeTimes[match] <= 8)
					value = grades[match];
				return;
			}
			if (string.IsNullOrEmpty(videoPath))
				return;
			// Disk is checked when the video changes or at most once a second, and the log is
			// reread only if the path or write time differs.
			if (videoPath != currentVideo || Environment.TickCount64 >= nextFileCheck)
			{
				currentVideo = videoPath;
				nextFileCheck = Environment.TickCount64 + 1000;
				var source = FlightPath(directory, videoPath);
				var modified = File.GetLastWriteTimeUtc(source);
				if (source != dronePath || modified != droneModified)
				{
					dronePath = source;
					droneModified = modified;
					flight = ReadFlight(source);
				}
			}
			var count = flight.Length;
			// Upper-bound search for the first sample later than the position, assuming the log is
			// sorted by time. With times 0, 1 and 2 and position 1.4, index ends at 2 and the
			// sample at 1 is used.
			while (index < count)
			{
				var middle = (index + count) / 2;
				if (flight[middle].Time <= totalSeconds) index = middle + 1; else count = middle;
			}
			// No reading before the first sample, past the last, or more than 1 second after the
			// chosen sample.
			if (index == 0 || totalSeconds > flight[^1].Time || totalSeconds - flight[index - 1].Time > 1)
				return;
			var sample = flight[index - 1];
			if (kind == "Horizon")
			{
				// Roll must be present; pitch is taken as-is and may still be null.
				if (sample.AircraftRoll is not null)
				{
					value = sample.AircraftPitch;
					roll = sample.AircraftRoll;
				}
			}
			else value = sample.VerticalSpeed;
		}

		public override void Render(DrawingContext context)
		{
			base.Render(context);
			var configs = Config ?? App.ViewModel?.WidgetConfigs;
			if (configs is null || _id < 0 || _id >= configs.Count) return;
			if (SubscribeToLiveFrames)
			{
				var model = App.ViewModel;
				SetPosition(model?.MediaElement?.FramePosition ?? TimeSpan.Zero, model?.ResxDir ?? string.Empty,
					model?.SelectedGalleryItem?.VideoFilePath ?? string.Empty);
			}
			var config = configs[_id];
			string Property(string name, string fallback)
			{
				var index = config.PropName.FindIndex(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
				if (index < 0 || index >= config.PropValue.Count) return fallback;
				var parts = config.PropValue[index].Split(',');
				// Unlike the distance widget's helper, a value without a valid trailing index
				// returns its first part, so plain values such as colors pass through. The
				// fallback applies only when the property is absent.
				return parts.Length > 1 && int.TryParse(parts[^1], out var choice)
					? parts[Math.Clamp(choice, 0, parts.Length - 2)] : parts[0];
			}
			// Non-grade metrics draw nothing without a reading, while Grade draws even when the
			// value is null.
			if (kind != "Grade" && value is null) return;
			var unit = Property("UNIT", Unit);
			SharedWidgetDrawing.Draw(context, new(kind, Property("Style", Style), unit,
				SharedWidgetDrawing.CssColor(Property("ForeColor", "#FF86B8FF")), value, 0,
				100, Bounds.Width, Bounds.Height, 100, 260, Roll: roll));
		}
	}
}
