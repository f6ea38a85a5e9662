/*
 * Imports videos and project packages into the gallery and joins gallery recordings into one
 * combined recording. Every import path ends in AddItem, which extracts frames, a cover and GPS
 * telemetry, persists the item through ProjectRepository and puts it at the top of the gallery.
 * Import(paths) can open a package, add files one by one, or concatenate chapter files first and
 * add the result. ImportCombined composes several items into one video with a merged GPX track and
 * a generated timeline. The instance shares resourceDir, read once at construction, and _cts, the
 * cancellation source of the Import run in progress; IsInProgress placeholder items are removed
 * again by CleanUp.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Alvilix.ME;
using Alvilix.Metrics;
using Alvilix.Models;
using Alvilix.MP4Reader;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalneTro.Classes;
using JalneTro.Exporter;
using JalneTro.Rendering;
using JalneTro.ViewModels;
using JalneTro.Views;
using System.Reactive.Linq;
using System.Runtime.ExceptionServices;

namespace JalneTro.Helpers;

class ImportHelper
{
    /// <summary>
    /// Read once in the constructor from App.ViewModel?.ResxDir, so it stays null if the view model
    /// did not exist yet; every cover, frame, GPX, timeline and metadata path below is built under
    /// it.
    /// </summary>
    string resourceDir;
    /// <summary>
    /// Holds the source of the Import run in progress: each Import call swaps in its own and
    /// cancels the previous one, and Cancel reads it. ImportCombined never touches it and only
    /// honours the caller's token.
    /// </summary>
    CancellationTokenSource _cts;

    public ImportHelper()
    {
        resourceDir = App.ViewModel?.ResxDir;
    }

    public void Cancel()
    {
        _cts?.Cancel();
    }

    /// <summary>
    /// Items are used by position: path i, span i and clip i all refer to items[i]. When
    /// existingTimeline is given, only items[0] and items[1] are read, so at least two items are
    /// needed. Returns the added gallery item; on any failure, cancellation included, the partly
    /// created item and files are removed and the original exception is rethrown.
    /// </summary>
    public async Task<GalleryItem> ImportCombined(
        IReadOnlyList<GalleryItem> items,
        string outputPath,
        CancellationToken token,
        TimelineSaveModel existingTimeline = null,
        int insertionIndex = 0,
        IList<WidgetConfig> widgets = null,
        Action<double> progress = null)
    {
        var paths = items.Select(item => item.VideoFilePath).ToArray();
        // Each item becomes a RecordingClip of its session, its measured file duration and a GPX
        // offset; the resulting spans drive the composition durations, the GPS merge and the
        // timeline, and spans[^1].End is taken as the combined length.
        var spans = await Task.Run(
            () => RecordingComposition.Build(items.Select(item =>
            {
                var session = item.ProjectId;
                var duration = MediaConcatenator.Duration(item.VideoFilePath);
                // Only external or derived tracks carry the item's offset into the clip; embedded
                // or missing telemetry contributes an offset of 0.
                var usesGpx = item.TelemetryOrigin is TelemetryOrigin.Gpx
                           or TelemetryOrigin.Fit or TelemetryOrigin.Strava
                           or TelemetryOrigin.DerivedFromSpeed
                           or TelemetryOrigin.DerivedFromGpsPath;
                var gpxOffset = usesGpx ? item.TelemetryOffsetSeconds : 0;
                return new RecordingClip(session, duration, gpxOffset);
            })),
            token);

        // This check sits before the try, so throwing here never reaches the catch that deletes
        // outputPath and the GPX, and existing files with those names are left alone.
        var gpx = Path.Combine(resourceDir, Path.GetFileNameWithoutExtension(outputPath) + ".gpx");
        if (File.Exists(outputPath) || File.Exists(gpx))
            throw new IOException("Choose a new filename for the combined recording.");

        try
        {
            await Task.Run(
                () => TimelineMediaComposer.Compose(paths, outputPath,
                    [.. spans.Select(span => span.Duration)], token, progress),
                token);
            // The returned seconds are stored negated as the telemetry offset, both on the gallery
            // item and in the metadata file.
            double gpsToRideSeconds = await Task.Run(
                () => RecordingGpsMerger.Write(items, spans, resourceDir, gpx), token);
            // Task.Run only observes the token before the delegate starts, so a cancellation
            // during the merge is caught here before the item is added.
            token.ThrowIfCancellationRequested();

            // preparedGpx is true when the merged track was written, so AddItem treats it as
            // telemetry without extracting from the video. AddItem returns quietly on a duplicate
            // or a missing file, which is why the lookup below can come back empty.
            await AddItem(outputPath, App.ViewModel, token, paths, File.Exists(gpx));
            GalleryItem added = App.ViewModel.GalleryItems
                .FirstOrDefault(item => item.VideoFilePath == outputPath);
            if (added is null)
                throw new IOException("The combined recording could not be added to the gallery.");
            added.DurationSeconds = spans[^1].End;
            added.TelemetryOffsetSeconds = -gpsToRideSeconds;
            // AddItem marks any telemetry as Embedded; here it is corrected to Gpx because the
            // track came from the merge.
            added.TelemetryOrigin = added.HasTelemetry
                ? TelemetryOrigin.Gpx
                : TelemetryOrigin.None;
            await ProjectRepository.SaveAsync(resourceDir, added, true);

            // The generated timeline has one base video track with one clip per input item;
            // SourceStart equals Start because every clip points into the combined file at its own
            // position, and the source, maximum and original durations are all the combined
            // length.
            var duration = TimeSpan.FromSeconds(spans[^1].End);
            var timeline = new TimelineSaveModel
            {
                TotalDuration = duration,
                InitialTotalDurationSet = true,
                Tracks =
                [
                    new TrackSaveModel
                    {
                        Name = "Video",
                        IsBaseVideo = true,
                        Height = 70,
                        Clips =
                        [
                            .. spans.Select((span, index) => new ClipSaveModel
                            {
                                Name = items[index].Title,
                                ColorHex = "#79AAFA",
                                Start = TimeSpan.FromSeconds(span.Start),
                                End = TimeSpan.FromSeconds(span.End),
                                Duration = TimeSpan.FromSeconds(span.Duration),
                                SourceStart = TimeSpan.FromSeconds(span.Start),
                                SourceDuration = duration,
                                MaxDuration = duration,
                                OriginalDuration = duration
                            })
                        ]
                    }
                ]
            };

            // With an existing timeline, the generated one is discarded and replaced by inserting
            // the second item's span into it. The title joins the first two titles with " + ",
            // framing and rotation come from the first item, and the widgets file and project are
            // saved again.
            if (existingTimeline is not null)
            {
                timeline = TimelineRecordingInsertion.Insert(
                    existingTimeline,
                    items[1].Title,
                    TimeSpan.FromSeconds(spans[0].Duration),
                    TimeSpan.FromSeconds(spans[1].Duration),
                    insertionIndex,
                    widgets ?? []);
                added.Title = $"{items[0].Title} + {items[1].Title}";
                added.Framing = items[0].Framing;
                added.VideoRotationDegrees = items[0].VideoRotationDegrees;
                await File.WriteAllTextAsync(
                    ProjectRepository.GetWidgetPath(resourceDir, added),
                    JsonConvert.SerializeObject(widgets), token);
                await ProjectRepository.SaveAsync(resourceDir, added, true);
            }

            // The same JSON goes to the repository timeline path and to
            // resourceDir/<stem>_timeline.json, the path ImportProjectPackage also falls back to
            // when it has no gallery item.
            string serialized = JsonConvert.SerializeObject(timeline);
            await File.WriteAllTextAsync(
                ProjectRepository.GetTimelinePath(resourceDir, added), serialized, token);
            await File.WriteAllTextAsync(
                Path.Combine(resourceDir, Path.GetFileNameWithoutExtension(outputPath) + "_timeline.json"),
                serialized, token);

            // The metadata file is resourceDir/<stem> with no extension; existing JSON is read and
            // kept so that only the offset and origin keys change.
            string metadataPath = Path.Combine(resourceDir, Path.GetFileNameWithoutExtension(outputPath));
            JObject metadata = File.Exists(metadataPath)
                ? JObject.Parse(await File.ReadAllTextAsync(metadataPath, token))
                : new JObject();
            metadata["TelemetryOffsetSeconds"] = -gpsToRideSeconds;
            metadata["TelemetryOrigin"] = added.TelemetryOrigin.ToString();
            await File.WriteAllTextAsync(metadataPath, metadata.ToString(), token);

            return added;
        }
        catch (Exception exception)
        {
            // Undo runs in reverse: the gallery entry, its repository data and its workspace media
            // entries (with the workspace saved) go first, then the output video and GPX are
            // deleted.
            var added = App.ViewModel?.GalleryItems.FirstOrDefault(item => item.VideoFilePath == outputPath);
            if (added is not null)
            {
                ProjectRepository.Delete(resourceDir, added);
                App.ViewModel.GalleryItems.Remove(added);
                var workspace = App.ViewModel.CurrentProject;
                if (workspace is not null)
                {
                    workspace.MediaItems.RemoveAll(item => item.ProjectId == added.ProjectId);
                    await App.ViewModel.SaveWorkspaceAsync(workspace, true);
                }
            }
            if (File.Exists(outputPath)) File.Delete(outputPath);
            if (File.Exists(gpx)) File.Delete(gpx);
            // Rethrows with the original stack trace; the plain throw after it is never reached
            // and only lets this path end without a return value.
            ExceptionDispatchInfo.Capture(exception).Throw();
            throw;
        }
    }

    public async Task Import(string filePath)
    {
        await Import(new[] { filePath });
    }

    /// <summary>
    /// Runs one import at a time per instance: starting a new run cancels the previous one through
    /// the exchanged source.
    /// </summary>
    public async Task Import(IEnumerable<string> filePaths)
    {
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _cts, cts)?.Cancel();
        var token = cts.Token;
        // Stays null until a merge target is chosen, so the catch blocks delete only a
        // concatenation this run began.
        string mergedOutputPath = null;

        try
        {
            List<string> paths = filePaths.ToList();
            // A .jalnetro file anywhere in the selection wins and every other path is ignored.
            string projectPath = paths.FirstOrDefault(path =>
                string.Equals(Path.GetExtension(path), ".jalnetro", StringComparison.OrdinalIgnoreCase));
            if (projectPath is not null)
            {
                await ImportProjectPackage(projectPath, token);
                return;
            }

            // Files are put in planner order and missing ones are dropped; an empty result
            // returns, and the finally block still runs CleanUp.
            var orderedPaths = MediaChapterPlanner.Order(paths).Where(File.Exists).ToList();
            if (orderedPaths.Count == 0) return;
            token.ThrowIfCancellationRequested();

            var viewModel = App.MainWindow?.DataContext as MainWindowViewModel;
            if (orderedPaths.Count == 1)
            {
                await AddItem(orderedPaths[0], viewModel, token);
                return;
            }

            // Chapters are merged only when the planner sees one chaptered recording and the
            // streams can be copied without re-encoding; otherwise each file is added on its own,
            // in planner order, with a cancellation check before each.
            bool canMerge = MediaChapterPlanner.ShouldMergeAsChapters(orderedPaths)
                && await Task.Run(() => MediaConcatenator.CanStreamCopy(orderedPaths, token), token);
            if (!canMerge)
            {
                foreach (string path in orderedPaths)
                {
                    token.ThrowIfCancellationRequested();
                    await AddItem(path, viewModel, token);
                }
                return;
            }

            MediaChapterPlanner.ValidateSingleRecordingSession(orderedPaths);
            await Task.Run(() =>
                MediaConcatenator.ValidateInputs(orderedPaths, token), token);
            // Mac App Store builds write the merged file under resourceDir/Recordings; other
            // builds pass null and let the planner choose the location.
            var recordingsDirectory = DesktopDistribution.IsMacAppStore
                ? Path.Combine(resourceDir, "Recordings")
                : null;
            if (recordingsDirectory is not null) Directory.CreateDirectory(recordingsDirectory);
            mergedOutputPath = MediaChapterPlanner.GetAvailableOutputPath(orderedPaths, recordingsDirectory);
            // The placeholder shows progress while concatenating; CleanUp in the finally block
            // removes it along with any other IsInProgress item.
            viewModel?.GalleryItems.Insert(0, new GalleryItem { IsInProgress = true });
            if (viewModel is not null) viewModel.IsEmptyGallery = false;
            await Task.Run(
                () => MediaConcatenator.Concatenate(orderedPaths, mergedOutputPath, token),
                token);
            // The chapter paths are passed as sources so AddItem extracts GPS from each chapter
            // and merges the tracks to match the joined video.
            await AddItem(mergedOutputPath, viewModel, token, orderedPaths);
        }
        catch (OperationCanceledException)
        {
            if (!string.IsNullOrWhiteSpace(mergedOutputPath) && File.Exists(mergedOutputPath))
                File.Delete(mergedOutputPath);
        }
        catch (Exception ex)
        {
            if (!string.IsNullOrWhiteSpace(mergedOutputPath) && File.Exists(mergedOutputPath))
                File.Delete(mergedOutputPath);
            App.Log.Error("Import error: " + ex.Message);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                CxMessageBox.Show(ex.Message, Icon.Error);
            });
        }
        finally
        {
            CleanUp();
            Interlocked.CompareExchange(ref _cts, null, cts);
            cts.Dispose();
        }
    }

    /// <summary>
    /// Picker entry point: each chosen file goes through
    /// MacAppStoreFileAccess.KeepSelectedFileAsync and is disposed afterwards; blank paths are
    /// skipped, and nothing is imported when no path remains.
    /// </summary>
    public async Task Import()
    {
        try
        {
            IStorageProvider storage = App.MainWindow.StorageProvider;
            var options = new FilePickerOpenOptions
            {
                AllowMultiple = true,
                Title = "Select videos or a JalneTro project",
                FileTypeFilter =
                [
                    MediaFileTypes.Video,
                    new FilePickerFileType("JalneTro Projects")
                    {
                        Patterns = ["*.jalnetro"]
                    }
                ]
            };

            IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(options);

            var selectedPaths = new List<string>();
            foreach (IStorageFile f in files)
            {
                using (f)
                {
                    string path = await MacAppStoreFileAccess.KeepSelectedFileAsync(f);
                    if (!string.IsNullOrWhiteSpace(path)) selectedPaths.Add(path);
                }
            }
            if (selectedPaths.Count > 0) await Import(selectedPaths);
        }
        catch (Exception ex)
        {
            App.Log.Error("Import error: " + ex.Message);
            CxMessageBox.Show(ex.Message, Icon.Error);
        }
    }

    /// <summary>
    /// Unpacks the package into a fresh Projects/&lt;guid&gt;/assets folder, copies its telemetry
    /// next to the primary video's stem in resourceDir, adds the video if it is not in the gallery
    /// yet, then writes the package's timeline and widgets. Preferences are applied before the
    /// video check, so they stay changed even if that check throws.
    /// </summary>
    async Task ImportProjectPackage(string packagePath, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string assetDirectory = Path.Combine(resourceDir, "Projects",
            Guid.NewGuid().ToString("N"), "assets");
        var manifest = await Task.Run(
            () => ProjectPackageService.Load(packagePath, assetDirectory), token);
        UserPreferences.PreferredMeasurementSystem = manifest.MeasurementSystem;
        UserPreferences.ShowSmartEventMarkers = manifest.ShowHighlightMarkers;
        if (!File.Exists(manifest.PrimaryVideoPath))
        {
            throw new FileNotFoundException(
                "The source video referenced by this project could not be found. "
                + "Move the video back to its original location before opening the project.",
                manifest.PrimaryVideoPath);
        }

        var viewModel = App.MainWindow?.DataContext as MainWindowViewModel;
        // Gallery items are matched to the manifest's video path ignoring case.
        var item = viewModel?.GalleryItems.FirstOrDefault(item =>
            string.Equals(item.VideoFilePath, manifest.PrimaryVideoPath, StringComparison.OrdinalIgnoreCase));
        bool hasTelemetry = !string.IsNullOrEmpty(manifest.TelemetryPath);

        // A flight SRT with fewer than two samples is rejected; otherwise it is copied to
        // <stem>.flight.srt, overwriting an earlier copy.
        if (!string.IsNullOrEmpty(manifest.FlightTelemetryPath))
        {
            var samples = DroneSrt.Read(manifest.FlightTelemetryPath);
            if (samples is null || samples.Length < 2)
                throw new InvalidDataException("The packaged SRT contains no usable drone telemetry.");
            File.Copy(manifest.FlightTelemetryPath,
                Path.Combine(resourceDir, Path.GetFileNameWithoutExtension(manifest.PrimaryVideoPath) + ".flight.srt"),
                true);
        }

        if (hasTelemetry)
        {
            var parser = new GpxParser(manifest.TelemetryPath);
            // A GPS track with fewer than two points is rejected before it replaces <stem>.gpx.
            if (parser.GetTelemetryData().Count < 2)
                throw new InvalidDataException("The packaged GPS track contains no usable ride.");
            string telemetryPath = Path.Combine(resourceDir, Path.GetFileNameWithoutExtension(manifest.PrimaryVideoPath) + ".gpx");
            File.Copy(manifest.TelemetryPath, telemetryPath, true);
        }

        if (item is null)
        {
            // Only source paths that still exist are passed, and hasTelemetry makes AddItem use
            // the copied GPX instead of reading the video.
            await AddItem(manifest.PrimaryVideoPath, viewModel, token,
                manifest.SourceVideoPaths.Where(File.Exists).ToList(), hasTelemetry);
            item = viewModel?.GalleryItems.FirstOrDefault(item =>
                string.Equals(item.VideoFilePath, manifest.PrimaryVideoPath, StringComparison.OrdinalIgnoreCase));
        }

        string stem = Path.GetFileNameWithoutExtension(manifest.PrimaryVideoPath);
        Directory.CreateDirectory(resourceDir);
        // Without a gallery item, the stem-based paths in resourceDir are used instead of the
        // repository's.
        var timelinePath = item is null
            ? Path.Combine(resourceDir, stem + "_timeline.json")
            : ProjectRepository.GetTimelinePath(resourceDir, item);
        Directory.CreateDirectory(Path.GetDirectoryName(timelinePath));
        string timelineTemporary = timelinePath + ".tmp";
        // Writing to a .tmp file and then moving it over the target means an interrupted write
        // never leaves a half-written timeline or widget file.
        File.WriteAllText(timelineTemporary,
            System.Text.Json.JsonSerializer.Serialize(manifest.Timeline));
        File.Move(timelineTemporary, timelinePath, true);
        var widgetPath = item is null
            ? Path.Combine(resourceDir, stem + ".json")
            : ProjectRepository.GetWidgetPath(resourceDir, item);
        Directory.CreateDirectory(Path.GetDirectoryName(widgetPath));
        string widgetTemporary = widgetPath + ".tmp";
        File.WriteAllText(widgetTemporary, JsonConvert.SerializeObject(manifest.Widgets));
        File.Move(widgetTemporary, widgetPath, true);
        if (item is not null)
        {
            item.SourceVideoFilePaths = manifest.SourceVideoPaths;
            item.VideoRotationDegrees = manifest.VideoRotationDegrees;
            item.Framing = manifest.Framing;
            if (hasTelemetry)
            {
                item.HasTelemetry = true;
                item.TelemetryOrigin = TelemetryOrigin.Gpx;
                item.TelemetryOffsetSeconds = manifest.TelemetryOffsetSeconds;
                // AddItem persists before recording the imported GPX origin.
                // Repair that metadata immediately.
                string metadataPath = Path.Combine(resourceDir, stem);
                var metadata = File.Exists(metadataPath)
                    ? System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(metadataPath))!.AsObject()
                    : new System.Text.Json.Nodes.JsonObject();
                metadata["TelemetryOrigin"] = TelemetryOrigin.Gpx.ToString();
                metadata["TelemetryOffsetSeconds"] = manifest.TelemetryOffsetSeconds;
                File.WriteAllText(metadataPath, metadata.ToJsonString());
            }
            // item came from viewModel?.GalleryItems, so a non-null item means viewModel is not
            // null here.
            await viewModel!.SaveProjectAsync(item, true);
            viewModel.SelectedGalleryItem = item;
        }
    }

    /// <summary>
    /// Writes the cover to resourceDir/&lt;fileName&gt;.jpg and the frames into
    /// resourceDir/_&lt;fileName&gt;; videoOnly skips the cover. The token-free Task.Run cannot be
    /// cancelled once started.
    /// </summary>
    public Task ExtractFrames(string filePath, string fileName, bool videoOnly = false)
    {
        // Offload heavy operations to a background thread
        return Task.Run(() =>
        {
            string destinationPath = Path.Combine(resourceDir, fileName + ".jpg");
            string outputDir = Path.Combine(resourceDir, "_" + fileName);
            Directory.CreateDirectory(resourceDir);

            if (!videoOnly) FrameExtractor.GetFrameThumbnail(filePath, destinationPath);
            FrameExtractor.GetFrames(filePath, outputDir);
        });
    }

    /// <summary>
    /// Adds one video to the gallery and persists it. It returns without error for a missing file
    /// or a duplicate and rethrows every other failure to the caller.
    /// </summary>
    private async Task AddItem(
        string filePath,
        MainWindowViewModel viewModel,
        CancellationToken ct,
        IReadOnlyList<string> sourceVideoPaths = null,
        bool preparedGpx = false)
    {
        if (!File.Exists(filePath)) return;
        var fi = new FileInfo(filePath);

        // Strips the text after the last dot, so "ride.part1.mp4" gives the title "ride.part1".
        string fileName = fi.Name.Remove(fi.Name.LastIndexOf("."), fi.Extension.Length);
        // A duplicate needs both a path match and a title match, which may come from different
        // items; the lists are snapshots of the gallery.
        if (viewModel?.GalleryItems.ToList().Any(item => item.VideoFilePath == fi.FullName) == true
            && viewModel?.GalleryItems.ToList().Any(item => item.Title == fileName) == true)
        {
            await Dispatcher.UIThread.InvokeAsync(() => { CxMessageBox.Show("This video exists already in the gallery", Icon.Error); });
            return;
        }
        ct.ThrowIfCancellationRequested();

        GalleryItem videoItem = null;
        GalleryItem resultItem = null;
        try
        {
            // The placeholder is removed in the finally block whether the add succeeds or not.
            resultItem = new GalleryItem { IsInProgress = true };

            viewModel?.GalleryItems.Insert(0, resultItem);
            viewModel.IsEmptyGallery = false;
            await ExtractFrames(fi.FullName, fileName);
            ct.ThrowIfCancellationRequested();

            // Uses the same resourceDir stem that ExtractFrames has just written to.
            var cover = GetCover($"{resourceDir}/{fileName}");

            videoItem = new GalleryItem
            {
                Title = fileName,
                VideoFilePath = fi.FullName,
                SourceVideoFilePaths = sourceVideoPaths?.ToList() ?? [fi.FullName],
                Cover = cover
            };

            // preparedGpx skips extraction entirely; any telemetry is marked Embedded here, and
            // callers that supply their own GPX correct the origin afterwards.
            videoItem.HasTelemetry = preparedGpx || await ExtractTelemetry(fi, sourceVideoPaths);
            videoItem.TelemetryOrigin = videoItem.HasTelemetry ? TelemetryOrigin.Embedded : TelemetryOrigin.None;
            // The item is saved before it is shown or registered with the current project.
            await ProjectRepository.SaveAsync(resourceDir, videoItem, true);

            DesktopInsights.Client?.RecordEditingSession();
            DesktopInsights.Client?.Track("import_completed", null,
                videoItem.HasTelemetry ? "embedded_gps" : "no_embedded_gps");

            if (viewModel is not null)
            {
                viewModel.GalleryItems.Insert(0, videoItem);
                viewModel.IsEmptyGallery = false;
                await viewModel.RegisterMediaWithCurrentProjectAsync(videoItem);
            }
        }
        catch (OperationCanceledException)
        {
            CleanUp();
            File.Delete(Path.Combine(App.ViewModel.ResxDir, fileName));
            if (videoItem is not null) App.ViewModel?.GalleryItems.Remove(videoItem);
            App.ViewModel.IsEmptyGallery = App.ViewModel?.GalleryItems.Count == 0;
            throw;
        }
        catch (Exception ex)
        {
            App.Log.Error($"AddItem error: {ex.Message}");
            DesktopInsights.Client?.Track("import_failed");
            DesktopInsights.RecordError(ex);
            throw;
        }
        finally
        {
            if (resultItem is not null) viewModel.GalleryItems.Remove(resultItem);
        }
    }

    /// <summary>
    /// Take(1) scrolls the gallery list to the top on the first ScrollViewer value and then ends
    /// the subscription; afterwards every placeholder is removed.
    /// </summary>
    private void CleanUp()
    {
        App.MainWindow?.GetControl<GalleryView>("galleryView")?.GetControl<ListBox>("galleryItems")?.GetObservable(ListBox.ScrollProperty)
            .OfType<ScrollViewer>().Take(1).Subscribe(sv => sv.ScrollToHome());
        RemoveTempItems();
    }

    private void RemoveTempItems()
    {
        // The placeholders are copied into a list first so the gallery is not changed while it is
        // being enumerated.
        var items = App.ViewModel?.GalleryItems.Where(x => x.IsInProgress).ToList();
        foreach (var it in items)
        {
            if (it is not null)
                App.ViewModel?.GalleryItems.Remove(it);
        }
    }

    private Bitmap GetCover(string fileName) => Backend.LoadCover(fileName);

    /// <summary>
    /// The output is resourceDir/&lt;name&gt;.gpx, for example clip.mp4 gives clip.gpx. With
    /// several sources, each chapter is extracted to a temporary .importing file and merged only if
    /// all of them gave a track; with three sources and two tracks the result is false and nothing
    /// is merged. The temporary files are deleted in every case.
    /// </summary>
    Task<bool> ExtractTelemetry(FileInfo fi, IReadOnlyList<string> sourceVideoPaths = null)
    {
        return Task.Run(() =>
        {
            string fileName = fi.Name.Replace(fi.Extension, ".gpx");
            string outputPath = Path.Combine(resourceDir, fileName);

            // A recording represented by several chunks must have
            // a GPS trace whose timestamps match the concatenated video.
            if (sourceVideoPaths is not null && sourceVideoPaths.Count > 1)
            {
                var chapterPaths = new List<string>();
                var readable = new List<string>();
                try
                {
                    for (int index = 0; index < sourceVideoPaths.Count; index++)
                    {
                        string path = $"{outputPath}.chapter-{index}.importing";
                        chapterPaths.Add(path);
                        if (ExtractTelemetryToFile(new FileInfo(sourceVideoPaths[index]), path))
                            readable.Add(path);
                    }
                    return readable.Count == sourceVideoPaths.Count
                        && GpxChapterMerger.Merge(readable, outputPath, fi.Name);
                }
                finally
                {
                    foreach (string path in chapterPaths)
                        if (File.Exists(path)) File.Delete(path);
                }
            }

            return ExtractTelemetryToFile(fi, outputPath);
        });
    }

    /// <summary>
    /// Opens the video read-only with shared read access, parses its GPMF telemetry and exports it
    /// as GPX, returning whether the export succeeded.
    /// </summary>
    static bool ExtractTelemetryToFile(FileInfo fi, string outputPath)
    {
        try
        {
            using var stream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            var reader = new MP4MetadataReader(stream);
            reader.ProcessGPMFTelemetry();
            return Alvilix.MP4Reader.Export.ExportToFile(reader, outputPath, ExportFormat.GPX);
        }
        catch
        {
            // If telemetry extraction fails, we proceed without GPS features for this item
            return false;
        }
    }
}
