/*
 * Lets the user attach an external GPS track to the selected video and keeps the project's
 * telemetry state in step with it. GPX and FIT files, ZenvaTia downloads and Strava activities all
 * end up as one GPX at <resources>/<video name>.gpx, built first in a temporary '.importing' file.
 * Origin and sync offset go into the extensionless JSON settings file beside it. DJI SRT files are
 * copied to a separate track path instead. After a file or ZenvaTia import, the gallery item's
 * flags are set, the shared Telemetry instance is reset and reloaded, timeline highlights are
 * rebuilt and SourceChanged is raised; the importing flag keeps those two paths from overlapping.
 */
using Alvilix.ME.Common;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Alvilix.FF.Foundation;
using Alvilix.Metrics;
using Alvilix.MP4Reader;
using JalneTro.Classes;
using JalneTro.Factories;
using JalneTro.Helpers;
using JalneTro.Rendering;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Windows.Input;


namespace JalneTro.ViewModels;

/// <summary>
/// Gives the view import, sync and remove commands. SyncRequested tells the view that the user
/// asked to align timing, and SourceChanged tells it that a new GPX or FIT track has been loaded.
/// </summary>
internal class TelemetryViewModel : ViewModelBase
{
    #region Public Properties

    private TelemetrySource _selectedTelemetrySource;

    public TelemetrySource SelectedTelemetrySource
    {
        get => _selectedTelemetrySource;
        set => SetProperty(ref _selectedTelemetrySource, value);
    }

    #endregion

    #region Commands

    public ICommand ImportFromFileCommand { get; }
    public ICommand ImportFromStravaCommand { get; }
    public ICommand SyncTelemetryCommand { get; }

    public event EventHandler? SyncRequested;
    public event EventHandler? SourceChanged;

    /// <summary>
    /// Set while a file or ZenvaTia import runs, so repeated commands are ignored or refused.
    /// </summary>
    private bool importing;

    public async Task ApplySyncOffsetAsync(double seconds)
    {
        // 7 * 24 * 60 * 60 = 604800 seconds, so offsets beyond a week in either direction are
        // refused; NaN and infinities fail the IsFinite check first.
        if (!double.IsFinite(seconds) || Math.Abs(seconds) > 7 * 24 * 60 * 60)
            throw new ArgumentOutOfRangeException(nameof(seconds), "Use an offset within seven days.");

        var vm = App.ViewModel; var item = vm?.SelectedGalleryItem;
        // A missing selection or video context ends quietly, while an export in progress or a
        // non-external origin throws so the caller can show the reason.
        if (item is null || !TryGetVideoContext(out var videoName, out var resourcesDirectory)) return;
        if (vm!.IsExporting) throw new InvalidOperationException("Wait for the export to finish before adjusting GPS timing.");
        if (item.TelemetryOrigin is not (TelemetryOrigin.Gpx or TelemetryOrigin.Fit or TelemetryOrigin.Strava))
            throw new InvalidOperationException("Select external GPS data first.");

        var settingsPath = Path.Combine(resourcesDirectory, videoName);
        // The invariant culture keeps the decimal point fixed, so 2.5 is stored as "2.5" whatever
        // the user's locale; the settings file is written before the item, project and workspace
        // are saved.
        await UpdateJsonValueAsync(settingsPath, nameof(GalleryItem.TelemetryOffsetSeconds), seconds.ToString(CultureInfo.InvariantCulture));
        item.TelemetryOffsetSeconds = seconds;
        DesktopInsights.Client?.Track("gps_sync_saved");
        await vm.SaveProjectAsync(item, touch: true);
        if (vm.CurrentProject is not null) await vm.SaveWorkspaceAsync(vm.CurrentProject, touch: true);
        // The awaits above may let the selection change or an export start, so the live Telemetry
        // instance is only updated when the same item is still selected and idle; the saved offset
        // stands either way.
        if (vm.SelectedGalleryItem == item && !vm.IsExporting)
        {
            Telemetry.Instance.SetSyncOffset(TimeSpan.FromSeconds(seconds));
            // Recomputing at the current playback position makes overlays reflect the new offset
            // at once, and highlights are rebuilt from TelemetryData afterwards.
            Telemetry.Instance.ComputeAt(TimeSpan.FromSeconds(vm.Position));
            vm.TL?.ViewModel?.LoadSmartHighlights(Telemetry.Instance.TelemetryData);
        }
    }

    public ICommand RemoveTelemetryCommand { get; }

    #endregion

    #region File Building

    /// <summary>
    /// One imported track as presented to the UI; CreateSource fills it from a TelemetryMetadata
    /// and always marks it active.
    /// </summary>
    public class TelemetrySource
    {
        public TelemetryOrigin Origin { get; set; }
        public string DisplayName { get; set; }
        public string VideoDisplayName { get; set; }
        public string LocalCachePath { get; set; }
        public string? ExternalActivityId { get; set; }
        public TimeSpan StartOffset { get; set; }
        public int PointCount { get; set; }
        public TimeSpan Duration { get; set; }
        public bool IsExternal { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Holds the single active GPX path worked out by GetTelemetryPaths, shared by the file and
    /// Strava imports.
    /// </summary>
    private sealed record TelemetryPaths(string ActiveGpxPath);

    /// <summary>
    /// Describes an import in progress and is handed to CreateSource; JsonIgnore keeps the computed
    /// IsExternal out of any serialized form.
    /// </summary>
    private sealed class TelemetryMetadata
    {
        public TelemetryOrigin Origin { get; set; }
        public string OriginalDisplayName { get; set; } = string.Empty;
        public string GpxFileName { get; set; } = string.Empty;
        public string? EmbeddedBackupFileName { get; set; }
        public TimeSpan StartOffset { get; set; }
        public string? ExternalActivityId { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsExternal => Origin is TelemetryOrigin.Gpx or TelemetryOrigin.Fit or TelemetryOrigin.Strava;
    }

    public ObservableCollection<TelemetrySource> Sources { get; } = new();

    #endregion

    #region Constructor

    public TelemetryViewModel()
    {
        // The flag is set before the first await and cleared in finally, so a second click during
        // an import returns at once. Any failure is logged and shown: I/O and access errors get
        // the message about file access, and everything else gets the message about damaged or
        // unsupported content.
        ImportFromFileCommand = new DelegateCommand(async _ =>
        {
            if (importing) return;
            importing = true;
            try
            {
                await ImportFromFileAsync();
            }
            catch (Exception ex)
            {
                App.Log.Error("GPS file import failed.", ex);
                CxMessageBox.Show(ex is IOException or UnauthorizedAccessException
                    ? "JalneTro could not read the GPS file or save it to this project. " + "Check that the file is accessible and the project folder is writable, then try again."
                    : "This GPS file could not be imported. It may be incomplete, damaged, or contain no supported GPS records. Try another FIT, GPX, or DJI SRT file.",
                    MsBox.Avalonia.Enums.Icon.Error);
            }
            finally
            {
                importing = false;
            }
        });
        ImportFromStravaCommand = new DelegateCommand(async _ => await ImportFromStravaAsync());
        SyncTelemetryCommand = new DelegateCommand(_ => SyncTelemetry());
        RemoveTelemetryCommand = new DelegateCommand(_ => RemoveExternalTelemetry());
    }

    #endregion

    #region Methods
    //this is called when a file is selected through the file dialog
    private async Task ImportFromFileAsync()
    {
        // The selected item is captured before the picker opens because the user can change the
        // selection while the dialog is up.
        if (App.MainWindow?.StorageProvider is not { } storageProvider) return;
        var selectedItem = App.ViewModel?.SelectedGalleryItem;
        if (selectedItem is null || App.ViewModel!.IsExporting) return;
        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "GPS Files",
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new("GPS Files")
                {
                    Patterns = new List<string> { "*.gpx", "*.fit", "*.srt" }
                }
            }
        });
        var selectedFile = files.FirstOrDefault();
        // Comparing against the captured item drops the import if a different video was selected
        // during the picker.
        if (selectedFile is null || App.ViewModel?.SelectedGalleryItem != selectedItem ||
            !TryGetVideoContext(out var videoName, out var resourcesDirectory))
            return;
        // SRT files are validated by DroneSrt.Read returning non-null and copied to the
        // flight-metric track path. The copy is skipped when the full paths match
        // case-insensitively, which avoids copying a file onto itself. This branch only redraws
        // the media element; it does not reset Telemetry or raise SourceChanged.
        if (string.Equals(Path.GetExtension(selectedFile.Path.LocalPath), ".srt", StringComparison.OrdinalIgnoreCase))
        {
            var target = FlightMetricWidget.ImportedTrack(resourcesDirectory, selectedItem.VideoFilePath);
            await Task.Run(() =>
            {
                if (DroneSrt.Read(selectedFile.Path.LocalPath) is null)
                    throw new InvalidDataException("Choose a DJI SRT telemetry file.");
                if (!string.Equals(Path.GetFullPath(selectedFile.Path.LocalPath), Path.GetFullPath(target),
                        StringComparison.OrdinalIgnoreCase))
                    File.Copy(selectedFile.Path.LocalPath, target, true);
            });
            App.ViewModel.MediaElement?.InvalidateVisual();
            return;
        }

        // Conversion and parsing run on a thread-pool thread. A null result means a missing file
        // or an unsupported extension, and it is treated as nothing imported.
        var source = await Task.Run(() =>
            ImportTelemetryFileAsync(selectedFile.Path.LocalPath, videoName, resourcesDirectory));
        if (source is null)
            return;

        // This is checked again after the background work, because the selection or export state
        // can change while it runs.
        if (App.ViewModel.SelectedGalleryItem != selectedItem || App.ViewModel.IsExporting)
            return;

        App.ViewModel.SelectedGalleryItem.TelemetryOrigin = source.Origin;
        // Zero matches the offset that ImportTelemetryFileAsync has just written to the settings
        // file.
        App.ViewModel.SelectedGalleryItem.TelemetryOffsetSeconds = 0;
        App.ViewModel.SelectedGalleryItem.HasTelemetry = true;

        // Reset drops the previous track before SetupTelemetryAsync reads the new GPX from
        // resourcesDirectory.
        Telemetry.Instance.Reset();
        await Telemetry.Instance.SetupTelemetryAsync(resourcesDirectory, App.ViewModel.SelectedGalleryItem.VideoFilePath);
        App.ViewModel.TL?.ViewModel?.LoadSmartHighlights(Telemetry.Instance.TelemetryData);
        SourceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Unlike the file command, every refusal here throws, leaving the caller to report it. The
    /// token is only passed to the download; once the download finishes, the import runs to
    /// completion.
    /// </summary>
    internal async Task ImportZenvaTiaRideAsync(Guid id, CancellationToken ct)
    {
        var item = App.ViewModel?.SelectedGalleryItem;
        if (item is null || App.ViewModel!.IsExporting || !TryGetVideoContext(out var videoName, out var resources))
            throw new InvalidOperationException("Select a video before choosing a ZenvaTia ride.");
        if (importing) throw new InvalidOperationException("Wait for the current GPS import to finish.");
        importing = true;
        // The "N" format gives 32 hex digits with no dashes, so each call downloads to its own
        // temp file.
        var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".gpx");
        try
        {
            await CloudAccountClient.Current.ZenvaTiaRides.DownloadAsync(id, temp, ct);
            // The download can take long enough for the user to pick another video or start an
            // export.
            if (App.ViewModel.SelectedGalleryItem != item || App.ViewModel.IsExporting)
                throw new InvalidOperationException("The selected video changed. Choose the ride again.");
            var source = await ImportTelemetryFileAsync(temp, videoName, resources);
            // The temp path always ends in .gpx, so null here only means the downloaded file is
            // missing.
            if (source is null) throw new InvalidDataException("The ZenvaTia ride has no usable GPS data.");
            item.TelemetryOrigin = source.Origin; item.TelemetryOffsetSeconds = 0; item.HasTelemetry = true;
            Telemetry.Instance.Reset();
            await Telemetry.Instance.SetupTelemetryAsync(resources, item.VideoFilePath);
            App.ViewModel.TL?.ViewModel?.LoadSmartHighlights(Telemetry.Instance.TelemetryData);
            SourceChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // The flag is cleared and the temp file removed on success and failure alike;
            // File.Delete does not throw when the file is already gone.
            importing = false;
            File.Delete(temp);
        }
    }


    /// <summary>
    /// Updates or adds a field in a JSON file using JsonNode.
    /// </summary>
    private static async Task UpdateJsonValueAsync(string filePath, string propertyName, string newValue)
    {
        // A missing settings file starts from an empty object, but an existing file whose root is
        // not a JSON object throws instead of being overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        var rootNode = File.Exists(filePath)
            ? JsonNode.Parse(await File.ReadAllTextAsync(filePath)) as JsonObject ??
              throw new JsonException("Invalid project telemetry settings.")
            : new JsonObject();

        if (rootNode != null)
        {
            // Modify the property InPlace
            rootNode[propertyName] = newValue;

            // Serialize back to the file
            var options = new JsonSerializerOptions { WriteIndented = true };
            // The new content goes to a uniquely named temp file, which is then moved over the
            // target, so the settings file is replaced whole. The finally block removes the temp
            // file only when the move did not happen.
            var temporaryPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllTextAsync(temporaryPath, rootNode.ToJsonString(options));
                File.Move(temporaryPath, filePath, true);
            }
            finally
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Returns false without rewriting when the key is absent, and true after saving the object
    /// without it; a missing file throws FileNotFoundException.
    /// </summary>
    private static async Task<bool> RemoveJsonFieldAsync(string filePath, string propertyName)
    {
        if (!File.Exists(filePath)) throw new FileNotFoundException("JSON file was not found.", filePath);

        var rootNode = JsonNode.Parse(await File.ReadAllTextAsync(filePath))?.AsObject() ??
                       throw new JsonException("Invalid JSON content.");
        // Use Remove() to completely strip the key from the JSON object
        if (!rootNode.Remove(propertyName))
            return false;

        var options = new JsonSerializerOptions { WriteIndented = true };
        await File.WriteAllTextAsync(filePath, rootNode.ToJsonString(options));
        return true;
    }

    private static async Task<TelemetrySource?> ImportTelemetryFileAsync(string filePath, string videoName,
        string resourcesDirectory)
    {
        // A missing file or an unsupported extension returns null. The file dialog path treats
        // null as nothing imported, while the ZenvaTia path throws.
        if (!File.Exists(filePath))
            return null;

        // Upper-casing with the invariant culture lets ".gpx", ".Gpx" and ".GPX" all match.
        var extension = Path.GetExtension(filePath).ToUpperInvariant();
        if (extension is not (".FIT" or ".GPX"))
            return null;

        var paths = GetTelemetryPaths(videoName, resourcesDirectory);
        // Work happens in <video>.gpx.importing so the active track is only replaced after the new
        // content is validated; a leftover from an earlier run is deleted first.
        var temporaryPath = paths.ActiveGpxPath + ".importing";
        try
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            if (extension == ".FIT")
            {
                // Both streams are disposed at the end of this block, so the converted file is
                // complete and closed before it is read below.
                await using var input = File.OpenRead(filePath);
                await using var output = File.Create(temporaryPath);
                FitToGpxConverter.Convert(input, output, "JalneTro");
            }
            else
            {
                File.Copy(filePath, temporaryPath, true);
            }

            // The point count comes from ReadGpxSummary, but validity depends on GpxParser
            // returning at least one entry. A track with trkpt elements that the parser yields
            // nothing from still throws.
            var summary = ReadGpxSummary(temporaryPath);
            var pointCount = summary.PointCount;
            if (new GpxParser(temporaryPath).GetTelemetryData().Count == 0)
                throw new InvalidDataException("The GPS file contains no usable timed GPS points.");

            // The active GPX is overwritten only after the checks pass. Origin and offset are then
            // written as two separate read-modify-write passes over the same settings file.
            File.Copy(temporaryPath, paths.ActiveGpxPath, true);
            var origin = extension == ".FIT" ? TelemetryOrigin.Fit : TelemetryOrigin.Gpx;
            await UpdateJsonValueAsync(
                Path.Combine(resourcesDirectory, videoName), nameof(GalleryItem.TelemetryOrigin), origin.ToString());
            await UpdateJsonValueAsync(
                Path.Combine(resourcesDirectory, videoName),
                nameof(GalleryItem.TelemetryOffsetSeconds), 0.ToString());

            var metadata = new TelemetryMetadata
            {
                Origin = origin,
                OriginalDisplayName = Path.GetFileName(filePath),
                GpxFileName = Path.GetFileName(paths.ActiveGpxPath),
                StartOffset = TimeSpan.Zero
            };
            DesktopInsights.Client?.Track("gps_import_completed", detail: extension == ".FIT" ? "fit" : "gpx");
            // Reaching this line means the validated track is already in place, so the source
            // always reports the active GPX path.
            return CreateSource(metadata, videoName, paths.ActiveGpxPath, pointCount, summary.Duration);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static TelemetrySource CreateSource(TelemetryMetadata metadata, string videoName, string activeGpxPath,
        int pointCount, TimeSpan duration)
    {
        return new TelemetrySource
        {
            Origin = metadata.Origin,
            DisplayName = string.IsNullOrWhiteSpace(metadata.OriginalDisplayName)
                ? Path.GetFileName(activeGpxPath)
                : metadata.OriginalDisplayName,
            VideoDisplayName = videoName,
            LocalCachePath = activeGpxPath,
            ExternalActivityId = metadata.ExternalActivityId,
            StartOffset = metadata.StartOffset,
            PointCount = pointCount,
            Duration = duration,
            IsActive = true
        };
    }

    /// <summary>
    /// Elements are matched by local name, so the GPX namespace does not matter. The count includes
    /// points with no time.
    /// </summary>
    private static (int PointCount, TimeSpan Duration) ReadGpxSummary(string gpxPath)
    {
        var document = XDocument.Load(gpxPath);
        var points = document.Descendants().Where(element => element.Name.LocalName == "trkpt")
            .ToList();
        // Only time elements directly under a trkpt are used, and unparsable ones are skipped.
        // AssumeUniversal treats times without a zone as UTC, and sorting makes duration latest
        // minus earliest even for unordered points. For example, 10:05:30Z and 10:00:00Z give 5
        // min 30 s, while zero or one time gives zero.
        var times = points.SelectMany(point => point.Elements())
            .Where(element => element.Name.LocalName == "time")
            .Select(element => DateTimeOffset.TryParse(element.Value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var timestamp)
                ? (DateTimeOffset?)timestamp
                : null)
            .Where(timestamp => timestamp.HasValue)
            .Select(timestamp => timestamp!.Value)
            .OrderBy(timestamp => timestamp)
            .ToList();
        var duration = times.Count > 1 ? times[^1] - times[0] : TimeSpan.Zero;
        return (points.Count, duration);
    }

    /// <summary>
    /// The track lives at &lt;resources&gt;/&lt;video name&gt;.gpx, next to the settings file
    /// &lt;resources&gt;/&lt;video name&gt;, which has no extension (the video file's base name).
    /// </summary>
    private static TelemetryPaths GetTelemetryPaths(string videoName, string resourcesDirectory)
    {
        return new TelemetryPaths(Path.Combine(resourcesDirectory, videoName + ".gpx"));
    }

    /// <summary>
    /// For a selected video at C:\clips\ride01.mp4, videoName is "ride01". The method returns false
    /// when either value is blank, and callers then return or throw.
    /// </summary>
    private static bool TryGetVideoContext(out string videoName, out string resourcesDirectory)
    {
        videoName = Path.GetFileNameWithoutExtension(App.ViewModel?.SelectedGalleryItem?.VideoFilePath) ?? string.Empty;
        resourcesDirectory = App.ViewModel?.ResxDir ?? string.Empty;
        return !string.IsNullOrWhiteSpace(videoName) && !string.IsNullOrWhiteSpace(resourcesDirectory);
    }

    private async Task ImportFromStravaAsync()
    {
        var window = App.MainWindow;
        if (window is null || !TryGetVideoContext(out var videoName, out var resourcesDirectory))
            return;

        // The client is built from environment options, and the using declaration keeps it alive
        // until the download below is done.
        using var stravaClient = new StravaClient(StravaClientOptions.FromEnvironment());
        StravaActivity? activity;
        var pickerViewModel = new StravaActivityPickerViewModel(stravaClient);
        var picker = new Views.StravaActivityPicker { DataContext = pickerViewModel };
        var dialog = new Window
        {
            Title = "Import from Strava",
            Width = 620,
            Height = 580,
            MinWidth = 520,
            MinHeight = 480,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = picker
        };
        // The dialog result is the chosen activity, or null on cancel; the await below resumes
        // only after the window closes.
        picker.ActivitySelected += (_, eventArgs) => dialog.Close(eventArgs.Activity);
        picker.Cancelled += (_, _) => dialog.Close(null);
        activity = await dialog.ShowDialog<StravaActivity?>(window);
        if (activity is null)
            return;

        // The resources folder may not exist yet, and the GPX is saved into it.
        Directory.CreateDirectory(resourcesDirectory);
        var paths = GetTelemetryPaths(videoName, resourcesDirectory);
        var importTemporaryPath = paths.ActiveGpxPath + ".importing";
        try
        {
            if (File.Exists(importTemporaryPath)) File.Delete(importTemporaryPath);
            await stravaClient.SaveActivityAsGpxAsync(activity, importTemporaryPath);
            var summary = await Task.Run(() => ReadGpxSummary(importTemporaryPath));
            var pointCount = summary.PointCount;
            // Move with overwrite replaces the active track in one step once the summary has been
            // read.
            File.Move(importTemporaryPath, paths.ActiveGpxPath, true);

            var metadata = new TelemetryMetadata
            {
                Origin = TelemetryOrigin.Strava,
                OriginalDisplayName = activity.Name,
                GpxFileName = Path.GetFileName(paths.ActiveGpxPath),
                ExternalActivityId = activity.Id.ToString(CultureInfo.InvariantCulture),
                StartOffset = TimeSpan.Zero
            };
            CreateSource(metadata, videoName, paths.ActiveGpxPath, pointCount, summary.Duration);
            // Only HasTelemetry and TelemetryOrigin are changed here, on the UI thread, for
            // whichever item is selected at that moment.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var selectedItem = App.ViewModel?.SelectedGalleryItem;
                if (selectedItem is not null)
                {
                    selectedItem.HasTelemetry = true;
                    selectedItem.TelemetryOrigin = TelemetryOrigin.Strava;
                }
            });
        }
        finally
        {
            if (File.Exists(importTemporaryPath)) File.Delete(importTemporaryPath);
        }
    }

    /// <summary>
    /// It only raises SyncRequested, so nothing happens unless the view has subscribed.
    /// </summary>
    private void SyncTelemetry()
    {
        SyncRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Without a &lt;video&gt;.gpx the method returns before touching Telemetry or the settings
    /// file. RemoveJsonFieldAsync throws if the settings file itself is missing.
    /// </summary>
    private async Task RemoveExternalTelemetry()
    {
        var projectItem = App.ViewModel?.SelectedGalleryItem;
        if (projectItem is null || !TryGetVideoContext(out var videoName, out var resourcesDirectory)) return;

        var settingsPath = Path.Combine(resourcesDirectory, videoName);
        var path = settingsPath + ".gpx";
        if (!File.Exists(path)) return;
        File.Delete(path);
        Telemetry.Instance.Reset();
        var item = App.ViewModel.SelectedGalleryItem;
        var origin = await RemoveJsonFieldAsync(settingsPath, nameof(GalleryItem.TelemetryOrigin));
        // HasTelemetry is the negation of whether TelemetryOrigin was found and removed: removed
        // gives false, and absent gives true.
        item.HasTelemetry = !origin;
    }

    #endregion
}
