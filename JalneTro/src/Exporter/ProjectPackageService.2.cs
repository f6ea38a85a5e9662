/*
 * Saves and opens zip packages that hold a project.json manifest plus the image files referenced
 * by widgets' "Image" property, stored under assets/. SaveCurrent builds a manifest from the open
 * app's selected video, its timeline and cloned widget configs, then Save writes the zip to a
 * temporary file and moves it over the target. During saving, image paths in the cloned widgets
 * are rewritten to archive entry names. Load reverses this: it extracts those entries into a given
 * directory and points the image values at the extracted files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using JalneTro.Models;
using JalneTro.ViewModels;

namespace JalneTro.Exporter;

/// <summary>
/// Saves and opens a project package (manifest + image assets).
/// </summary>
internal static class ProjectPackageService
{
    private const string ManifestEntryName = "project.json";

    /// <summary>
    /// Case-insensitive property matching lets Load read manifests whose JSON names differ in
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static void SaveCurrent(string packagePath)
    {
        var app = App.ViewModel
                  ?? throw new InvalidOperationException("No JalneTro project is open.");
        var item = app.SelectedGalleryItem
                   ?? throw new InvalidOperationException("No source video is selected.");
        var timeline = app.TL?.ViewModel
                       ?? throw new InvalidOperationException(
                           "The project timeline is not available.");

        var manifest = new JalneTroProjectManifest
        {
            AppVersion = typeof(ProjectPackageService).Assembly.GetName().Version?.ToString()
                         ?? string.Empty,
            CreatedUtc = DateTime.UtcNow,
            PrimaryVideoPath = item.VideoFilePath,
            SourceVideoPaths = item.SourceVideoFilePaths.Count > 0
                ? item.SourceVideoFilePaths.ToList()
                : [item.VideoFilePath],
            VideoRotationDegrees = item.VideoRotationDegrees,
            Timeline = timeline.CreateSaveModel(),
            MeasurementSystem = timeline.MeasurementSystem,
            ShowHighlightMarkers = timeline.ShowHighlightMarkers,
            Widgets = CloneWidgets(app.WidgetConfigs),
        };

        Save(packagePath, manifest);
    }

    internal static void Save(string packagePath, JalneTroProjectManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var fullPath = Path.GetFullPath(packagePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        // The package is built next to the target first; a leftover temporary file is deleted
        // because FileMode.CreateNew fails if the file exists.
        var temporaryPath = fullPath + ".tmp";
        if (File.Exists(temporaryPath))
            File.Delete(temporaryPath);

        try
        {
            using (var archiveStream = new FileStream(
                       temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(
                       archiveStream, ZipArchiveMode.Create, leaveOpen: false))
            {
                // Assets are copied before the manifest is serialized because copying rewrites the
                // image values that the manifest then stores.
                CopyImageAssets(archive, manifest.Widgets);
                var entry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
                using var writer = new StreamWriter(entry.Open());
                writer.Write(JsonSerializer.Serialize(manifest, JsonOptions));
            }

            // The move happens only after the archive has been closed by the end of the using
            // block, so a failed save leaves any existing package at the target untouched.
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        catch
        {
            // Any failure removes the partial temporary file and rethrows the original exception.
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
            throw;
        }
    }

    public static JalneTroProjectManifest Load(string packagePath, string assetDirectory)
    {
        using var zip = ZipFile.OpenRead(packagePath);
        var manifestEntry = zip.GetEntry(ManifestEntryName)
                            ?? throw new InvalidDataException("The JalneTro project does not contain project.json.");
        using var reader = new StreamReader(manifestEntry.Open());
        var manifest = JsonSerializer.Deserialize<JalneTroProjectManifest>(
            reader.ReadToEnd(), JsonOptions);
        // A missing manifest or any FormatVersion other than 1 is rejected.
        if (manifest is null || manifest.FormatVersion != 1)
            throw new InvalidDataException("This JalneTro project version is not supported.");

        Directory.CreateDirectory(assetDirectory);
        foreach (var widget in manifest.Widgets)
        {
            // Widgets with no "Image" property, or with no value at that index, are left as they
            // are.
            var imageIndex = widget.PropName?.FindIndex(name => name == "Image") ?? -1;
            if (imageIndex < 0 || imageIndex >= widget.PropValue.Count)
                continue;

            var packaged = widget.PropValue[imageIndex];
            // Only values under assets/ (with either slash style, in any case) are treated as
            // packaged files; other paths are kept unchanged.
            if (!packaged.Replace('\\', '/').StartsWith(
                    "assets/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var entry = zip.GetEntry(packaged.Replace('\\', '/'));
            if (entry is null)
                continue;
            // Only the file name is kept, so "assets/logo-2.png" is extracted to
            // assetDirectory/logo-2.png, replacing any file there of the same name.
            var destination = Path.Combine(assetDirectory, Path.GetFileName(packaged));
            entry.ExtractToFile(destination, overwrite: true);
            widget.PropValue[imageIndex] = destination;
        }

        return manifest;
    }

    /// <summary>
    /// Copies each widget's lists so that rewriting the clone's values cannot reach the original,
    /// and turns null lists into empty ones.
    /// </summary>
    private static List<Alvilix.Models.WidgetConfig> CloneWidgets(
        IEnumerable<Alvilix.Models.WidgetConfig> widgets) =>
        widgets.Select(widget => new Alvilix.Models.WidgetConfig
        {
            Type = widget.Type,
            PropName = widget.PropName?.ToList() ?? [],
            PropValue = widget.PropValue?.ToList() ?? [],
            X = widget.X,
            Y = widget.Y,
            Rate = widget.Rate,
            Shapes = widget.Shapes?.ToList() ?? [],
            IsDeleted = widget.IsDeleted,
        }).ToList();

    private static void CopyImageAssets(
        ZipArchive archive, IEnumerable<Alvilix.Models.WidgetConfig> widgets)
    {
        // Names are compared case-insensitively so that two files differing only in case do not
        // map to the same entry.
        var copiedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var widget in widgets)
        {
            var imageIndex = widget.PropName?.FindIndex(name => name == "Image") ?? -1;
            if (imageIndex < 0 || imageIndex >= widget.PropValue.Count)
                continue;

            var sourcePath = widget.PropValue[imageIndex];
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                continue;

            var fileName = Path.GetFileName(sourcePath);
            var storedName = fileName;
            // Name collisions get numbered suffixes starting at 2; for example, three widgets
            // using different "logo.png" files are stored as logo.png, logo-2.png and logo-3.png.
            // A file shared by two widgets is stored twice.
            for (var suffix = 2; !copiedNames.Add(storedName); suffix++)
            {
                storedName = Path.GetFileNameWithoutExtension(fileName) +
                             "-" + suffix +
                             Path.GetExtension(fileName);
            }

            var entryName = "assets/" + storedName;

            archive.CreateEntryFromFile(
                sourcePath, entryName, CompressionLevel.Optimal);
            // The clone now refers to the archive entry, and Load maps that entry back to an
            // extracted file.
            widget.PropValue[imageIndex] = entryName;
        }
    }
}
