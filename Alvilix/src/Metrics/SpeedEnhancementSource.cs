/*
 * Captures each input's full path, size and UTC write ticks, plus the offset, so record equality
 * can tell whether a cached estimate matches these exact inputs.
 */
namespace Alvilix.Metrics;

/// <summary>
/// Coordinates under which the estimated speed cache was computed.
/// </summary>
public sealed record SpeedEnhancementSource(
	string VideoPath,
	string GpsPath,
	long VideoBytes,
	long VideoWriteTicks,
	long GpsBytes,
	long GpsWriteTicks,
	double Offset)
{
	/// <summary>
	/// The cache file sits beside the GPS file, e.g. ride.gpx gives ride.gpx.estimated-speed.json.
	/// </summary>
	internal string CachePath => GpsPath + ".estimated-speed.json";

	internal static SpeedEnhancementSource? Read(string videoPath, string gpsPath, double offset)
	{
		if (string.IsNullOrWhiteSpace(videoPath) || string.IsNullOrWhiteSpace(gpsPath))
		{
			return null;
		}

		var video = new FileInfo(videoPath);
		var gps = new FileInfo(gpsPath);
		// Either file missing yields null instead of a FileInfo exception.
		if (!video.Exists || !gps.Exists)
		{
			return null;
		}

		return new SpeedEnhancementSource(
			video.FullName,
			gps.FullName,
			video.Length,
			video.LastWriteTimeUtc.Ticks,
			gps.Length,
			gps.LastWriteTimeUtc.Ticks,
			offset);
	}
}
