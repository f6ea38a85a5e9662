/*
 * Imports MP4 videos or a .jalnetro project package into the gallery. The path-based Import
 * cancels any import still running through the shared _cts, then routes a package to
 * ImportProjectPackage. Otherwise it orders the existing files and adds them one by one, or first
 * concatenates them into a single merged video when the planner treats them as chapters. AddItem
 * shows a placeholder, extracts frames and a cover, writes GPX telemetry (per chapter, then
 * merged), saves the project and inserts the finished item. CleanUp runs in Import's finally to
 * remove every in-progress placeholder and scroll the gallery to its top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Alvilix.ME;
using Alvilix.Metrics;
using Alvilix.MP4Reader;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using JalneTro.Classes;
using JalneTro.Exporter;
using JalneTro.ViewModels;
using JalneTro.Views;

namespace JalneTro.Helpers
{
    class ImportHelper
    {
        /// <summary>
        /// Read once at construction from App.ViewModel. Every output path below is built under
        /// this directory.
        /// </summary>
        private string resourceDir;
        /// <summary>
        /// Token source of the import currently running. Cancel() signals it, and each new Import
        /// replaces it.
        /// </summary>
        private CancellationTokenSource _cts;

        public ImportHelper()
        {
            resourceDir = App.ViewModel?.ResxDir;
        }

        public void Cancel() => _cts?.Cancel();

        public async Task Import(string filePath) => await Import([filePath]);

        public async Task Import(IEnumerable<string> filePaths)
        {
            var cts = new CancellationTokenSource();
            // Installs the new source and cancels the one it replaces, so starting an import stops
            // any earlier one still in progress.
            Interlocked.Exchange(ref _cts, cts)?.Cancel();
            var token = cts.Token;
            string mergedOutputPath = null;

            try
            {
                var paths = filePaths.ToList();
                // A project package takes priority: if any chosen path ends in .jalnetro (case
                // ignored), only the first such package is opened and every other selected file is
                // ignored.
                var packagePath = paths.FirstOrDefault(path =>
                    string.Equals(Path.GetExtension(path), ".jalnetro",
                        StringComparison.OrdinalIgnoreCase));
                if (packagePath != null)
                {
                    await ImportProjectPackage(packagePath, token);
                    return;
                }

                // Missing files are dropped after ordering. If none remain, the import ends
                // without a message.
                var orderedPaths = MediaChapterPlanner.Order(paths).Where(File.Exists).ToList();
                if (orderedPaths.Count == 0)
                    return;

                token.ThrowIfCancellationRequested();
                var viewModel = (App.MainWindow?.DataContext as MainWindowViewModel);

                if (orderedPaths.Count == 1)
                {
                    await AddItem(orderedPaths[0], viewModel, token);
                    return;
                }

                // Files that are not chapters of one recording are added as separate gallery
                // items. Cancellation is checked before each one.
                if (!MediaChapterPlanner.ShouldMergeAsChapters(orderedPaths))
                {
                    foreach (var path in orderedPaths)
                    {
                        token.ThrowIfCancellationRequested();
                        await AddItem(path, viewModel, token);
                    }

                    return;
                }

                // Merge path: validation runs before any output exists. The merged file gets a
                // free path, and a placeholder is shown during the slow concatenation. The
                // original files are passed on so telemetry is read from each chapter.
                MediaChapterPlanner.ValidateSingleRecordingSession(orderedPaths);

                await Task.Run(() => MediaConcatenator.ValidateInputs(orderedPaths, token), token);
                mergedOutputPath = MediaChapterPlanner.GetAvailableOutputPath(orderedPaths);

                viewModel?.GalleryItems.Insert(0, new GalleryItem { IsInProgress = true });
                if (viewModel != null) viewModel.IsEmptyGallery = false;

                await Task.Run(() => MediaConcatenator.Concatenate(orderedPaths, mergedOutputPath, token), token);
                await AddItem(mergedOutputPath, viewModel, token, sourceVideoPaths: orderedPaths);
            }
            catch (OperationCanceledException)
            {
                // A cancelled import shows no message, but a partly written merged file is
                // deleted.
                if (!string.IsNullOrWhiteSpace(mergedOutputPath) && File.Exists(mergedOutputPath))
                    File.Delete(mergedOutputPath);
            }
            catch (Exception ex)
            {
                // Other failures also delete the merged output, then log the error and show it in
                // a message box on the UI thread.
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
                // Clears _cts only if it still holds this run's source, so a newer import's source
                // is not dropped when this run finishes.
                Interlocked.CompareExchange(ref _cts, null, cts);
                cts.Dispose();
            }
        }

        /// <summary>
        /// Lets the user pick several MP4 files or a project through the window's file picker.
        /// Cancelling the picker gives no paths, and nothing is imported.
        /// </summary>
        public async Task Import()
        {
            try
            {
                var storageProvider = App.MainWindow.StorageProvider;
                var options = new FilePickerOpenOptions
                {
                    AllowMultiple = true,
                    Title = "Select videos or a JalneTro project",
                    FileTypeFilter = new List<FilePickerFileType>
                    {
                        new FilePickerFileType("Media Files") { Patterns = new List<string> { "*.mp4", "*.MP4" } },
                        new FilePickerFileType("JalneTro Projects") { Patterns = new List<string> { "*.jalnetro" } }
                    }
                };

                var files = await storageProvider.OpenFilePickerAsync(options);
                var paths = files.Select(file => file.Path.LocalPath).ToList();
                if (paths.Count > 0)
                    await Import(paths);
            }
            catch (Exception ex)
            {
                App.Log.Error("Import error: " + ex.Message);
                CxMessageBox.Show(ex.Message, Icon.Error);
            }
        }

        /// <summary>
        /// Loads the package manifest on the thread pool, extracting its assets into
        /// Projects/&lt;package name&gt;/assets. It then applies the manifest's preferences and
        /// makes sure the gallery has an item for the primary video. Last, it writes the timeline
        /// and widget files for that item.
        /// </summary>
        private async Task ImportProjectPackage(string packagePath, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var packageName = Path.GetFileNameWithoutExtension(packagePath);
            var assetDirectory = Path.Combine(resourceDir, "Projects", packageName, "assets");
            var manifest = await Task.Run(
                () => ProjectPackageService.Load(packagePath, assetDirectory),
                token);

            UserPreferences.PreferredMeasurementSystem = manifest.MeasurementSystem;
            UserPreferences.ShowSmartEventMarkers = manifest.ShowHighlightMarkers;

            if (!File.Exists(manifest.PrimaryVideoPath))
                throw new FileNotFoundException(
                    "The source video referenced by this project could not be found. Move the video back to its original location before opening the project.",
                    manifest.PrimaryVideoPath);

            var viewModel = (App.MainWindow?.DataContext as MainWindowViewModel);
            // Gallery items are matched to the manifest's video by path, ignoring case.
            var existing = viewModel?.GalleryItems.FirstOrDefault(item =>
                string.Equals(item.VideoFilePath, manifest.PrimaryVideoPath, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                // Only source videos that still exist are passed on for telemetry extraction.
                await AddItem(
                    manifest.PrimaryVideoPath,
                    viewModel,
                    token,
                    manifest.SourceVideoPaths.Where(File.Exists).ToList());
                // Looked up again because AddItem inserts a new instance. It stays null if there
                // is no view model or AddItem returned early (duplicate or missing file).
                existing = viewModel?.GalleryItems.FirstOrDefault(item =>
                    string.Equals(item.VideoFilePath, manifest.PrimaryVideoPath, StringComparison.OrdinalIgnoreCase));
            }

            var baseName = Path.GetFileNameWithoutExtension(manifest.PrimaryVideoPath);
            Directory.CreateDirectory(resourceDir);

            // With no gallery item, the timeline falls back to <video base name>_timeline.json in
            // the root of the resource directory.
            var timelinePath = existing == null
                ? Path.Combine(resourceDir, $"{baseName}_timeline.json")
                : ProjectRepository.GetTimelinePath(resourceDir, existing);
            Directory.CreateDirectory(Path.GetDirectoryName(timelinePath));
            // The JSON is written to a .tmp file first, then moved over the target with overwrite.
            // The old file is replaced only after the new one is fully written.
            var tempTimelinePath = timelinePath + ".tmp";
            // The timeline is serialized with System.Text.Json, while the widgets below use
            // Newtonsoft.Json.
            File.WriteAllText(tempTimelinePath,
                System.Text.Json.JsonSerializer.Serialize(manifest.Timeline));
            File.Move(tempTimelinePath, timelinePath, true);

            var widgetPath = existing == null
                ? Path.Combine(resourceDir, $"{baseName}.json")
                : ProjectRepository.GetWidgetPath(resourceDir, existing);
            Directory.CreateDirectory(Path.GetDirectoryName(widgetPath));
            var tempWidgetPath = widgetPath + ".tmp";
            File.WriteAllText(tempWidgetPath,
                JsonConvert.SerializeObject(manifest.Widgets));
            File.Move(tempWidgetPath, widgetPath, true);

            // Only an item found or created here takes the manifest's full source path list and
            // its rotation, and is saved and selected.
            if (existing != null)
            {
                existing.SourceVideoFilePaths = manifest.SourceVideoPaths;
                existing.VideoRotationDegrees = manifest.VideoRotationDegrees;
                await viewModel.SaveProjectAsync(existing);
                viewModel.SelectedGalleryItem = existing;
            }
        }

        /// <summary>
        /// Runs on the thread pool. It writes &lt;fileName&gt;.jpg as the thumbnail, unless
        /// videoOnly is set, and writes the frames under _&lt;fileName&gt; in the resource
        /// directory.
        /// </summary>
        public Task ExtractFrames(string filePath, string fileName, bool videoOnly = false) => Task.Run(() =>
        {
            string imageFilePath = Path.Combine(resourceDir, $"{fileName}.jpg");
            string coverFilePath = Path.Combine(resourceDir, $"_{fileName}");
            Directory.CreateDirectory(this.resourceDir);

            if (!videoOnly)
                FrameExtractor.GetFrameThumbnail(filePath, imageFilePath);
            FrameExtractor.GetFrames(filePath, coverFilePath);
        });

        private async Task AddItem(
            string filePath,
            MainWindowViewModel viewModel,
            CancellationToken ct,
            IReadOnlyList<string> sourceVideoPaths = null)
        {
            if (!File.Exists(filePath)) return;
            var fi = new FileInfo(filePath);
            // Strips the extension: for "ride.MP4", LastIndexOf(".") is 4 and the extension length
            // is 4, which leaves "ride".
            var fileName = fi.Name.Remove(fi.Name.LastIndexOf("."), fi.Extension.Length);

            // The import is rejected when some gallery item already has this full path and some
            // item has this title. The two checks are made independently.
            if (viewModel != null &&
                viewModel.GalleryItems.ToList().Any(item => item.VideoFilePath == fi.FullName) &&
                viewModel.GalleryItems.ToList().Any(item => item.Title == fileName))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    CxMessageBox.Show("This video exists already in the gallery", Icon.Error));
                return;
            }

            ct.ThrowIfCancellationRequested();

            GalleryItem galleryItem = null;
            try
            {
                // The placeholder is not removed here. CleanUp in Import's finally removes it
                // together with any other in-progress item.
                var placeholder = new GalleryItem { IsInProgress = true };
                viewModel?.GalleryItems.Insert(0, placeholder);
                viewModel.IsEmptyGallery = false;

                await ExtractFrames(fi.FullName, fileName);

                // The cover is loaded from resourceDir/<fileName>, next to the frames
                // ExtractFrames just wrote.
                var cover = GetCover($"{resourceDir}/{fileName}");
                galleryItem = new GalleryItem
                {
                    Title = fileName,
                    VideoFilePath = fi.FullName,
                    SourceVideoFilePaths = sourceVideoPaths?.ToList() ?? [fi.FullName],
                    Cover = cover
                };

                galleryItem.HasTelemetry = await ExtractTelemetry(fi, sourceVideoPaths);
                galleryItem.TelemetryOrigin = galleryItem.HasTelemetry
                    ? TelemetryOrigin.ExtractedFromVideo
                    : TelemetryOrigin.None;
                // The project is saved before the item appears in the gallery.
                await ProjectRepository.SaveAsync(resourceDir, galleryItem);
                DesktopInsights.Client?.RecordEditingSession();
                DesktopInsights.Client?.Track(
                    "import_completed",
                    detail: galleryItem.HasTelemetry ? "embedded_gps" : "no_embedded_gps");

                if (viewModel != null)
                {
                    viewModel.GalleryItems.Insert(0, galleryItem);
                    viewModel.IsEmptyGallery = false;
                    await viewModel.RegisterMediaWithCurrentProjectAsync(galleryItem);
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation, placeholders are cleared and a file named <fileName> (no
                // extension) in ResxDir is deleted. The empty-gallery flag is recomputed, then the
                // exception is rethrown so Import can remove any merged output.
                CleanUp();
                File.Delete(Path.Combine(App.ViewModel.ResxDir, fileName));
                if (galleryItem != null)
                    App.ViewModel?.GalleryItems.Remove(galleryItem);
                App.ViewModel.IsEmptyGallery = App.ViewModel?.GalleryItems.Count == 0;
                throw;
            }
            catch (Exception ex)
            {
                // Other errors are logged and reported to insights, then rethrown for Import to
                // show to the user.
                App.Log.Error("AddItem error: " + ex.Message);
                DesktopInsights.Client?.Track("import_failed");
                DesktopInsights.RecordError(ex);
                throw;
            }
        }

        private void CleanUp()
        {
            // Take(1) scrolls the gallery's ScrollViewer to the top once, as soon as the ListBox
            // exposes one.
            var galleryView = App.MainWindow?.GetControl<GalleryView>("galleryView");
            if (galleryView != null)
            {
                var gallery = galleryView.GetControl<ListBox>("galleryItems");
                if (gallery != null)
                    gallery.GetObservable(ListBox.ScrollProperty).OfType<ScrollViewer>()
                           .Take(1).Subscribe(sv => sv.ScrollToHome());
            }

            RemoveTempItems();
        }

        private void RemoveTempItems()
        {
            // ToList takes a snapshot, so removing items does not change the collection being
            // enumerated.
            foreach (var item in App.ViewModel?.GalleryItems.Where(x => x.IsInProgress).ToList())
            {
                if (item != null)
                    App.ViewModel?.GalleryItems.Remove(item);
            }
        }

        private Bitmap GetCover(string fileName) => Classes.Backend.LoadCover(fileName);

        private Task<bool> ExtractTelemetry(
            FileInfo fi,
            IReadOnlyList<string> sourceVideoPaths = null) => Task.Run(() =>
        {
            // The extension is swapped for .gpx: "ride.mp4" becomes "ride.gpx" in the resource
            // directory.
            var outputFileName = fi.Name.Replace(fi.Extension, ".gpx");
            var resultPath = Path.Combine(resourceDir, outputFileName);

            // For merged videos, each chapter is exported to <result>.chapter-i.importing, and
            // merging happens only if every chapter produced telemetry. For example, with 3
            // sources and 2 successes the result is false and no GPX is merged. The finally block
            // deletes every temporary chapter file either way.
            if (sourceVideoPaths != null && sourceVideoPaths.Count > 1)
            {
                var temporaryPaths = new List<string>();
                var chapterPaths = new List<string>();
                try
                {
                    for (int i = 0; i < sourceVideoPaths.Count; i++)
                    {
                        var chapterPath = resultPath + $".chapter-{i}.importing";
                        temporaryPaths.Add(chapterPath);
                        if (ExtractTelemetryToFile(new FileInfo(sourceVideoPaths[i]), chapterPath))
                            chapterPaths.Add(chapterPath);
                    }

                    return chapterPaths.Count == sourceVideoPaths.Count &&
                           GpxChapterMerger.Merge(chapterPaths, resultPath, fi.Name);
                }
                finally
                {
                    foreach (var path in temporaryPaths)
                    {
                        if (File.Exists(path))
                            File.Delete(path);
                    }
                }
            }

            // A single or missing source list exports straight from the video itself.
            return ExtractTelemetryToFile(fi, resultPath);
        });

        /// <summary>
        /// Opens the video read-only, parses its GPMF telemetry and exports it as GPX. Any
        /// exception yields false, so a video without telemetry still imports.
        /// </summary>
        private static bool ExtractTelemetryToFile(FileInfo fi, string outputPath)
        {
            try
            {
                using var fileStream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                var reader = new Alvilix.MP4Reader.MP4MetadataReader(fileStream);
                reader.ProcessGPMFTelemetry();
                return Export.ExportToFile(reader, outputPath, ExportFormat.GPX);
            }
            catch
            {
                return false;
            }
        }
    }

}
