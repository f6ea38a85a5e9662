/*
 * Saves and loads each project's widget layout as JSON. ConfigSave serializes the layout
 * immediately but defers the write with a one-shot timer, so repeated calls within 350 ms replace
 * the pending data and only the last one is written. FlushPendingConfig runs on the timer thread,
 * takes the pending pair under a lock and replaces the target file through a temporary file.
 * GetConfig resolves the layout file for a video, creating an empty one if needed, and returns an
 * empty list on any failure. SetSliderConfigValue edits Opacity entries in the live configs and
 * saves them through the same deferred path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Alvilix.Models;
using Newtonsoft.Json;
using Avalonia.Media.Imaging;
using System.Xml.Schema;
using JalneTro.Classes;
using JalneTro.Models;
using JalneTro.Models.Widget;
using JalneTro.ViewModels;



namespace JalneTro.Helpers;

class WidgetHelper
{
    /// <summary>
    /// Guards the pending json/path pair, which is written by callers and read by the timer
    /// callback on another thread.
    /// </summary>
    private static object _lock = new object();
    /// <summary>
    /// Created without a due time, so it fires only after ConfigSave arms it.
    /// </summary>
    private static readonly Timer _saveTimer = new Timer(FlushPendingConfig);
    private static string _pendingJson;
    private static string _pendingPath;

    /// <summary>
    /// Saves the current layout to disk (coalesced; debounced so slider
    /// drags don't hammer the disk).
    /// </summary>
    public static void ConfigSave(object config){
        try{
            var vm = App.ViewModel;
            var selected = vm?.SelectedGalleryItem;
            if (selected != null && config != null) {
                var json = JsonConvert.SerializeObject(config);
                var widgetPath = ProjectRepository.GetWidgetPath(vm.ResxDir, selected);
                Directory.CreateDirectory(Path.GetDirectoryName(widgetPath));
                vm.TouchCurrentProject();
                // Each call overwrites the pending pair and restarts the 350 ms one-shot
                // countdown, coalescing bursts such as slider drags into one write.
                lock (_lock) { _pendingJson = json; _pendingPath = widgetPath; _saveTimer.Change(350, Timeout.Infinite); }
            }
        }catch (Exception ex){
            App.Log.Error("Error in ConfigSave() - " +ex.Message);
        }
    }

    private static void FlushPendingConfig(object state) {
        string json;
        string path;
        // Taking and clearing the pair inside the lock keeps a later save from being lost and the
        // same data from being written twice; file I/O happens outside the lock.
        lock (_lock) { json = _pendingJson; path = _pendingPath; _pendingJson = null; _pendingPath = null; }
        if (json == null || path == null) { return; }
        try {
            // Writing to a sibling .tmp file and then moving it over the target means the layout
            // file is replaced in one step rather than left half written.
            var temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, json);
            File.Move(temporaryPath, path, true);
        } catch (Exception ex) {
            App.Log.Error("Error in deferred ConfigSave() - " + ex.Message);
        }
    }

    /// <summary>
    /// Loads the saved widget layout for a project (or an empty layout when
    /// no config exists yet).
    /// </summary>
    public static List<WidgetConfig> GetConfig(string videoFilePath){
        try{
            var project = App.ViewModel?.GalleryItems
                .FirstOrDefault(project => string.Equals(project.VideoFilePath, videoFilePath, StringComparison.OrdinalIgnoreCase));
            // A video with no matching gallery project falls back to "<video name>.json" in the
            // resource directory.
            var configPath = project == null
                ? Path.Combine(Path.GetFullPath(App.ViewModel.ResxDir), Path.GetFileNameWithoutExtension(videoFilePath) + ".json")
                : ProjectRepository.GetWidgetPath(App.ViewModel.ResxDir, project);
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));

            // Ensure file exists (if missing, create it)
            if (!File.Exists(configPath))
            {
                using (File.Create(configPath)) { } // empty file by default
            }

            var json = File.ReadAllText(configPath);
            var widgets = JsonConvert.DeserializeObject<List<WidgetConfig>>(json);

            // A null deserialization result, as from an empty file, becomes an empty layout.
            if (widgets == null)
                widgets = new List<WidgetConfig>();

            return widgets;
        }
        catch (Exception ex) { 
            App.Log.Error("Error loading the config file: " + ex.Message);
            return new List<WidgetConfig>();
        }
    }
    
    // Save the saved Opacity value in the config
    public static void SetSliderConfigValue(double? newVal, int id)
    {
        
        try
        {
            var headerViewModel = App.ViewModel;

            if (newVal != null)
            {
                WidgetConfig widgetItem = headerViewModel?.WidgetConfigs[id];
                
                for (int i = 0; i < widgetItem.PropName.Count; i++)
                {
                    // Every property named "Opacity" is updated, stored as the value's string
                    // form.
                    if (widgetItem.PropName[i] == "Opacity")
                    {
                        widgetItem.PropValue[i] = newVal.ToString();
                    }
                }
                // The save goes through the debounced path, so rapid slider changes produce a
                // single write.
                ConfigSave(headerViewModel?.WidgetConfigs);
            }
        }
        catch (Exception ex)
        {
            App.Log.Error("Error updating the Opacity config value: " + ex.Message);
        }
    }
}
