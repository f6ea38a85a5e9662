/*
 * Packs the open project into a zip package and unpacks one back into a manifest plus local files.
 * SaveCurrent builds a manifest from the view model's selected gallery item, timeline and widget
 * configurations, then hands it to Save. Save copies widget images and telemetry files into the
 * archive and rewrites the manifest's paths to archive entry names before writing project.json.
 * Load reverses this: it validates project.json, extracts the referenced entries into the asset
 * directory and swaps the entry names for the extracted file paths. Both Save and Load change the
 * manifest passed through them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Alvilix.Models;
using JalneTro.Models;
using JalneTro.Rendering;
using JalneTro.ViewModels;

namespace JalneTro.Exporter;

internal static class ProjectPackageService
{
    /// <summary>
    /// Load rejects any package that lacks an entry with exactly this name.
    /// </summary>
    private const string ManifestEntryName = "project.json";

    /// <summary>
    /// Case-insensitive property names let Load read manifests whose JSON casing differs from the
    /// model's.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Throws InvalidOperationException if no view model, selected gallery item or timeline is
    /// available.
    /// </summary>
    public static void SaveCurrent(string packagePath)
    {
        MainWindowViewModel viewModel = App.ViewModel
            ?? throw new InvalidOperationException("No JalneTro project is open.");
        GalleryItem source = viewModel.SelectedGalleryItem
            ?? throw new InvalidOperationException("No source video is selected.");
        TimelineViewModel timeline = viewModel.TL?.ViewModel
            ?? throw new InvalidOperationException("The project timeline is not available.");
        JalneTroProjectManifest manifest = new()
        {
            AppVersion = typeof(ProjectPackageService).Assembly.GetName().Version?.ToString() ?? string.Empty,
            CreatedUtc = DateTime.UtcNow,
            PrimaryVideoPath = source.VideoFilePath,
            SourceVideoPaths = source.SourceVideoFilePaths.Count > 0
                                ? new List<string>(source.SourceVideoFilePaths)
                                : new List<string> { source.VideoFilePath },
            VideoRotationDegrees = source.VideoRotationDegrees,
            TelemetryPath = Path.Combine(
                viewModel.ResxDir,
                Path.GetFileNameWithoutExtension(source.VideoFilePath) + ".gpx"),
            TelemetryOffsetSeconds = source.TelemetryOffsetSeconds,
            FlightTelemetryPath = Path.Combine(
                viewModel.ResxDir,
                Path.GetFileNameWithoutExtension(source.VideoFilePath) + ".flight.srt"),
            Framing = source.Framing,
            Timeline = timeline.CreateSaveModel(),
            MeasurementSystem = timeline.MeasurementSystem,
            ShowHighlightMarkers = timeline.ShowHighlightMarkers,
            Widgets = CloneWidgets(viewModel.WidgetConfigs)
        };

        Save(packagePath, manifest);
    }

    /// <summary>
    /// Writes to "&lt;path&gt;.tmp" and moves it over the target only once the archive is complete,
    /// so a failure leaves any existing package untouched.
    /// </summary>
    internal static void Save(string packagePath, JalneTroProjectManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        string fullPackagePath = Path.GetFullPath(packagePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPackagePath)!);
        string temporaryPath = fullPackagePath + ".tmp";
        // CreateNew below fails if the file already exists, so a leftover temporary file from an
        // earlier run is removed first.
        if (File.Exists(temporaryPath))
            File.Delete(temporaryPath);

        try
        {
            using (FileStream packageStream = new(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (ZipArchive archive = new(packageStream, ZipArchiveMode.Create, leaveOpen: false))
            {
                // Runs before the manifest is serialized because it replaces image paths inside
                // manifest.Widgets with "assets/..." entry names.
                CopyImageAssets(archive, manifest.Widgets);
                if (File.Exists(manifest.TelemetryPath))
                {
                    PortableProjectAssets.Add(archive, "telemetry/ride.gpx", manifest.TelemetryPath);
                    // Telemetry files are stored under fixed entry names; a missing source file
                    // clears the path so Load skips it.
                    manifest.TelemetryPath = "telemetry/ride.gpx";
                }
                else
                {
                    manifest.TelemetryPath = string.Empty;
                }
                if (File.Exists(manifest.FlightTelemetryPath))
                {
                    PortableProjectAssets.Add(archive, "telemetry/flight.srt", manifest.FlightTelemetryPath);
                    manifest.FlightTelemetryPath = "telemetry/flight.srt";
                }
                else
                {
                    manifest.FlightTelemetryPath = string.Empty;
                }

                ZipArchiveEntry entry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
                using StreamWriter writer = new(entry.Open());
                writer.Write(JsonSerializer.Serialize(manifest, JsonOptions));
            }

            // Runs after the using block because the zip is only complete once the archive and
            // stream are disposed.
            File.Move(temporaryPath, fullPackagePath, overwrite: true);
        }
        catch
        {
            // Any failure removes the partial temporary file and rethrows the original exception.
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
            throw;
        }
    }

    /// <summary>
    /// Throws InvalidDataException on a missing or oversized project.json, a FormatVersion other
    /// than 1, or an invalid GPS offset.
    /// </summary>
    public static JalneTroProjectManifest Load(string packagePath, string assetDirectory)
    {
        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        ZipArchiveEntry? entry = archive.GetEntry(ManifestEntryName)
            ?? throw new InvalidDataException("The JalneTro project does not contain project.json.");

        // Caps the declared manifest size at 16 MiB (16,777,216 bytes) before reading it into
        // memory.
        if (entry.Length > 16 * 1024 * 1024)
            throw new InvalidDataException("The JalneTro project manifest is too large.");

        JalneTroProjectManifest? manifest;
        using (StreamReader reader = new(entry.Open()))
            manifest = JsonSerializer.Deserialize<JalneTroProjectManifest>(reader.ReadToEnd(), JsonOptions);

        if (manifest is null || manifest.FormatVersion != 1)
            throw new InvalidDataException("This JalneTro project version is not supported.");

        Directory.CreateDirectory(assetDirectory);
        // The offset must be finite and within one week either way, 604,800 seconds.
        if (!double.IsFinite(manifest.TelemetryOffsetSeconds) ||
            Math.Abs(manifest.TelemetryOffsetSeconds) > 7 * 24 * 3600d)
            throw new InvalidDataException("The project's GPS offset is invalid.");
        // Only a primary video stored under a "media/source." entry is extracted; any other value
        // is kept as written.
        if (PortableProjectAssets.IsVideoEntry(manifest.PrimaryVideoPath) &&
            manifest.PrimaryVideoPath.StartsWith("media/source.", StringComparison.Ordinal))
        {
            string primaryEntry = manifest.PrimaryVideoPath;
            string videoPath = PortableProjectAssets.Extract(archive, primaryEntry, assetDirectory);
            manifest.PrimaryVideoPath = videoPath;
            // Source list items equal to the primary entry name are pointed at the extracted file,
            // so the list and PrimaryVideoPath agree.
            manifest.SourceVideoPaths = manifest.SourceVideoPaths
                .Select(path => path == primaryEntry ? videoPath : path).ToList();
        }
        // Only names shaped like "media/clip-0001.mp4" are extracted; anything else, such as an
        // absolute path, passes through unchanged.
        manifest.SourceVideoPaths = manifest.SourceVideoPaths.Select(path =>
            Regex.IsMatch(path, "^media/clip-[0-9]{4}\\.mp4$")
                ? PortableProjectAssets.Extract(archive, path, assetDirectory)
                : path).ToList();
        if (!string.IsNullOrEmpty(manifest.TelemetryPath))
            manifest.TelemetryPath = PortableProjectAssets.Extract(archive, manifest.TelemetryPath, assetDirectory);
        if (!string.IsNullOrEmpty(manifest.FlightTelemetryPath))
            manifest.FlightTelemetryPath = PortableProjectAssets.Extract(archive, manifest.FlightTelemetryPath, assetDirectory);
        foreach (WidgetConfig widget in manifest.Widgets)
        {
            // A widget without a PropName list or an "Image" property yields -1 and is skipped.
            int imageIndex = widget.PropName?.FindIndex(name => name == "Image") ?? -1;
            // Also skips widgets whose PropValue list is too short to hold a value at the Image
            // index.
            if (imageIndex < 0 || imageIndex >= widget.PropValue.Count)
                continue;

            string storedPath = widget.PropValue[imageIndex];
            // Backslashes become forward slashes so the lookup matches the zip's "assets/" entry
            // names.
            string archivedPath = storedPath.Replace('\\', '/');
            if (!archivedPath.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
                continue;

            ZipArchiveEntry? assetEntry = archive.GetEntry(archivedPath);
            if (assetEntry is null)
                continue;

            // Extracted under the bare file name, so entries "assets/a.png" and "assets/a-2.png"
            // stay distinct files.
            string filePath = Path.Combine(assetDirectory, Path.GetFileName(storedPath));
            assetEntry.ExtractToFile(filePath, overwrite: true);
            widget.PropValue[imageIndex] = filePath;
        }

        return manifest;
    }

    /// <summary>
    /// Copies each widget's lists so later edits to the copies leave the originals unchanged; null
    /// PropName, PropValue and Shapes become empty lists, while a null VisibilityRanges stays null.
    /// </summary>
    private static List<WidgetConfig> CloneWidgets(IEnumerable<WidgetConfig> widgets)
    {
        return widgets.Select(widget => new WidgetConfig
        {
            TimelineId = widget.TimelineId,
            VisibilityRanges = widget.VisibilityRanges?.ToList(),
            Type = widget.Type,
            PropName = widget.PropName?.ToList() ?? new List<string>(),
            PropValue = widget.PropValue?.ToList() ?? new List<string>(),
            X = widget.X,
            Y = widget.Y,
            Rate = widget.Rate,
            Shapes = widget.Shapes?.ToList() ?? new List<string>(),
            IsDeleted = widget.IsDeleted,
            Opacity = widget.Opacity,
            Rotation = widget.Rotation,
            VisibleFromSeconds = widget.VisibleFromSeconds,
            VisibleUntilSeconds = widget.VisibleUntilSeconds,
            CanvasReferenceWidth = widget.CanvasReferenceWidth,
            CanvasReferenceHeight = widget.CanvasReferenceHeight
        }).ToList();
    }

    private static void CopyImageAssets(ZipArchive archive, IEnumerable<WidgetConfig> widgets)
    {
        // Case-insensitive set of entry names already used in this archive.
        HashSet<string> assigned = new(StringComparer.OrdinalIgnoreCase);
        foreach (WidgetConfig widget in widgets)
        {
            int imageIndex = widget.PropName?.FindIndex(name => name == "Image") ?? -1;
            if (imageIndex < 0 || imageIndex >= widget.PropValue.Count)
                continue;

            string imagePath = widget.PropValue[imageIndex];
            // Blank paths and files that no longer exist keep their stored value and are not
            // packed.
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                continue;

            string fileName = Path.GetFileName(imagePath);
            string entryFileName = fileName;
            int suffix = 2;
            // Repeated names get numbered suffixes: a second "logo.png" becomes "logo-2.png" and a
            // third "logo-3.png".
            while (!assigned.Add(entryFileName))
            {
                entryFileName = $"{Path.GetFileNameWithoutExtension(fileName)}-{suffix++}{Path.GetExtension(fileName)}";
            }
            string entryName = "assets/" + entryFileName;

            ZipFileExtensions.CreateEntryFromFile(archive, imagePath, entryName, CompressionLevel.Optimal);
            // Rewrites the widget's image path to the entry name, which Load later maps back to an
            // extracted file.
            widget.PropValue[imageIndex] = entryName;
        }
    }
}
