using Avalonia.Media.Imaging;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalneTro.Classes;

/// <summary>
/// Project and media files of the cache folder: the legacy per-video metadata, covers, timeline
/// thumbnails and the overlay catalogue, plus the time text shown by the player.
/// </summary>
internal static class Backend
{
    /// <summary>
    /// "mm:ss" (or "h:mm:ss" from one hour); full always shows hours, "hh:mm:ss". Negative or
    /// invalid values show as zero.
    /// </summary>
    public static string FormatTime(double seconds, bool full)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
            seconds = 0;
        var time = TimeSpan.FromSeconds(Math.Floor(seconds));
        if (full)
            return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes:00}:{time.Seconds:00}";
    }

    /// <summary>
    /// The full path of a video, or false when the path is blank or not a valid path.
    /// </summary>
    public static bool TryNormalizeVideoPath(string path, out string normalizedPath)
    {
        normalizedPath = null;
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            normalizedPath = Path.GetFullPath(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Items of the old cache layout: one metadata file per video in the cache root, named after
    /// the video without an extension, beside its cover "name.jpg".
    /// </summary>
    public static async Task<IEnumerable<GalleryItem>> LoadCachedAsync(string cacheDirectory)
    {
        var items = new List<GalleryItem>();
        if (!Directory.Exists(cacheDirectory))
            return items;
        foreach (var file in Directory.EnumerateFiles(cacheDirectory).Where(file => Path.GetExtension(file).Length == 0))
        {
            try
            {
                var item = JsonConvert.DeserializeObject<GalleryItem>(await File.ReadAllTextAsync(file));
                if (item is null || string.IsNullOrWhiteSpace(item.VideoFilePath))
                    continue;
                item.Title ??= Path.GetFileName(file);
                item.Cover ??= LoadCover(file);
                items.Add(item);
            }
            catch (Exception error)
            {
                App.Log.Error("Unable to read cached item " + file + ": " + error.Message);
            }
        }
        return items;
    }

    /// <summary>
    /// The cover written at import ("name.jpg" beside the given path without extension), or null.
    /// </summary>
    public static Bitmap LoadCover(string fileName)
    {
        var path = fileName + ".jpg";
        if (!File.Exists(path))
            return null;
        using var stream = File.OpenRead(path);
        return Bitmap.DecodeToWidth(stream, 640, BitmapInterpolationMode.HighQuality);
    }

    /// <summary>
    /// The timeline thumbnails extracted at import into "_name" in the resource folder. Their
    /// files are named "t_index_milliseconds.jpg" (FrameExtractor), and TimeStamp is in
    /// milliseconds. When the folder is missing the frames are extracted first.
    /// </summary>
    public static List<TimelineItem> LoadTimeline(string videoFilePath, string resourceDirectory, CancellationToken token)
    {
        var items = new List<TimelineItem>();
        if (string.IsNullOrWhiteSpace(videoFilePath))
            return items;
        var directory = Path.Combine(resourceDirectory, "_" + Path.GetFileNameWithoutExtension(videoFilePath));
        if (!Directory.Exists(directory) || !Directory.EnumerateFiles(directory, "t_*.jpg").Any())
        {
            if (!File.Exists(videoFilePath))
                return items;
            Alvilix.ME.FrameExtractor.GetFrames(videoFilePath, directory);
        }
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, "t_*.jpg").OrderBy(file => file, StringComparer.Ordinal))
            {
                token.ThrowIfCancellationRequested();
                var parts = Path.GetFileNameWithoutExtension(file).Split('_');
                if (parts.Length < 3 || !double.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var milliseconds))
                    continue;
                items.Add(new TimelineItem { Img = new Bitmap(file), TimeStamp = milliseconds });
            }
        }
        catch
        {
            foreach (var item in items)
                item.Img?.Dispose();
            throw;
        }
        return items;
    }

    /// <summary>
    /// Gives the open timeline the thumbnails already loaded for the selected recording.
    /// </summary>
    public static void ReloadTimelines()
    {
        var viewModel = App.ViewModel;
        if (viewModel?.TL?.ViewModel is { } timeline && viewModel.Timelines.Count > 0)
            timeline.LoadTimelineThumbnails(viewModel.Timelines);
    }

    public static List<WidgetItem> LoadWidgets() => WidgetLoader.LoadAllWidgets();
}
