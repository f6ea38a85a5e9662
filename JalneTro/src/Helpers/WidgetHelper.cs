/*
 * Saves widget configuration lists as per-project JSON files, deferring each write and keeping
 * only the newest. ConfigSave holds the latest JSON and target path under a lock, and a one-shot
 * timer later hands them to FlushPendingConfig for writing. ReadConfigFile returns that pending
 * JSON before the file on disk, so reads see saves not yet written. A per-thread restore scope
 * turns saves into no-ops, and RefreshTimedWidgets redraws the canvas widgets on the UI thread.
 */
using Alvilix.Models;
using Newtonsoft.Json;
using JalneTro.Classes;
using JalneTro.ViewModels;
using JalneTro.Views;

using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.IO;

namespace JalneTro.Helpers;

internal class WidgetHelper
{
    /// <summary>
    /// Guards the pending JSON and path, which both callers and the timer thread touch.
    /// </summary>
    private static object _lock = new();
    /// <summary>
    /// Created without a due time, so it fires only after ConfigSave calls Change; the callback
    /// runs on a thread-pool thread.
    /// </summary>
    private static readonly System.Threading.Timer _saveTimer = new(FlushPendingConfig);
    private static string? _pendingJson;
    private static string? _pendingPath;
    /// <summary>
    /// Per-thread count of open restore scopes, so saves on other threads still go through.
    /// </summary>
    [ThreadStatic] private static int _restoreDepth;

    internal static void RefreshTimedWidgets()
    {
        var canvas = App.ViewModel?.MainCanvas;
        if (canvas == null)
        {
            return;
        }

        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            // Calls from other threads repost the whole method onto the UI thread and return at
            // once.
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshTimedWidgets);
            return;
        }

        foreach (var widgetView in canvas.Children.OfType<WidgetView>())
        {
            // The widget ID indexes WidgetConfigs; an out-of-range ID yields null and leaves
            // visibility unchanged.
            var source = App.ViewModel?.WidgetConfigs.ElementAtOrDefault(widgetView.ID);
            if (source is not null)
            {
                widgetView.IsVisible = !source.IsDeleted;
            }
            widgetView.widget?.RefreshAnimation();
            widgetView.widget?.InvalidateVisual();
        }
    }

    // Suppresses config saves on this thread while a project is being restored.
    internal static IDisposable DeferRestoreSaves()
    {
        return new RestoreScope();
    }

    // Save the config as a JSON file
    public static void ConfigSave(object config, bool touchProject = true)
    {
        // Inside a restore scope the save is dropped rather than queued.
        if (_restoreDepth > 0)
        {
            return;
        }

        try
        {
            var selectedProject = App.ViewModel?.SelectedGalleryItem;
            if (selectedProject != null && config != null)
            {
                string json = JsonConvert.SerializeObject(config);
                string filePath = ProjectRepository.GetWidgetPath(App.ViewModel!.ResxDir, selectedProject);
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                if (touchProject)
                {
                    // The project is touched now, although the file is written later.
                    App.ViewModel.TouchCurrentProject();
                }
                // A pending save for another path is written first. A save to the same path replaces
                // the pending one and restarts the 350 ms timer. Only the last save in a burst is written.
                bool otherPending;
                lock (_lock) otherPending = _pendingPath != null && !string.Equals(_pendingPath, filePath, StringComparison.OrdinalIgnoreCase);
                if (otherPending) FlushPendingConfig(null);
                lock (_lock) { _pendingJson = json; _pendingPath = filePath; _saveTimer.Change(350, Timeout.Infinite); }
            }
        }
        catch (Exception ex)
        {
            App.Log.Error("Error in ConfigSave() - " + ex.Message);
        }
    }

    private static void FlushPendingConfig(object? _)
    {
        string? json, path;
        // The pending values are taken and cleared under the lock, and the file is written outside
        // it so new saves are not held up.
        lock (_lock) { json = _pendingJson; path = _pendingPath; _pendingJson = null; _pendingPath = null; }
        if (json == null || path == null) return;
        try
        {
            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, json);
            // Writing a temporary file and moving it over the target replaces the file in one
            // step.
            File.Move(tempPath, path, true);
        }
        catch (Exception ex) { App.Log.Error("Error in deferred ConfigSave() - " + ex.Message); }
    }

    // Grab the config file associate with the video
    public static List<Alvilix.Models.WidgetConfig> GetConfig(string videoFilePath)
    {
        try
        {
            var project = App.ViewModel?.GalleryItems
                .FirstOrDefault(project => string.Equals(project.VideoFilePath, videoFilePath, StringComparison.OrdinalIgnoreCase));
            // Videos without a gallery project fall back to a JSON file named after the video in
            // the resource directory.
            string configFilePath = project == null
                ? Path.Combine(Path.GetFullPath(App.ViewModel!.ResxDir), Path.GetFileNameWithoutExtension(videoFilePath) + ".json")
                : ProjectRepository.GetWidgetPath(App.ViewModel!.ResxDir, project);
            return ReadConfigFile(configFilePath);
        }
        catch (Exception ex)
        {
            App.Log.Error("Error loading the config file: " + ex.Message);
            return [];
        }
    }

    // Read a widget config file, preferring contents that are still waiting to be written
    // so a read that overlaps a pending save sees the latest state.
    internal static List<WidgetConfig> ReadConfigFile(string filePath)
    {
        try
        {
            string? json;
            lock (_lock) json = string.Equals(_pendingPath, filePath, StringComparison.OrdinalIgnoreCase) ? _pendingJson : null;
            json ??= File.Exists(filePath) ? File.ReadAllText(filePath) : null;
            // Blank content and a null deserialization both give an empty list.
            return string.IsNullOrWhiteSpace(json)
                ? []
                : JsonConvert.DeserializeObject<List<WidgetConfig>>(json) ?? [];
        }
        catch (Exception ex)
        {
            App.Log.Error("Error loading the config file: " + ex.Message);
            return new();
        }
    }

    public static void SetSliderConfigValue(double? newVal, int id)
    {
        try
        {
            var viewModel = App.ViewModel;
            if (newVal != null)
            {
                var widgetConfig = viewModel?.WidgetConfigs[id];
                // PropName and PropValue are parallel lists, and every entry named Opacity gets
                // the new value as text.
                for (int i = 0; i < widgetConfig!.PropName.Count; i++)
                {
                    if (widgetConfig.PropName[i] == "Opacity")
                        widgetConfig.PropValue[i] = newVal.ToString();
                }

                // The whole config list is saved, not just the changed widget.
                WidgetHelper.ConfigSave(viewModel?.WidgetConfigs);
            }
        }
        catch (Exception ex)
        {
            App.Log.Error("Error updating the Opacity config value: " + ex.Message);
        }
    }

    private sealed class RestoreScope : IDisposable
    {
        /// <summary>
        /// The scope must be disposed on the thread that created it, since the depth count is per
        /// thread.
        /// </summary>
        internal RestoreScope() => _restoreDepth++;

        public void Dispose() => _restoreDepth--;
    }
}
