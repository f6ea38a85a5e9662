/*
 * Copies project assets into and out of a zip archive under fixed entry paths, each capped by a
 * size limit chosen from its path. Add streams a file in uncompressed. Extract requires exactly
 * one matching entry, writes it to a temporary file while counting bytes, and renames it into
 * place only if the count matches the entry's recorded length.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace JalneTro.Rendering;

public static partial class PortableProjectAssets
{
    public const string VideoEntry = "media/source.mp4", GpsEntry = "telemetry/ride.gpx", FlightEntry = "telemetry/flight.srt";
    /// <summary>
    /// The limits are 32 GiB for video and 16 MiB for telemetry, which also covers the flight SRT
    /// and mobile GPX.
    /// </summary>
    public const long MaximumVideoBytes = 32L * 1024 * 1024 * 1024, MaximumGpsBytes = 16L * 1024 * 1024;
    public static void Add(ZipArchive archive, string entryName, string sourcePath, CancellationToken cancellationToken = default)
    {
        // Limit runs first, so an unknown entry name throws before anything is opened or created.
        var limit = Limit(entryName);
        var length = new FileInfo(sourcePath).Length;
        if (length <= 0 || length > limit) throw new InvalidDataException("The project asset is empty or exceeds the portable project limit.");
        using var source = File.OpenRead(sourcePath); using var destination = archive.CreateEntry(entryName, CompressionLevel.NoCompression).Open();
        var buffer = new byte[81920]; int read;
        // Cancellation is checked after each 80 KiB read, before that chunk is written.
        while ((read = source.Read(buffer)) > 0) { cancellationToken.ThrowIfCancellationRequested(); destination.Write(buffer, 0, read); }
    }
    public static string Extract(ZipArchive archive, string entryName, string directory)
    {
        var limit = Limit(entryName);
        var entries = archive.Entries.Where(entry => entry.FullName == entryName).ToArray();
        if (entries.Length != 1 || entries[0].Length is <= 0 || entries[0].Length > limit) throw new InvalidDataException("A referenced project asset is missing, duplicated, empty, or too large.");
        Directory.CreateDirectory(directory);
        // Media entries get a fresh unique name that keeps their extension, so media/clip-0001.mp4
        // becomes source-<32 hex digits>.mp4. The only other name Limit accepts falls through to
        // ride.gpx.
        var name = entryName.StartsWith("media/", StringComparison.Ordinal) ? $"source-{Guid.NewGuid():N}{Path.GetExtension(entryName)}" :
            entryName == FlightEntry ? "flight.srt" : entryName == "telemetry/mobile-ride.gpx" ? "mobile-ride.gpx" : "ride.gpx";
        var target = Path.Combine(directory, name);
        // The file is staged beside the target and then moved over it. The finally block removes
        // the staged file if any step throws before the move.
        var staged = $"{target}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var source = entries[0].Open())
            using (var output = File.Create(staged))
            {
                var buffer = new byte[81920]; long total = 0;
                for (int read; (read = source.Read(buffer)) != 0;)
                {
                    total += read;
                    // The byte count is enforced while streaming rather than trusted from the
                    // entry's declared Length.
                    if (total > limit) throw new InvalidDataException("The extracted asset exceeds its limit.");
                    output.Write(buffer, 0, read);
                }
                if (total != entries[0].Length) throw new InvalidDataException("The project asset is truncated.");
            }
            File.Move(staged, target, true);
            return target;
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
    }
    /// <summary>
    /// Accepts only media/source or media/clip- with four digits, plus a lowercase extension that
    /// VideoMediaFormats.IsVideo accepts or that is .video.
    /// </summary>
    public static bool IsVideoEntry(string entryName) => Regex.IsMatch(entryName, "^media/(source|clip-[0-9]{4})[.][a-z0-9]+$") &&
        (VideoMediaFormats.IsVideo(entryName) || entryName.EndsWith(".video", StringComparison.Ordinal));
    private static long Limit(string entryName) => IsVideoEntry(entryName) ? MaximumVideoBytes : entryName switch
    {
        VideoEntry => MaximumVideoBytes,
        GpsEntry => MaximumGpsBytes,
        "telemetry/mobile-ride.gpx" => MaximumGpsBytes,
        FlightEntry => MaximumGpsBytes,
        _ => throw new InvalidDataException("Unrecognized portable project asset path.")
    };
}
