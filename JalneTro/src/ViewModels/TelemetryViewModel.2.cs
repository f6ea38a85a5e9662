/*
 * Handles GPS telemetry for the selected gallery video. It imports a FIT or GPX file, or a Strava
 * activity, into one per-video .gpx file in the resources directory, and records the origin and
 * sync offset in a per-video JSON settings file. It can also change that offset or delete the
 * imported track. Each import writes to a ".importing" temporary file, checks it with
 * ReadGpxSummary, then copies or moves it over the active track and deletes the temporary file in
 * a finally block. State is shared through App.ViewModel's selected item and resources directory
 * and the Telemetry.Instance singleton, so the selection is checked again after awaits.
 */
namespace JalneTro.ViewModels
{
    using Avalonia.Controls;
    using Avalonia.Platform.Storage;
    using Avalonia.Threading;
    using Alvilix.FF.Foundation;
    using Alvilix.Metrics;
    using MsBox.Avalonia;
    using MsBox.Avalonia.Enums;
    using JalneTro.Classes;
    using JalneTro.Helpers;
    using JalneTro.Views;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using System.Xml.Linq;

    class TelemetryViewModel : ViewModelBase
    {
        /// <summary>
        /// Summary of one imported track, built by CreateSource from import metadata plus the point
        /// count and duration read from the GPX.
        /// </summary>
        public class TelemetrySource
        {
            public TelemetryOrigin Origin { get; set; }
            public string DisplayName { get; set; }
            public string VideoDisplayName { get; set; }
            public string LocalCachePath { get; set; }
            public string ExternalActivityId { get; set; }
            public TimeSpan StartOffset { get; set; }
            public int PointCount { get; set; }
            public TimeSpan Duration { get; set; }
            public bool IsExternal { get; set; }
            public bool IsActive { get; set; }
        }
        TelemetrySource _selectedTelemetrySource;

        public TelemetrySource SelectedTelemetrySource
        {
            get => _selectedTelemetrySource;
            set
            {
                SetProperty(ref _selectedTelemetrySource, value);
            }
        }
        
        public ObservableCollection<TelemetrySource> Sources { get; } = [];
        
        public TelemetryViewModel()
        {
            ImportFromFileCommand = new DelegateCommand(async _ => 
            {
                // The importing flag rejects a second click while the picker or import is still
                // awaited; the finally block clears it so a failed import does not block later
                // ones.
                if (importing)
                    return;

                importing = true;
                try
                {
                    await ImportFromFileAsync();
                }
                catch (Exception ex)
                {
                    App.Log.Error("GPS file import failed.", ex);
                    // I/O and access errors mean the source could not be read or the project could
                    // not be written; anything else, such as an XML parse error or the
                    // InvalidDataException for an empty track, is reported as unusable file
                    // content.
                    bool inputFailure = ex is IOException || ex is UnauthorizedAccessException;
                    CxMessageBox.Show(inputFailure
                        ? "JalneTro could not read the GPS file or save it to this project. Check that the file is accessible and the project folder is writable, then try again."
                        : "This GPS file could not be imported. It may be incomplete, damaged, or contain no supported GPS records. Try another FIT or GPX file.",
                        Icon.Error);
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

        async Task ImportFromFileAsync()
        {
            // With no main window there is no storage provider for the picker, so the import
            // quietly does nothing.
            if (App.MainWindow?.StorageProvider is not { } storageProvider)
                return;

            // The item is captured before the picker opens so that a selection change while the
            // dialog is open can be detected afterwards.
            var selectedItem = App.ViewModel?.SelectedGalleryItem;
            if (selectedItem == null || App.ViewModel.IsExporting)
                return;

            var files = await storageProvider.OpenFilePickerAsync(new()
            {
                AllowMultiple = false,
                Title = "GPS Files",
                FileTypeFilter = [new("GPS Files") { Patterns = ["*.gpx", "*.fit"] }]
            });

            var selectedFile = files.FirstOrDefault();
            if (selectedFile == null ||
                App.ViewModel?.SelectedGalleryItem != selectedItem ||
                !TryGetVideoContext(out var videoName, out var resourcesDirectory))
            {
                return;
            }

            // Conversion and XML parsing run off the UI thread; a null result means the file
            // vanished or its extension is neither .fit nor .gpx.
            var source = await Task.Run(() => ImportTelemetryFileAsync(
                selectedFile.Path.LocalPath,
                videoName,
                resourcesDirectory));
            if (source == null)
                return;

            // By this point the .gpx and JSON settings are already on disk; only the in-memory
            // item and live telemetry are skipped if the selection changed or an export started.
            if (App.ViewModel.SelectedGalleryItem != selectedItem || App.ViewModel.IsExporting)
                return;

            App.ViewModel.SelectedGalleryItem.TelemetryOrigin = source.Origin;
            // Zero matches the "0" offset that ImportTelemetryFileAsync just wrote to the JSON
            // settings.
            App.ViewModel.SelectedGalleryItem.TelemetryOffsetSeconds = 0;
            App.ViewModel.SelectedGalleryItem.HasTelemetry = true;
            // Reset comes before setup so that the singleton reloads from the newly written track
            // rather than keeping old points.
            Telemetry.Instance.Reset();
            await Telemetry.Instance.SetupTelemetryAsync(resourcesDirectory, App.ViewModel.SelectedGalleryItem.VideoFilePath);
            SourceChanged?.Invoke(this, EventArgs.Empty);
        }

        ///
        /// Adjust the offset of the selected external GPS track
        /// 
        public async Task ApplySyncOffsetAsync(double seconds)
        {
            // 604800 is seven days in seconds (7 × 86400), so 30.5 or -3600 pass while NaN,
            // infinity or 700000 throw.
            if (!double.IsFinite(seconds) || Math.Abs(seconds) > 604800)
                throw new ArgumentOutOfRangeException(nameof(seconds), "Use an offset within seven days.");

            var vm = App.ViewModel;
            // A missing selection or video context returns silently, whereas an export in progress
            // or a non-external origin throws with a message.
            if (vm?.SelectedGalleryItem is not { } item ||
                !TryGetVideoContext(out var videoName, out var resourcesDirectory))
            {
                return;
            }
            if (vm.IsExporting)
                throw new InvalidOperationException("Wait for the export to finish before adjusting GPS timing.");
            if (item.TelemetryOrigin is not (TelemetryOrigin.ImportedGpx or TelemetryOrigin.FitImport or TelemetryOrigin.StravaImport))
                throw new InvalidOperationException("Select external GPS data first.");

            // The offset is stored as an invariant-culture string, so -2.5 is written as "-2.5"
            // even where the UI culture uses a decimal comma.
            await UpdateJsonValueAsync(
                System.IO.Path.Combine(resourcesDirectory, videoName),
                nameof(GalleryItem.TelemetryOffsetSeconds),
                seconds.ToString(CultureInfo.InvariantCulture));
            // The JSON file is written first, then the in-memory item, then the project and
            // workspace saves.
            item.TelemetryOffsetSeconds = seconds;
            DesktopInsights.Client?.Track("gps_sync_saved");
            await vm.SaveProjectAsync(item);
            if (vm.CurrentProject is not null)
                await vm.SaveWorkspaceAsync(vm.CurrentProject);
            // Live telemetry is updated only if the same item is still selected and no export
            // began during the saves; ComputeAt re-evaluates at the current playhead (vm.Position
            // in seconds) before the highlights are reloaded from the shifted data.
            if (ReferenceEquals(vm.SelectedGalleryItem, item) && !vm.IsExporting)
            {
                Telemetry.Instance.SetSyncOffset(TimeSpan.FromSeconds(seconds));
                Telemetry.Instance.ComputeAt(TimeSpan.FromSeconds(vm.Position));
                vm.TL?.ViewModel?.LoadSmartHighlights(Telemetry.Instance.TelemetryData);
            }
        }

        public ICommand RemoveTelemetryCommand { get; }
        public ICommand ImportFromFileCommand { get; }
        public ICommand ImportFromStravaCommand { get; }
        public ICommand SyncTelemetryCommand { get; }
        
        /// 
        /// Fires when Sync is clicked
        /// 
        public event EventHandler SyncRequested;

        /// 
        /// Fires when a GPS file has been imported for the selected video
        /// 
        public event EventHandler SourceChanged;

        /// <summary>
        /// Holds the single active track path produced by GetTelemetryPaths.
        /// </summary>
        sealed record TelemetryPaths(string ActiveGpxPath);

        /// <summary>
        /// Describes one import in memory, and its values are copied into a TelemetrySource;
        /// IsExternal is computed from Origin and is excluded from JSON.
        /// </summary>
        sealed class TelemetryMetadata
        {
            public TelemetryOrigin Origin { get; set; }
            public string OriginalDisplayName { get; set; } = string.Empty;
            public string GpxFileName { get; set; } = string.Empty;
            public string? EmbeddedBackupFileName { get; set; }
            public TimeSpan StartOffset { get; set; }
            [JsonIgnore]
            public bool IsExternal => Origin is TelemetryOrigin.ImportedGpx or TelemetryOrigin.FitImport or TelemetryOrigin.StravaImport;
            public string? ExternalActivityId { get; set; }
        }

        /// <summary>
        /// Reads the existing file as a JSON object, or starts from an empty one, and sets one
        /// property to a string value, so "0" is stored as a JSON string. It writes to a unique
        /// temporary file and then moves it over the target, so the target is replaced whole. A
        /// root that is not an object throws JsonException.
        /// </summary>
        static async Task UpdateJsonValueAsync(string filePath, string propertyName, string newValue)
        {
            // Creates the parent folder so that the first write for a new video succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            var jsonObject = File.Exists(filePath)
                ? JsonNode.Parse(await File.ReadAllTextAsync(filePath)) as JsonObject ?? throw new JsonException("Invalid project telemetry settings.")
                : new JsonObject();
            if (jsonObject is not null)
            {
                jsonObject[propertyName] = newValue;
                var options = new JsonSerializerOptions { WriteIndented = true };
                // A new GUID in "N" form (32 hex digits) gives each call its own temporary file,
                // so overlapping writes do not share one.
                var temporaryPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await File.WriteAllTextAsync(temporaryPath, jsonObject.ToJsonString(options));
                    File.Move(temporaryPath, filePath, true);
                }
                finally
                {
                    // After a successful move the temporary file no longer exists, so this removes
                    // it only when writing or moving failed.
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
            }
        }

        /// <summary>
        /// Throws if the file is missing. It returns false and leaves the file untouched when the
        /// property is absent; otherwise it rewrites the file in place without it and returns true.
        /// </summary>
        static async Task<bool> RemoveJsonFieldAsync(string filePath, string propertyName)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("JSON file was not found.", filePath);

            var jsonObject = JsonNode.Parse(await File.ReadAllTextAsync(filePath))?.AsObject()
                ?? throw new JsonException("Invalid JSON content.");
            if (!jsonObject.Remove(propertyName))
                return false;

            var options = new JsonSerializerOptions { WriteIndented = true };
            await File.WriteAllTextAsync(filePath, jsonObject.ToJsonString(options));
            return true;
        }

        bool importing;

        static async Task<TelemetrySource?> ImportTelemetryFileAsync(string filePath, string videoName, string resourcesDirectory)
        {
            if (!File.Exists(filePath))
                return null;

            // Upper-casing makes the check case-insensitive, so "Ride.Fit" becomes ".FIT".
            var extension = Path.GetExtension(filePath).ToUpperInvariant();
            if (extension is not (".FIT" or ".GPX"))
                return null;

            var paths = GetTelemetryPaths(videoName, resourcesDirectory);
            // For video "clip" this is "<resources>/clip.gpx.importing", next to the active track.
            string temporaryPath = paths.ActiveGpxPath + ".importing";
            try
            {
                // Removes a file left behind by an earlier interrupted import before writing a new
                // one.
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);

                // A FIT file is converted into GPX in the temporary file; a GPX file is copied
                // unchanged.
                if (extension == ".FIT")
                {
                    using var input = File.OpenRead(filePath);
                    using var output = File.Create(temporaryPath);
                    FitToGpxConverter.Convert(input, output);
                }
                else
                {
                    File.Copy(filePath, temporaryPath, true);
                }

                // The track is checked before the active file is touched, so a file with zero
                // trkpt elements throws and leaves any existing track in place.
                var (pointCount, duration) = ReadGpxSummary(temporaryPath);
                if (pointCount == 0)
                    throw new InvalidDataException("The GPS file contains no usable timed GPS points.");
                // This is a copy rather than a move; the finally block deletes the temporary file.
                File.Copy(temporaryPath, paths.ActiveGpxPath, true);

                TelemetryOrigin origin = extension == ".FIT" ? TelemetryOrigin.FitImport : TelemetryOrigin.ImportedGpx;
                // The settings file is "<resources>/<videoName>" with no extension, beside
                // "<videoName>.gpx".
                await UpdateJsonValueAsync(
                Path.Combine(resourcesDirectory, videoName),
                nameof(GalleryItem.TelemetryOrigin),
                origin.ToString());
                await UpdateJsonValueAsync(
                    Path.Combine(resourcesDirectory, videoName),
                    nameof(GalleryItem.TelemetryOffsetSeconds),
                    "0");
                var metadata = new TelemetryMetadata
                {
                    Origin = origin,
                    OriginalDisplayName = Path.GetFileName(filePath),
                    GpxFileName = Path.GetFileName(paths.ActiveGpxPath),
                    StartOffset = TimeSpan.Zero,
                };
                var insights = DesktopInsights.Client;
                if (insights is not null)
                {
                    // Records the import with its format only when an analytics client exists.
                    string format = extension == ".FIT" ? "fit" : "gpx";
                    insights.Track("gps_import_completed", detail: format);
                }

                return CreateSource(metadata, videoName, paths.ActiveGpxPath, pointCount, duration);
            }
            finally
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
        }

        /// <summary>
        /// DisplayName falls back to the GPX file name when the original name is blank or
        /// whitespace.
        /// </summary>
        static TelemetrySource CreateSource(TelemetryMetadata metadata, string videoName, string activeGpxPath,
            int pointCount, TimeSpan duration) =>
            new()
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

        /// 
        /// Counts the trkpt points and computes the span between the earliest and latest time values.
        /// 
        static (int Count, TimeSpan Duration) ReadGpxSummary(string gpxPath)
        {
            // Matching on LocalName finds trkpt elements whatever XML namespace the GPX declares;
            // the count includes points that have no readable time.
            var trackPoints = XDocument.Load(gpxPath).Descendants()
                .Where(element => element.Name.LocalName == "trkpt")
                .ToList();
            // Only direct time children of trkpt are used, and unparsable values are dropped.
            // AssumeUniversal treats times without an offset as UTC, and sorting makes the span
            // independent of file order.
            var timestamps = trackPoints
                .SelectMany(point => point.Elements())
                .Where(element => element.Name.LocalName == "time")
                .Select(element => DateTimeOffset.TryParse(
                    element.Value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out var timestamp) ? timestamp : (DateTimeOffset?)null)
                .Where(timestamp => timestamp.HasValue)
                .Select(timestamp => timestamp!.Value)
                .OrderBy(timestamp => timestamp)
                .ToList();
            // Times 10:00:00 and 10:45:30 give 45 minutes 30 seconds; zero or one parsed time
            // gives zero.
            var duration = timestamps.Count > 1 ? timestamps[^1] - timestamps[0] : TimeSpan.Zero;
            return (trackPoints.Count, duration);
        }

        /// <summary>
        /// Video "ride1" in "/res" maps to "/res/ride1.gpx".
        /// </summary>
        static TelemetryPaths GetTelemetryPaths(string videoName, string resourcesDirectory) =>
            new(Path.Combine(resourcesDirectory, videoName + ".gpx"));

        /// <summary>
        /// Both outputs are empty strings when nothing is selected; the method succeeds only if
        /// title and resources directory are both non-blank.
        /// </summary>
        static bool TryGetVideoContext(out string videoName, out string resourcesDirectory)
        {
            videoName = App.ViewModel?.SelectedGalleryItem?.Title ?? string.Empty;
            resourcesDirectory = App.ViewModel?.ResxDir ?? string.Empty;
            return !string.IsNullOrWhiteSpace(videoName) && !string.IsNullOrWhiteSpace(resourcesDirectory);
        }

        async Task ImportFromStravaAsync()
        {
            if (App.MainWindow is not { } owner || !TryGetVideoContext(out var videoName, out var resourcesDirectory))
                return;

            // The client is disposed when the method returns, after both the dialog and the
            // download have used it.
            using var client = new StravaClient(StravaClientOptions.FromEnvironment());
            var picker = new StravaActivityPickerViewModel(client);
            var view = new StravaActivityPicker { DataContext = picker };
            var dialog = new Window
            {
                Title = "Import from Strava",
                Width = 620,
                Height = 580,
                MinWidth = 520,
                MinHeight = 480,
                CanResize = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = view,
            };
            // The dialog result is the chosen activity; Cancel, or closing the window another way,
            // yields null and ends the import.
            view.ActivitySelected += (_, eventArgs) => dialog.Close(eventArgs.Activity);
            view.Cancelled += (_, _) => dialog.Close(null);
            if (await dialog.ShowDialog<StravaActivity?>(owner) is not { } activity)
                return;

            // The download writes straight into this folder, so it must exist first.
            Directory.CreateDirectory(resourcesDirectory);
            var paths = GetTelemetryPaths(videoName, resourcesDirectory);
            string importTemporaryPath = paths.ActiveGpxPath + ".importing";
            try
            {
                if (File.Exists(importTemporaryPath))
                    File.Delete(importTemporaryPath);

                await client.SaveActivityAsGpxAsync(activity, importTemporaryPath);
                // The summary is parsed on a background thread; the move below then replaces any
                // existing track for this video.
                var (pointCount, duration) = await Task.Run(() => ReadGpxSummary(importTemporaryPath));
                File.Move(importTemporaryPath, paths.ActiveGpxPath, true);

                var metadata = new TelemetryMetadata
                {
                    Origin = TelemetryOrigin.StravaImport,
                    OriginalDisplayName = activity.Name,
                    GpxFileName = Path.GetFileName(paths.ActiveGpxPath),
                    ExternalActivityId = activity.Id.ToString(CultureInfo.InvariantCulture),
                    StartOffset = TimeSpan.Zero,
                };
                CreateSource(metadata, videoName, paths.ActiveGpxPath, pointCount, duration);
                // The item flags are updated on the UI thread because the preceding awaits may
                // resume elsewhere.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (App.ViewModel?.SelectedGalleryItem is { } item)
                    {
                        item.HasTelemetry = true;
                        item.TelemetryOrigin = TelemetryOrigin.StravaImport;
                    }
                });
            }
            finally
            {
                if (File.Exists(importTemporaryPath))
                    File.Delete(importTemporaryPath);
            }
        }

        /// <summary>
        /// Only raises SyncRequested; the subscribers do the syncing.
        /// </summary>
        void SyncTelemetry() => SyncRequested?.Invoke(this, EventArgs.Empty);

        async Task RemoveExternalTelemetry()
        {
            if (App.ViewModel is not { SelectedGalleryItem: { } item })
                return;

            // The JSON settings path has no extension, and the track is the same path with ".gpx".
            string jsonPath = Path.Combine(App.ViewModel.ResxDir, item.Title);
            string gpxPath = Path.Combine(App.ViewModel.ResxDir, item.Title) + ".gpx";
            // With no track file on disk there is nothing to remove.
            if (!File.Exists(gpxPath))
                return;

            // Resetting the singleton after deleting the track keeps stale points from staying in
            // use.
            File.Delete(gpxPath);
            Telemetry.Instance.Reset();
            var galleryItem = App.ViewModel.SelectedGalleryItem;
            // Throws if the JSON settings file is missing. HasTelemetry becomes false only when a
            // TelemetryOrigin entry was actually removed; if the entry was absent it stays true.
            bool removed = await RemoveJsonFieldAsync(jsonPath, nameof(GalleryItem.TelemetryOrigin));
            galleryItem!.HasTelemetry = !removed;
        }
    }
}
