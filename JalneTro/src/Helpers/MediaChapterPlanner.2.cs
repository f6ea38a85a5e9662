/*
 * Puts media file paths in playback order, picks an unused output path, and decides whether a
 * selection is the chapters of one camera recording. A recording key comes from GoPro-style file
 * names: a legacy pattern is tried first, then a GX/GH pattern, and both take the four recording
 * digits. The private comparer sorts matching camera names by recording and then by chapter. It
 * falls back to a natural sort that compares text runs case-insensitively and digit runs by
 * numeric value. GetAvailableOutputPath takes its name and folder from the first path, so the
 * result depends on the list's order.
 */
using System.Text.RegularExpressions;

namespace JalneTro.Helpers;

internal static partial class MediaChapterPlanner
{
    /// <summary>
    /// Blank entries are dropped and the rest are made absolute before duplicates are removed
    /// ignoring case. Sorting looks at the file name only, so files from different folders
    /// interleave; for example clip2.mp4 sorts before clip10.mp4.
    /// </summary>
    public static IReadOnlyList<string> Order(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        return paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => Path.GetFileName(path), NaturalStringComparer.Instance)
            .ToList();
    }

    /// <summary>
    /// The output goes beside the first file as "&lt;name&gt;_merged.mp4", and when that exists it
    /// tries _2, _3 and so on; for example, if GX010123_merged.mp4 exists the result is
    /// GX010123_merged_2.mp4.
    /// </summary>
    public static string GetAvailableOutputPath(IReadOnlyList<string> orderedPaths)
    {
        ArgumentNullException.ThrowIfNull(orderedPaths);
        if (orderedPaths.Count == 0)
        {
            throw new ArgumentException("At least one media file is required.", nameof(orderedPaths));
        }

        string directory = Path.GetDirectoryName(orderedPaths[0])
            ?? throw new InvalidOperationException("The first media file has no parent directory.");
        string baseName = Path.GetFileNameWithoutExtension(orderedPaths[0]) + "_merged";
        string output = Path.Combine(directory, baseName + ".mp4");
        int index = 2;

        while (File.Exists(output))
        {
            output = Path.Combine(directory, $"{baseName}_{index}.mp4");
            index++;
        }

        return output;
    }

    /// <summary>
    /// Passes when no file is tagged, or when every file carries one shared key. Any mix of tagged
    /// and untagged files fails, as do two different keys: GX010123 with GX020123 passes, GX010123
    /// with clip.mp4 throws, and GX010123 with GX010124 throws.
    /// </summary>
    public static void ValidateSingleRecordingSession(IReadOnlyList<string> orderedPaths)
    {
        ArgumentNullException.ThrowIfNull(orderedPaths);

        // Nulls are kept so that the list stays aligned with the paths and untagged files can be
        // detected below.
        System.Collections.Generic.List<string?> keys = [.. orderedPaths.Select(TryGetRecordingSessionKey)];
        System.Collections.Generic.List<string> knownKeys = keys
            .Where(key => key is not null)
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Permit an entirely untagged mix; do not let two different known
        // session identifiers be concatenated as though they were chapters.
        if (knownKeys.Count == 0)
        {
            return;
        }

        // The All check is what rejects one known key mixed with untagged files.
        if (knownKeys.Count == 1 && keys.All(key => key is not null))
        {
            return;
        }

        throw new InvalidOperationException(
            "The selected files appear to contain chapters from different recordings. Select the chapters for one recording at a time.");
    }

    /// <summary>
    /// True only for two or more files that all have a key and share a single distinct key; a lone
    /// file is never treated as chapters.
    /// </summary>
    public static bool ShouldMergeAsChapters(IReadOnlyList<string> orderedPaths)
    {
        if (orderedPaths.Count < 2)
        {
            return false;
        }

        System.Collections.Generic.List<string?> keys = [.. orderedPaths.Select(TryGetRecordingSessionKey)];
        return keys.All(key => key is not null)
            && keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;
    }

    /// <summary>
    /// The extension is removed before matching. The key keeps only the recording digits, so
    /// GOPR0123, GP020123 and GX010123 all map to "gopro:0123"; any other name gives null.
    /// </summary>
    internal static string? TryGetRecordingSessionKey(string path)
    {
        string filename = Path.GetFileNameWithoutExtension(path);

        Match match = LegacyGoProPattern.Match(filename);
        if (!match.Success)
        {
            match = ModernGoProPattern.Match(filename);
        }

        return match.Success
            ? "gopro:" + match.Groups["recording"].Value
            : null;
    }

    /// <summary>
    /// Nulls sort first, and two references to the same string are equal without further work.
    /// </summary>
    private sealed class NaturalStringComparer : IComparer<string>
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

            // Camera ordering is used only when both names fit the same pattern family; otherwise
            // the natural comparison below decides.
            int? cameraComparison = CompareCameraChapterNames(left, right);
            if (cameraComparison.HasValue)
            {
                return cameraComparison.Value;
            }

            // Digit runs are paired by position, and the text before each pair must match ignoring
            // case before the numbers are compared.
            MatchCollection leftMatches = NumberPattern.Matches(left);
            MatchCollection rightMatches = NumberPattern.Matches(right);
            int leftConsumed = 0;
            int rightConsumed = 0;
            int comparableGroups = Math.Min(leftMatches.Count, rightMatches.Count);

            for (int i = 0; i < comparableGroups; i++)
            {
                Match leftNumber = leftMatches[i];
                Match rightNumber = rightMatches[i];

                int prefixComparison = string.Compare(
                    left[leftConsumed..leftNumber.Index],
                    right[rightConsumed..rightNumber.Index],
                    StringComparison.OrdinalIgnoreCase);
                if (prefixComparison != 0)
                {
                    return prefixComparison;
                }

                // Leading zeros are stripped, with an all-zero run kept as "0", so that the
                // lengths can be compared first: "2" is shorter than "10" and sorts first, with no
                // parsing and so no overflow. "clip02" and "clip2" come out equal here.
                string leftDigits = leftNumber.Value.TrimStart('0');
                string rightDigits = rightNumber.Value.TrimStart('0');
                leftDigits = leftDigits.Length == 0 ? "0" : leftDigits;
                rightDigits = rightDigits.Length == 0 ? "0" : rightDigits;

                int lengthComparison = leftDigits.Length.CompareTo(rightDigits.Length);
                if (lengthComparison != 0)
                {
                    return lengthComparison;
                }

                int numberComparison = string.Compare(leftDigits, rightDigits, StringComparison.Ordinal);
                if (numberComparison != 0)
                {
                    return numberComparison;
                }

                leftConsumed = leftNumber.Index + leftNumber.Length;
                rightConsumed = rightNumber.Index + rightNumber.Length;
            }

            // The text after the last compared pair decides the rest; for example "a1b" against
            // "a1" compares "b" with "" and returns positive.
            return string.Compare(left[leftConsumed..], right[rightConsumed..], StringComparison.OrdinalIgnoreCase);
        }

        private static int? CompareCameraChapterNames(string left, string right)
        {
            string leftName = Path.GetFileNameWithoutExtension(left);
            string rightName = Path.GetFileNameWithoutExtension(right);

            Match leftMatch = LegacyGoProPattern.Match(leftName);
            Match rightMatch = LegacyGoProPattern.Match(rightName);
            if (!leftMatch.Success || !rightMatch.Success)
            {
                leftMatch = ModernGoProPattern.Match(leftName);
                rightMatch = ModernGoProPattern.Match(rightName);
            }
            if (!leftMatch.Success || !rightMatch.Success)
            {
                return null;
            }

            // Recording numbers always have four digits, so an ordinal comparison matches numeric
            // order.
            int recordingComparison = string.Compare(
                leftMatch.Groups["recording"].Value,
                rightMatch.Groups["recording"].Value,
                StringComparison.Ordinal);
            if (recordingComparison != 0)
            {
                return recordingComparison;
            }

            // A missing chapter group (a GOPR name) counts as 0, so GOPR0123 sorts before
            // GP010123; two digits cannot overflow int.Parse.
            int leftChapter = leftMatch.Groups["chapter"].Success ? int.Parse(leftMatch.Groups["chapter"].Value) : 0;
            int rightChapter = rightMatch.Groups["chapter"].Success ? int.Parse(rightMatch.Groups["chapter"].Value) : 0;
            return leftChapter.CompareTo(rightChapter);
        }
    }

    /// <summary>
    /// Matches each maximal run of digits for the natural comparison.
    /// </summary>
    private static readonly Regex NumberPattern = new(@"\d+", RegexOptions.Compiled);
    // GoPro's older clips are GOPR0001 / GP010001; newer ones use GX or GH
    // prefixes. The final four digits identify the recording.
    private static readonly Regex LegacyGoProPattern = GoProPattern();
    private static readonly Regex ModernGoProPattern = GxGoProPattern();

    /// <summary>
    /// This is anchored and case-insensitive: GOPR plus four digits, or GP plus a two-digit chapter
    /// plus four digits.
    /// </summary>
    [GeneratedRegex(@"^(?:GOPR|GP(?<chapter>\d{2}))(?<recording>\d{4})$", RegexOptions.IgnoreCase)]
    private static partial Regex GoProPattern();

    /// <summary>
    /// GX or GH, then a two-digit chapter, then four recording digits, with the whole name required
    /// to match.
    /// </summary>
    [GeneratedRegex(@"^G[XH](?<chapter>\d{2})(?<recording>\d{4})$", RegexOptions.IgnoreCase)]
    private static partial Regex GxGoProPattern();
}
