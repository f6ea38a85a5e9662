/*
 * Builds one GPX track from each gallery item's telemetry, resampled at the recording's sample
 * times, and saves it only if at least one point results. Each item's telemetry comes from a .gpx
 * file named after its video in the resources folder, parsed with a callback that reads the
 * video's embedded telemetry. Items and spans are paired by index. The return value is the
 * recording time of the first written point, or 0 when none was written.
 */
using Alvilix.MP4Reader;
using JalneTro.Rendering;
using JalneTro.ViewModels;
using System.Globalization;
using System.Xml.Linq;

namespace JalneTro.Helpers;

internal static class RecordingGpsMerger
{
	internal static double Write(IReadOnlyList<GalleryItem> items, RecordingSpan[] spans, string resources, string output)
	{
		var xmlns = (XNamespace)"http://www.topografix.com/GPX/1/1";
		var track = new XElement(xmlns + "trk");
		// Base instant added to each point's recording seconds to stamp its time.
		var unix = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		double? recordingStart = null;
		for (var itemIndex = 0; itemIndex < items.Count; itemIndex++)
		{
			var videoPath = items[itemIndex].VideoFilePath;
			var gpxPath = Path.Combine(resources, Path.GetFileNameWithoutExtension(videoPath) + ".gpx");
			if (!File.Exists(gpxPath))
			{
				continue;
			}

			var gpsSession = new GpxParser(gpxPath, true, () => MP4MetadataReader.ReadEmbeddedTelemetry(videoPath));
			var telemetry = gpsSession.GetTelemetryData().Where(point => point.Time.HasValue).ToArray();
			if (telemetry.Length < 2)
			{
				continue;
			}

			var origin = telemetry[0].Time!.Value;
			// Telemetry times become seconds after the first fix, the same scale that span.GpsTime
			// returns.
			var telemetrySeconds = telemetry.Select(point => (point.Time!.Value - origin).TotalSeconds).ToArray();
			var span = spans[itemIndex];
			var segment = new XElement(xmlns + "trkseg");
			foreach (var time in RecordingComposition.SampleTimes(span, telemetrySeconds))
			{
				var target = span.GpsTime(time);
				// Takes the first fix at or after the target; targets after the last fix or before
				// the first are skipped.
				var next = Array.FindIndex(telemetrySeconds, value => value >= target);
				if (next < 0 || next == 0 && telemetrySeconds[0] > target)
				{
					continue;
				}

				// An exact hit uses the same index for both ends, which gives a zero interval and
				// progress 0.
				var previous = next == 0 || telemetrySeconds[next] == target ? next : next - 1;
				var interval = telemetrySeconds[next] - telemetrySeconds[previous];
				// Gaps longer than 8 seconds are not bridged, so the track shows a break instead
				// of a straight line.
				if (interval > 8)
				{
					continue;
				}

				// With fixes at 10 s and 12 s and a target of 10.5 s, progress is 0.25 and each
				// value lies a quarter of the way along.
				var progress = interval > 0 ? (target - telemetrySeconds[previous]) / interval : 0;
				double Interpolate(double a, double b) => a + (b - a) * progress;
				recordingStart ??= span.Start + time;
				// The interpolated speed is divided by 3.6, the km/h to m/s factor.
				segment.Add(new XElement(xmlns + "trkpt",
					new XAttribute("lat", Interpolate(telemetry[previous].Lat, telemetry[next].Lat).ToString("R", CultureInfo.InvariantCulture)),
					new XAttribute("lon", Interpolate(telemetry[previous].Lon, telemetry[next].Lon).ToString("R", CultureInfo.InvariantCulture)),
					new XElement(xmlns + "ele", Interpolate(telemetry[previous].Alt, telemetry[next].Alt).ToString("R", CultureInfo.InvariantCulture)),
					new XElement(xmlns + "time", unix.AddSeconds(span.Start + time).ToString("O", CultureInfo.InvariantCulture)),
					new XElement(xmlns + "speed", (Interpolate(telemetry[previous].GroundSpeed, telemetry[next].GroundSpeed) / 3.6).ToString("R", CultureInfo.InvariantCulture))));
			}

			if (segment.HasElements)
			{
				track.Add(segment);
			}
		}

		// With no points at all, no file is saved.
		if (track.HasElements)
		{
			new XDocument(new XElement(xmlns + "gpx",
				new XAttribute("version", "1.1"),
				new XAttribute("creator", "JalneTro recordings"),
				track)).Save(output);
		}

		return recordingStart ?? 0;
	}
}
