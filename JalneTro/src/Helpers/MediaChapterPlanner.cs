/*
 * Orders media file paths, picks a free output name and decides whether the files are chapters of
 * one camera recording. Order turns every path into a full path, drops blank entries and
 * case-insensitive duplicates, and then sorts by file name. The sort first tries the camera
 * chapter name patterns, comparing recording number and then chapter number. Otherwise it compares
 * text and digit runs in natural order. TryGetRecordingSessionKey reduces a recognised name to its
 * recording number, and both the validation and the merge decision compare those keys.
 * GetAvailableOutputPath expects the already ordered list, because the first entry supplies the
 * output name.
 */
using System.Text.RegularExpressions;

namespace JalneTro.Helpers;

internal static class MediaChapterPlanner
{
	/// <summary>
	/// Finds each run of decimal digits so that the natural comparer can compare numbers by value
	/// rather than character by character.
	/// </summary>
	private static readonly Regex NumberPattern = new(@"\d+", RegexOptions.Compiled);
	/// <summary>
	/// A fixed prefix with no chapter group, or "GP" plus a two-digit chapter, followed by a
	/// four-digit recording number; for example "GP020123" is chapter 2 of recording 0123.
	/// </summary>
	private static readonly Regex LegacyGoProPattern = new(
		@"^(?:GOPR|GP(?<chapter>\d{2}))(?<recording>\d{4})$",
		RegexOptions.Compiled | RegexOptions.IgnoreCase);
	/// <summary>
	/// "GX" or "GH" plus a two-digit chapter and a four-digit recording, so "GX030045" is chapter 3
	/// of recording 0045.
	/// </summary>
	private static readonly Regex ModernGoProPattern = new(
		@"^G[XH](?<chapter>\d{2})(?<recording>\d{4})$",
		RegexOptions.Compiled | RegexOptions.IgnoreCase);

	public static IReadOnlyList<string> Order(IEnumerable<string> paths)
	{
		ArgumentNullException.ThrowIfNull(paths);

		// Full paths make relative and absolute spellings of one file collapse under Distinct, and
		// sorting by file name alone keeps the folder from affecting the order.
		return paths
			.Where(path => !string.IsNullOrWhiteSpace(path))
			.Select(Path.GetFullPath)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(path => Path.GetFileName(path), NaturalStringComparer.Instance)
			.ToList();
	}

	/// <summary>
	/// Builds "&lt;first name&gt;_merged.mp4" in outputDirectory or the first file's folder, then
	/// counts up from 2 while the name exists; if "GX010123_merged.mp4" exists, the result is
	/// "GX010123_merged_2.mp4".
	/// </summary>
	public static string GetAvailableOutputPath(IReadOnlyList<string> orderedPaths, string? outputDirectory = null)
	{
		ArgumentNullException.ThrowIfNull(orderedPaths);
		if (orderedPaths.Count == 0)
		{
			throw new ArgumentException("At least one media file is required.", nameof(orderedPaths));
		}

		// GetDirectoryName yields null for a root path, which is why a null here throws instead of
		// combining with nothing.
		var directory = outputDirectory
			?? Path.GetDirectoryName(orderedPaths[0])
			?? throw new InvalidOperationException("The first media file has no parent directory.");
		var baseName = Path.GetFileNameWithoutExtension(orderedPaths[0]) + "_merged";
		var candidate = Path.Combine(directory, baseName + ".mp4");

		for (var index = 2; File.Exists(candidate); index++)
		{
			candidate = Path.Combine(directory, $"{baseName}_{index}.mp4");
		}

		return candidate;
	}

	/// <summary>
	/// Passes when no name is recognised, or when every name is recognised with one shared key. It
	/// throws when two keys differ, or when recognised and unrecognised names are mixed, e.g.
	/// "GX010123" with "holiday.mp4".
	/// </summary>
	public static void ValidateSingleRecordingSession(IReadOnlyList<string> orderedPaths)
	{
		ArgumentNullException.ThrowIfNull(orderedPaths);

		var sessionKeys = orderedPaths.Select(TryGetRecordingSessionKey).ToList();
		var differentSessions = sessionKeys
			.Where(key => key is not null)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

		if (differentSessions.Count == 0)
		{
			return;
		}

		if (differentSessions.Count == 1 && sessionKeys.All(key => key is not null))
		{
			return;
		}

		throw new InvalidOperationException(
			"The selected files appear to contain chapters from different recordings. Select the chapters for one recording at a time.");
	}

	/// <summary>
	/// True only for two or more files that are all recognised and share one key; unlike the
	/// validation, unrecognised names give false rather than an error.
	/// </summary>
	public static bool ShouldMergeAsChapters(IReadOnlyList<string> orderedPaths)
	{
		if (orderedPaths.Count < 2)
		{
			return false;
		}

		var sessionKeys = orderedPaths.Select(TryGetRecordingSessionKey).ToList();
		return sessionKeys.All(key => key is not null)
			&& sessionKeys.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;
	}

	internal static string? TryGetRecordingSessionKey(string path)
	{
		var fileName = Path.GetFileNameWithoutExtension(path);
		var match = LegacyGoProPattern.Match(fileName);
		if (!match.Success)
		{
			match = ModernGoProPattern.Match(fileName);
		}

		// The chapter number is left out so that every chapter of one recording shares a key, and
		// legacy and modern names with the same four digits also match.
		return match.Success
			? "gopro:" + match.Groups["recording"].Value
			: null;
	}

	/// <summary>
	/// Compares names with camera chapter rules first and a digit-aware ordering otherwise; a null
	/// name sorts before any string.
	/// </summary>
	private sealed class NaturalStringComparer : IComparer<string?>
	{
		public static NaturalStringComparer Instance { get; } = new();

		public int Compare(string? left, string? right)
		{
			if (ReferenceEquals(left, right))
			{
				return 0;
			}
			if (left is null)
			{
				return -1;
			}
			if (right is null)
			{
				return 1;
			}

			var cameraChapterComparison = CompareCameraChapterNames(left, right);
			if (cameraChapterComparison is not null)
			{
				return cameraChapterComparison.Value;
			}

			var leftMatches = NumberPattern.Matches(left);
			var rightMatches = NumberPattern.Matches(right);
			var leftIndex = 0;
			var rightIndex = 0;

			// Walks the digit runs in pairs, comparing the text before each run case-insensitively
			// and then the run's numeric value, stopping at the first difference.
			for (var pairIndex = 0; pairIndex < Math.Min(leftMatches.Count, rightMatches.Count); pairIndex++)
			{
				var leftMatch = leftMatches[pairIndex];
				var rightMatch = rightMatches[pairIndex];
				var textComparison = string.Compare(
					left[leftIndex..leftMatch.Index],
					right[rightIndex..rightMatch.Index],
					StringComparison.OrdinalIgnoreCase);
				if (textComparison != 0)
				{
					return textComparison;
				}

				// Leading zeros are stripped, and a shorter digit string means a smaller number,
				// so "007" against "12" compares "7" with "12" and gives less; this works for
				// numbers of any length without parsing.
				var leftNumber = leftMatch.Value.TrimStart('0');
				var rightNumber = rightMatch.Value.TrimStart('0');
				leftNumber = leftNumber.Length == 0 ? "0" : leftNumber;
				rightNumber = rightNumber.Length == 0 ? "0" : rightNumber;

				var lengthComparison = leftNumber.Length.CompareTo(rightNumber.Length);
				if (lengthComparison != 0)
				{
					return lengthComparison;
				}

				var numberComparison = string.Compare(leftNumber, rightNumber, StringComparison.Ordinal);
				if (numberComparison != 0)
				{
					return numberComparison;
				}

				// Moves past the matched runs so that the next pair compares only the text between
				// numbers.
				leftIndex = leftMatch.Index + leftMatch.Length;
				rightIndex = rightMatch.Index + rightMatch.Length;
			}

			// Once one name runs out of digit runs, the remaining tails decide,
			// case-insensitively.
			return string.Compare(left[leftIndex..], right[rightIndex..], StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Tries the legacy pattern on both names, then the modern pattern on both if either
		/// failed. A legacy name paired with a modern one returns null and falls back to the
		/// general ordering.
		/// </summary>
		private static int? CompareCameraChapterNames(string left, string right)
		{
			var leftMatch = LegacyGoProPattern.Match(Path.GetFileNameWithoutExtension(left));
			var rightMatch = LegacyGoProPattern.Match(Path.GetFileNameWithoutExtension(right));
			if (!leftMatch.Success || !rightMatch.Success)
			{
				leftMatch = ModernGoProPattern.Match(Path.GetFileNameWithoutExtension(left));
				rightMatch = ModernGoProPattern.Match(Path.GetFileNameWithoutExtension(right));
			}

			if (!leftMatch.Success || !rightMatch.Success)
			{
				return null;
			}

			var recordingComparison = string.Compare(
				leftMatch.Groups["recording"].Value,
				rightMatch.Groups["recording"].Value,
				StringComparison.Ordinal);
			if (recordingComparison != 0)
			{
				return recordingComparison;
			}

			// A legacy first chapter has no chapter group and counts as 0, so it sorts before
			// "GP01" of the same recording.
			var leftChapter = leftMatch.Groups["chapter"].Success
				? int.Parse(leftMatch.Groups["chapter"].Value)
				: 0;
			var rightChapter = rightMatch.Groups["chapter"].Success
				? int.Parse(rightMatch.Groups["chapter"].Value)
				: 0;
			return leftChapter.CompareTo(rightChapter);
		}
	}
}
