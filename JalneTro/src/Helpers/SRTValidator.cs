using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalneTro.Helpers;

/// <summary>
/// Validates SRT subtitle files that carry GPS telemetry.
///
/// Checks performed
/// ─────────────────
///   1. Frame numbering  — sequential integer, no gaps
///   2. Timecodes        — HH:MM:SS,mmm --> HH:MM:SS,mmm with monotonic start times
///   3. GPS coordinates  — "GPS (lon, lat, alt)" or "latitude : N, longitude : N";
///                         values must be geographically plausible
/// </summary>
internal static class SRTValidator
{
	// HH:MM:SS,mmm --> HH:MM:SS,mmm
	private static readonly Regex TimecodeRegex = new(
		@"(\d{2}):(\d{2}):(\d{2}),(\d{3})\s*-->\s*(\d{2}):(\d{2}):(\d{2}),(\d{3})",
		RegexOptions.Compiled);

	// GPS (lon, lat, alt)
	private static readonly Regex GpsParenRegex = new(
		@"GPS\s*\(\s*([-\d.]+)\s*,\s*([-\d.]+)\s*,\s*([-\d.]+)\s*\)",
		RegexOptions.Compiled);

	// latitude : N, longitude : N
	private static readonly Regex LatLabelRegex =
		new(@"latitude\s*:\s*([-\d.]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	/// <summary>
	/// Only the first match of each label is read, so a block with several positions is judged by
	/// its first latitude and first longitude.
	/// </summary>
	private static readonly Regex LonLabelRegex =
		new(@"longitude\s*:\s*([-\d.]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// Returns true if not every block of <paramref name="content"/> is structurally broken
	/// and at least one block carries a plausible GPS position.
	/// Returns false immediately if the content is empty or unparseable.
	/// </summary>
	public static bool IsValid(string? content)
	{
		// Both null and whitespace-only input count as invalid, so callers can pass raw file
		// contents without checking them first.
		if (string.IsNullOrWhiteSpace(content))
			return false;

		// Strip BOM
		content = content.TrimStart('\uFEFF');

		// Split into blocks — blank line(s) are block separators
		var blocks = Regex.Split(
				content.Replace("\r\n", "\n").Replace("\r", "\n").Trim(),
				@"\n\s*\n")
			.Where(b => !string.IsNullOrWhiteSpace(b))
			.ToList();

		// Content that was only a BOM and blank lines reaches this point with no blocks left.
		if (blocks.Count == 0)
			return false;

		// State carried from block to block; a block with an unparseable frame number leaves
		// lastFrameNumber as it was, so the next block is compared with the last good number.
		int? lastFrameNumber    = null;
		TimeSpan? lastStart     = null;
		int sequenceErrors      = 0;
		int structuralErrors    = 0;
		int orderErrors         = 0;
		int gpsBlocks           = 0;
		int gpsErrors           = 0;

		foreach (var block in blocks)
		{
			var lines = block.Split('\n');
			// A lone line cannot hold both a frame number and a timecode; it counts against
			// structure but parsing goes on.
			if (lines.Length < 2)
			{
				structuralErrors++;
				continue;
			}

			// ── 1. Frame number ───────────────────────────────────────────────
			if (int.TryParse(lines[0].Trim(), out var frameNum))
			{
				// Frames 1,2,4 give one sequence error at 4; 4 then becomes the reference, so 5 is
				// accepted.
				if (lastFrameNumber.HasValue && frameNum != lastFrameNumber.Value + 1)
					sequenceErrors++;
				lastFrameNumber = frameNum;
			}
			else
			{
				sequenceErrors++;
			}

			// ── 2. Timecode ───────────────────────────────────────────────────
			var tcMatch = TimecodeRegex.Match(lines[1]);
			// Without a timecode the block is counted as broken and its GPS text is never read.
			if (!tcMatch.Success)
			{
				structuralErrors++;
				continue;
			}

			// Only the start time is used; the end time is matched but not checked against the
			// start.
			var startTime = new TimeSpan(
				0,
				int.Parse(tcMatch.Groups[1].Value),
				int.Parse(tcMatch.Groups[2].Value),
				int.Parse(tcMatch.Groups[3].Value),
				int.Parse(tcMatch.Groups[4].Value));

			// Equal start times are allowed; only a step backwards counts as an order error.
			if (lastStart.HasValue && startTime < lastStart.Value)
				orderErrors++;

			lastStart = startTime;

			// ── 3. GPS tag ────────────────────────────────────────────────────
			// Remaining lines after frame number + timecode
			var coordLine = lines.Length > 2 ? string.Join(" ", lines.Skip(2)) : string.Empty;

			double? lat = null;
			double? lon = null;

			// Try (lon, lat, alt) first
			var parenMatch = GpsParenRegex.Match(coordLine);
			// When the parenthesised form is present, the labelled form in the same block is
			// ignored even if the tuple fails to parse.
			if (parenMatch.Success)
			{
				if (double.TryParse(parenMatch.Groups[1].Value,
						System.Globalization.NumberStyles.Float,
						System.Globalization.CultureInfo.InvariantCulture, out var a))
					lon = a;
				if (double.TryParse(parenMatch.Groups[2].Value,
						System.Globalization.NumberStyles.Float,
						System.Globalization.CultureInfo.InvariantCulture, out var b))
					lat = b;
			}
			else
			{
				// Fall back to "latitude : N, longitude : N"
				var latMatch = LatLabelRegex.Match(coordLine);
				var lonMatch = LonLabelRegex.Match(coordLine);

				if (latMatch.Success &&
					double.TryParse(latMatch.Groups[1].Value,
						System.Globalization.NumberStyles.Float,
						System.Globalization.CultureInfo.InvariantCulture, out var la))
					lat = la;
				if (lonMatch.Success &&
					double.TryParse(lonMatch.Groups[1].Value,
						System.Globalization.NumberStyles.Float,
						System.Globalization.CultureInfo.InvariantCulture, out var lo))
					lon = lo;
			}

			// A block with only one of the two coordinates is not counted as a GPS block at all.
			if (lat.HasValue && lon.HasValue)
			{
				gpsBlocks++;

				// Valid lat: -90 to 90; valid lon: -180 to 180
				// Null island 0,0 on the map (Gulf of Guinea) is technically in range but
				// almost certainly a missing-GPS placeholder — flag as error too
				bool outOfRange =
					lat.Value < -90 || lat.Value > 90 ||
					lon.Value < -180 || lon.Value > 180;

				// Both values must be within 0.0001 degrees of zero; a point on the equator or the
				// prime meridian alone passes.
				bool isNullBall =
					Math.Abs(lat.Value) < 0.0001 &&
					Math.Abs(lon.Value) < 0.0001;

				if (outOfRange || isNullBall)
					gpsErrors++;
			}
		}

		// A valid SRT needs at least one structurally sound block and at least one good GPS block
		bool structurallySound = structuralErrors < blocks.Count;
		// Sequence and order errors are counted but never affect the result; one plausible GPS
		// block among many bad ones is enough.
		bool hasGps = gpsBlocks > 0 && gpsErrors < gpsBlocks;

		return structurallySound && hasGps;
	}
}
