/*
 * Stores each video project as its own folder under a Projects root inside the cache directory,
 * holding project.json, cover.jpg and timeline and widget files, and groups projects into
 * workspaces kept in one shared index file. LoadAndMigrateAsync reads the existing project folders
 * first. It then moves items from the older flat cache layout into folders of their own, recording
 * normalized video paths in a migration index so each legacy item is migrated once. Writes go to a
 * ".tmp" file that is then moved over the target. The path helpers assign a project id on first
 * use, so asking for a path can change the item.
 */
using Avalonia.Media.Imaging;
using Alvilix.ME;
using Newtonsoft.Json;
using JalneTro.Models;
using JalneTro.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalneTro.Classes;

internal static class ProjectRepository
{
    private const string ProjectFileName = "project.json";
    private const string MigrationIndexFileName = "legacy-migrations.json";
    private const string WorkspaceIndexFileName = "workspaces.json";
    /// <summary>
    /// Gate serializes every SaveAsync call across all projects, and WorkspaceGate serializes
    /// writes of the workspace index; the migration index is read and written without either gate.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly SemaphoreSlim WorkspaceGate = new(1, 1);

    public static string ProjectsRoot(string cacheDirectory) => Path.Combine(Path.GetFullPath(cacheDirectory), "Projects");
    /// <summary>
    /// EnsureProjectId gives an item without an id a new GUID here, so the first path request fixes
    /// the folder that every later call returns.
    /// </summary>
    public static string GetProjectDirectory(string cacheDirectory, GalleryItem item) => Path.Combine(ProjectsRoot(cacheDirectory), EnsureProjectId(item));
    public static string GetTimelinePath(string cacheDirectory, GalleryItem item) => Path.Combine(GetProjectDirectory(cacheDirectory, item), "timeline.json");
    public static string GetWidgetPath(string cacheDirectory, GalleryItem item) => Path.Combine(GetProjectDirectory(cacheDirectory, item), "widgets.json");

    /// <summary>
    /// Returns projects newest-modified first, with loaded project folders and newly migrated
    /// legacy items mixed in that order.
    /// </summary>
    public static async Task<IReadOnlyList<GalleryItem>> LoadAndMigrateAsync(string cacheDirectory)
    {
        Directory.CreateDirectory(ProjectsRoot(cacheDirectory));
        var projects = new List<GalleryItem>();
        // The set starts from the saved index and gains the normalized path of every loaded
        // project, so a legacy item whose video already has a folder is skipped even if the index
        // file was lost.
        var migratedPaths = LoadMigrationIndex(cacheDirectory);
        foreach (var directory in Directory.EnumerateDirectories(ProjectsRoot(cacheDirectory)))
        {
            var project = LoadProject(directory);
            // A project whose video path cannot be normalized is left out of the result, but its
            // folder stays on disk.
            if (project != null && Backend.TryNormalizeVideoPath(project.VideoFilePath, out var normalizedPath))
            {
                projects.Add(project);
                migratedPaths.Add(normalizedPath);
            }
        }

        var legacyItems = (await Backend.LoadCachedAsync(cacheDirectory)).ToList();
        foreach (var legacy in legacyItems)
        {
            // A legacy item is migrated only when its normalized path is unknown and no loaded
            // project has the same raw VideoFilePath, ignoring case.
            if (legacy is not null
                && Backend.TryNormalizeVideoPath(legacy.VideoFilePath, out var normalizedPath)
                && !migratedPaths.Contains(normalizedPath)
                && !projects.Any(project => string.Equals(project.VideoFilePath, legacy.VideoFilePath, StringComparison.OrdinalIgnoreCase)))
            {
                // PrepareMetadata must run first so the item has an id before
                // MigrateLegacyStateAsync builds its folder path from it.
                PrepareMetadata(legacy);
                await MigrateLegacyStateAsync(cacheDirectory, legacy);
                projects.Add(legacy);
                migratedPaths.Add(normalizedPath);
            }
        }
        // The index only grows in this class, so a migrated item whose folder is later deleted is
        // not migrated again.
        SaveMigrationIndex(cacheDirectory, migratedPaths);
        return projects.OrderByDescending(item => item.ModifiedUtc).ToList();
    }

    /// <summary>
    /// With touch false the existing ModifiedUtc is kept, which callers use when they have already
    /// set the time themselves.
    /// </summary>
    public static async Task SaveAsync(string cacheDirectory, GalleryItem item, bool touch = true)
    {
        await Gate.WaitAsync();
        try
        {
            PrepareMetadata(item);
            if (touch) item.ModifiedUtc = DateTime.UtcNow;
            item.RefreshProjectMetadata();
            var directory = GetProjectDirectory(cacheDirectory, item);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, ProjectFileName);
            // Writing to a temporary file and moving it over project.json with overwrite means an
            // interrupted write leaves the old file in place instead of a partial one.
            var temporaryPath = path + ".tmp";
            await File.WriteAllTextAsync(temporaryPath, JsonConvert.SerializeObject(item, Formatting.Indented));
            File.Move(temporaryPath, path, true);
            // The cover is written straight to cover.jpg after the JSON, outside the
            // temporary-file step.
            item.Cover?.Save(Path.Combine(directory, "cover.jpg"));
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Sets the time here and passes touch false. The returned task is not awaited, so Touch
    /// returns before the write finishes.
    /// </summary>
    public static void Touch(string cacheDirectory, GalleryItem item)
    {
        if (item is null) return;
        item.ModifiedUtc = DateTime.UtcNow;
        SaveAsync(cacheDirectory, item, false);
    }

    /// <summary>
    /// Removes the whole folder, including timeline and widget files; workspace and migration
    /// indexes are left unchanged.
    /// </summary>
    public static void Delete(string cacheDirectory, GalleryItem item)
    {
        var directory = GetProjectDirectory(cacheDirectory, item);
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    /// <summary>
    /// The new id gives the copy its own folder. The source list of video paths is copied into a
    /// new list, while Cover refers to the same bitmap object as the source.
    /// </summary>
    public static async Task<GalleryItem> DuplicateAsync(string cacheDirectory, GalleryItem source)
    {
        var duplicate = new GalleryItem
        {
            ProjectId = Guid.NewGuid().ToString("N"),
            Title = source.Title + " copy",
            VideoFilePath = source.VideoFilePath,
            SourceVideoFilePaths = source.SourceVideoFilePaths.ToList(),
            Cover = source.Cover,
            IsStabilized = source.IsStabilized,
            VideoRotationDegrees = source.VideoRotationDegrees,
            TelemetryOrigin = source.TelemetryOrigin,
            TelemetryOffsetSeconds = source.TelemetryOffsetSeconds,
            DurationSeconds = source.DurationSeconds,
            CreatedUtc = DateTime.UtcNow,
            ModifiedUtc = DateTime.UtcNow
        };
        Directory.CreateDirectory(GetProjectDirectory(cacheDirectory, duplicate));
        // Timeline and widget files are copied only when the source has them, and existing files
        // in the new folder are never overwritten.
        CopyIfPresent(GetTimelinePath(cacheDirectory, source), GetTimelinePath(cacheDirectory, duplicate));
        CopyIfPresent(GetWidgetPath(cacheDirectory, source), GetWidgetPath(cacheDirectory, duplicate));
        await SaveAsync(cacheDirectory, duplicate, false);
        return duplicate;
    }

    /// <summary>
    /// Reads the workspace index. When it is missing, unreadable or empty, it builds one "My
    /// project" workspace from all media. It then removes duplicates in three passes and reattaches
    /// media objects by id.
    /// </summary>
    public static async Task<IReadOnlyList<JalneTroWorkspace>> LoadWorkspacesAsync(string cacheDirectory, IReadOnlyList<GalleryItem> mediaItems)
    {
        var indexPath = Path.Combine(ProjectsRoot(cacheDirectory), WorkspaceIndexFileName);
        List<JalneTroWorkspace> workspaces = null;
        if (File.Exists(indexPath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(indexPath);
                workspaces = JsonConvert.DeserializeObject<List<JalneTroWorkspace>>(json);
            }
            catch (Exception error)
            {
                App.Log.Error("Unable to load project workspace index: " + error.Message);
            }
        }

        if (workspaces == null || workspaces.Count == 0)
        {
            workspaces = new List<JalneTroWorkspace>();
            if (mediaItems.Count > 0)
            {
                // Keeps one item per full video path, the most recently modified; for example,
                // items for C:\a.mp4 and c:\A.MP4 collapse to the newer one.
                var uniqueMedia = mediaItems
                    .GroupBy(item => Path.GetFullPath(item.VideoFilePath), StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.OrderByDescending(item => item.ModifiedUtc).First())
                    .ToList();
                var workspace = new JalneTroWorkspace
                {
                    Title = "My project",
                    MediaItems = uniqueMedia,
                    CreatedUtc = uniqueMedia.Min(item => item.CreatedUtc),
                    ModifiedUtc = uniqueMedia.Max(item => item.ModifiedUtc)
                };
                workspace.MediaIds = workspace.MediaItems.Select(item => item.ProjectId).ToList();
                workspaces.Add(workspace);
                await SaveWorkspacesAsync(cacheDirectory, workspaces);
            }
        }

        // The first pass keeps the newest workspace per ProjectId, or per signature when the id is
        // blank; the second keeps the newest per media-id signature.
        workspaces = workspaces
            .GroupBy(workspace => string.IsNullOrWhiteSpace(workspace.ProjectId) ? WorkspaceSignature(workspace) : workspace.ProjectId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.ModifiedUtc).First())
            .GroupBy(WorkspaceSignature, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.ModifiedUtc).First())
            .ToList();

        // mediaItems must have distinct ProjectIds ignoring case, since ToDictionary throws on a
        // repeated key.
        var byId = mediaItems.ToDictionary(item => item.ProjectId, StringComparer.OrdinalIgnoreCase);
        foreach (var workspace in workspaces)
        {
            // Ids with no matching media item are dropped from MediaItems, but MediaIds itself is
            // left as stored.
            workspace.MediaItems = workspace.MediaIds.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            workspace.RefreshMetadata();
        }
        // Workspaces whose resolved media point at the same set of video files collapse, even when
        // their media ids differ, such as two workspaces each holding a different project of the
        // same video.
        workspaces = workspaces
            .GroupBy(ResolvedWorkspaceSignature, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.ModifiedUtc).First())
            .ToList();
        await SaveWorkspacesAsync(cacheDirectory, workspaces);
        return workspaces.OrderByDescending(item => item.ModifiedUtc).ToList();
    }

    /// <summary>
    /// Explicit copies are keyed by their own id so they never merge. Otherwise the non-blank media
    /// ids are sorted and joined, so ids "b" and "A" give "A|b". An empty workspace is keyed by its
    /// own id.
    /// </summary>
    private static string WorkspaceSignature(JalneTroWorkspace workspace)
    {
        if (workspace.IsExplicitCopy)
            return "explicit:" + workspace.ProjectId;
        var ids = workspace.MediaIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase);
        return ids.Any() ? string.Join("|", ids) : "empty:" + workspace.ProjectId;
    }

    /// <summary>
    /// Like WorkspaceSignature but built from resolved media: the full video path, or the project
    /// id when the path is blank. Repeats are removed and the result is prefixed "sources:".
    /// </summary>
    private static string ResolvedWorkspaceSignature(JalneTroWorkspace workspace)
    {
        if (workspace.IsExplicitCopy)
            return "explicit:" + workspace.ProjectId;
        var sources = workspace.MediaItems
            .Select(item => string.IsNullOrWhiteSpace(item.VideoFilePath) ? item.ProjectId : Path.GetFullPath(item.VideoFilePath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
        return sources.Any() ? "sources:" + string.Join("|", sources) : "empty:" + workspace.ProjectId;
    }

    /// <summary>
    /// Serializes the whole list and replaces workspaces.json through a temporary file.
    /// </summary>
    public static async Task SaveWorkspacesAsync(string cacheDirectory, IEnumerable<JalneTroWorkspace> workspaces)
    {
        await WorkspaceGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(ProjectsRoot(cacheDirectory));
            var path = Path.Combine(ProjectsRoot(cacheDirectory), WorkspaceIndexFileName);
            var temporaryPath = path + ".tmp";
            await File.WriteAllTextAsync(temporaryPath, JsonConvert.SerializeObject(workspaces, Formatting.Indented));
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            WorkspaceGate.Release();
        }
    }

    /// <summary>
    /// Returns null when project.json is missing or deserializes to null, and also on any
    /// exception, which is logged.
    /// </summary>
    private static GalleryItem LoadProject(string directory)
    {
        try
        {
            var path = Path.Combine(directory, ProjectFileName);
            if (!File.Exists(path)) return null;
            var project = JsonConvert.DeserializeObject<GalleryItem>(File.ReadAllText(path));
            if (project is null)
                return null;
            PrepareMetadata(project);
            var cover = Path.Combine(directory, "cover.jpg");
            // A cover is regenerated when it is missing or narrower than 480 pixels, and only if
            // the video file exists.
            var needsCover = !File.Exists(cover);
            if (!needsCover)
            {
                using var coverStream = File.OpenRead(cover);
                using var size = new Bitmap(coverStream);
                needsCover = size.PixelSize.Width < 480;
            }
            if (needsCover && File.Exists(project.VideoFilePath))
                FrameExtractor.GetFrameThumbnail(project.VideoFilePath, cover);
            if (File.Exists(cover))
            {
                using var stream = File.OpenRead(cover);
                // Decodes the cover to 640 pixels wide for display, whatever size is stored on
                // disk.
                project.Cover = Bitmap.DecodeToWidth(stream, 640, BitmapInterpolationMode.HighQuality);
            }

            return project;
        }
        catch (Exception error)
        {
            App.Log.Error("Unable to load project metadata: " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// The legacy layout kept files beside the cache, named after the video file without its
    /// extension; for clip.mp4 these are clip_timeline.json and clip.json. They are copied, and the
    /// originals stay.
    /// </summary>
    private static async Task MigrateLegacyStateAsync(string cacheDirectory, GalleryItem item)
    {
        Directory.CreateDirectory(GetProjectDirectory(cacheDirectory, item));
        var videoName = Path.GetFileNameWithoutExtension(item.VideoFilePath);
        CopyIfPresent(Path.Combine(Path.GetFullPath(cacheDirectory), videoName + "_timeline.json"), GetTimelinePath(cacheDirectory, item));
        CopyIfPresent(Path.Combine(Path.GetFullPath(cacheDirectory), videoName + ".json"), GetWidgetPath(cacheDirectory, item));
        await SaveAsync(cacheDirectory, item, false);
    }

    /// <summary>
    /// Never overwrites an existing destination, so a repeated migration keeps any edits already
    /// made in the project folder.
    /// </summary>
    private static void CopyIfPresent(string source, string destination)
    {
        if (File.Exists(source) && !File.Exists(destination))
            File.Copy(source, destination);
    }

    /// <summary>
    /// ModifiedUtc falls back to CreatedUtc, so a never-saved item sorts by its creation time.
    /// </summary>
    private static void PrepareMetadata(GalleryItem item)
    {
        EnsureProjectId(item);
        if (item.CreatedUtc == default) item.CreatedUtc = DateTime.UtcNow;
        if (item.ModifiedUtc == default) item.ModifiedUtc = item.CreatedUtc;
    }

    private static string EnsureProjectId(GalleryItem item)
    {
        if (string.IsNullOrWhiteSpace(item.ProjectId)) item.ProjectId = Guid.NewGuid().ToString("N");
        return item.ProjectId;
    }

    /// <summary>
    /// Any read or parse failure yields an empty set, leaving only the loaded project folders to
    /// block re-migration.
    /// </summary>
    private static HashSet<string> LoadMigrationIndex(string cacheDirectory)
    {
        try
        {
            var path = Path.Combine(ProjectsRoot(cacheDirectory), MigrationIndexFileName);
            var values = File.Exists(path) ? JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(path)) : null;
            return new HashSet<string>(values ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void SaveMigrationIndex(string cacheDirectory, HashSet<string> paths)
    {
        var path = Path.Combine(ProjectsRoot(cacheDirectory), MigrationIndexFileName);
        var temporaryPath = path + ".tmp";
        // Paths are sorted so the file content is the same for the same set.
        File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(paths.OrderBy(value => value)));
        File.Move(temporaryPath, path, true);
    }
}
