/*
 * Drives application updates on two paths. On macOS, MacSparkle loads a bundled native Sparkle
 * library once on the UI thread and hands it a callback; when the callback fires, it saves the
 * editor's work and answers with the library's ready or failed export. On Windows, Updater waits,
 * downloads the latest release for the runtime and, if one comes back, shows a modal prompt once
 * no other modal or export is active. ApplyUpdateAsync re-verifies the prepared manifest and
 * package, saves work, starts Updater.exe and shuts the app down only after that process signals a
 * named event. UpdatePromptState holds the prompt's preparing and error state and notifies
 * bindings when it changes.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Newtonsoft.Json;
using JalneTro.Classes;
using JalneTro.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;

namespace JalneTro.Downloader;

internal static class MacSparkle
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void NativeAction();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NativeStart(NativeAction prepare);
    /// <summary>
    /// Keeping the delegate in a static field keeps it reachable for as long as native code may
    /// call it.
    /// </summary>
    private static readonly NativeAction PrepareCallback = PrepareRestart;
    /// <summary>
    /// The handle also acts as the started flag. A failed load leaves it zero, but a failure after
    /// loading leaves it set, so Start does not retry.
    /// </summary>
    private static IntPtr library;
    private static NativeAction? ready, failed;
    private static bool preparing;

    public static void Start()
    {
        if (!OperatingSystem.IsMacOS()) return;
        // Throws when called off the UI thread; CheckForUpdates reaches Start through
        // Dispatcher.UIThread.InvokeAsync.
        Dispatcher.UIThread.VerifyAccess();
        if (library != IntPtr.Zero) return; // start at most once per process
        // Resolves to a Frameworks folder one level above the executable's directory.
        var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Frameworks", "libJalneTroSparkle.dylib"));
        if (!File.Exists(path))
        {
            App.Log.Warn("Sparkle is not embedded in this development build; macOS update checking is disabled.");
            return;
        }
        try
        {
            library = NativeLibrary.Load(path);
            ready = Marshal.GetDelegateForFunctionPointer<NativeAction>(NativeLibrary.GetExport(library, "jalnetro_sparkle_ready"));
            failed = Marshal.GetDelegateForFunctionPointer<NativeAction>(NativeLibrary.GetExport(library, "jalnetro_sparkle_failed"));
            var start = Marshal.GetDelegateForFunctionPointer<NativeStart>(NativeLibrary.GetExport(library, "jalnetro_sparkle_start"));
            // Any return other than 1 is turned into an exception so it is logged through the same
            // catch as load failures.
            if (start(PrepareCallback) != 1)
                throw new InvalidOperationException("Native Sparkle initialization failed.");
        }
        catch (Exception ex)
        {
            App.Log.Error("macOS update checking could not start.", ex);
        }
    }

    private static void PrepareRestart()
    {
        // The save work is posted to the UI thread instead of running inline. This catch only
        // covers posting, and SaveAndRestartAsync handles its own errors.
        try { Dispatcher.UIThread.Post(async () => await SaveAndRestartAsync()); }
        catch (Exception ex) { App.Log.Error("Could not prepare update restart.", ex); }
    }

    private static async Task SaveAndRestartAsync()
    {
        // Ignores repeat callbacks while a save is already running. The finally block clears the
        // flag so a later callback can try again.
        if (preparing) return;
        preparing = true;
        try
        {
            var vm = App.ViewModel ?? throw new InvalidOperationException("Editor is not ready.");
            while (vm.IsExporting) await Task.Delay(1000);
            var timeline = vm.TL?.ViewModel;
            if (timeline is not null && !string.IsNullOrWhiteSpace(timeline.ProjectFilePath))
                await timeline.FlushSaveAsync();
            if (vm.SelectedGalleryItem is not null) await vm.SaveProjectAsync(vm.SelectedGalleryItem, true);
            if (vm.CurrentProject is not null) await vm.SaveWorkspaceAsync(vm.CurrentProject, true);
            // Tells the native side it may proceed with the restart.
            ready?.Invoke();
        }
        catch (Exception ex)
        {
            // Sparkle must receive an explicit answer; never leave its restart delegate hanging.
            App.Log.Error("Update restart postponed; current app remains open.", ex);
            failed?.Invoke();
        }
        finally { preparing = false; }
    }
}

internal sealed class UpdatePromptState : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// An empty string means no error, which HasError checks by length.
    /// </summary>
    public string ErrorMessage { get; private set; } = "";
    public UpdatePromptState(string installedVersion, string newVersion)
    {
        // Rejects version strings that fail validation before they appear in Title or
        // VersionSummary.
        JalneTro.Updates.ReleaseSecurity.ValidateVersion(installedVersion);
        JalneTro.Updates.ReleaseSecurity.ValidateVersion(newVersion);
        InstalledVersion = installedVersion;
        NewVersion = newVersion;
    }
    public string InstalledVersion { get; }
    public string NewVersion { get; }
    public string Title => "JalneTro " + NewVersion + " is ready";
    public string VersionSummary => "Installed " + InstalledVersion + "  →  " + NewVersion;
    public bool IsPreparing { get; private set; }
    public bool CanAct => !IsPreparing;
    public bool HasError => ErrorMessage.Length != 0;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Returns false if an update is already preparing, so repeated clicks start only one; also
    /// clears any earlier error.
    /// </summary>
    public bool TryBeginUpdate()
    {
        if (IsPreparing) return false;
        IsPreparing = true; ErrorMessage = ""; Notify();
        return true;
    }
    /// <summary>
    /// Re-enables the actions and shows the error text.
    /// </summary>
    public void PreparationFailed()
    {
        IsPreparing = false;
        ErrorMessage = "The update couldn't be started. Please try again, or choose Not now to continue in JalneTro.";
        Notify();
    }
    /// <summary>
    /// Raises all four names on each change because CanAct and HasError derive from the two stored
    /// values.
    /// </summary>
    private void Notify() { foreach (var p in new[] { "IsPreparing", "CanAct", "ErrorMessage", "HasError" }) PropertyChanged?.Invoke(this, new(p)); }

    /// <summary>
    /// Cancellation is checked before the first busy poll and after every wait; if isBusy is false
    /// at the start, the method returns at once. The default wait is a one-second delay that
    /// honours the token.
    /// </summary>
    internal static async Task WaitUntilAvailableAsync(Func<bool> isBusy, CancellationToken cancellation, Func<CancellationToken, Task>? wait = null)
    {
        wait ??= token => System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(1), token);
        cancellation.ThrowIfCancellationRequested();
        while (isBusy())
        {
            await wait(cancellation);
            cancellation.ThrowIfCancellationRequested();
        }
    }
}

class Updater
{
    /// <summary>
    /// A single shared client with automatic redirects turned off and a 30-minute timeout, reused
    /// by every check.
    /// </summary>
    readonly static HttpClient Client = new(new HttpClientHandler() { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(30) };
    public async System.Threading.Tasks.Task CheckForUpdates()
    {
        // Sparkle owns the macOS feed, native prompt, download, verification, swap and relaunch.
        if (OperatingSystem.IsMacOS()) { await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(MacSparkle.Start); return; }
        var layout = JalneTro.Updates.InstallLayout.Find(AppContext.BaseDirectory);
        // Updates run only on Windows, with a recognised install layout and a configured public
        // key; otherwise the method returns silently.
        if (!OperatingSystem.IsWindows() || layout is null || string.IsNullOrWhiteSpace(JalneTro.Updates.ReleaseSecurity.PublicKey)) return;
        try
        {
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5));
            // Trailing slashes are trimmed from the server URL so the joined path has a single
            // separator.
            var channel = new Uri(Properties.Settings.serverUrl.TrimEnd('/') + "/updates/releases/" + JalneTro.Updates.ReleaseSecurity.Runtime + "/latest");
            var release = await new JalneTro.Updates.UpdateDownloader(Client).DownloadAsync(channel, layout, CancellationToken.None);
            // A non-null result is treated as a prepared release that can be offered to the user.
            if (release is not null)
            {
                DesktopInsights.Client?.Track("update_available");
                var installedVersion = layout.ReadCurrent().Version;
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => DisplayUpdateDialog(installedVersion, release.Version));
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported, and the app keeps running on its current
            // version.
            App.Log.Warn("Update check/download failed; current version is unchanged.", ex);
            DesktopInsights.Client?.Track("update_check_failed");
            DesktopInsights.RecordError(ex);
        }
    }

    /// <summary>
    /// Stops a second prompt from stacking; it is set and cleared in DisplayUpdateDialog.
    /// </summary>
    static bool _promptPending;
    public static async Task<bool> ApplyUpdateAsync(string? expectedVersion = null)
    {
        var vm = App.ViewModel;
        // Refuses to update while the view model is missing or an export is running.
        if (vm == null || vm.IsExporting) throw new InvalidOperationException("Finish the current export before updating.");
        var layout = JalneTro.Updates.InstallLayout.Find(AppContext.BaseDirectory) ?? throw new InvalidOperationException("Install the versioned JalneTro release first.");
        var prepared = File.ReadAllText(JalneTro.Updates.SafePath.Child(layout.Updates, "ready.json"));
        // Verify returns the manifest read from ready.json, and its Version and Package drive the
        // checks below.
        var manifest = JalneTro.Updates.ReleaseSecurity.Verify(prepared);
        // Lets the caller require that the prepared package is still the version the prompt
        // showed.
        if (expectedVersion != null && manifest.Version != expectedVersion)
            throw new InvalidOperationException("The prepared update changed. Check for updates again before installing.");
        // Archive verification runs on the thread pool so the UI thread is not blocked.
        await Task.Run(() => JalneTro.Updates.ReleasePackage.VerifyArchive(JalneTro.Updates.SafePath.Child(layout.Updates, manifest.Package), manifest));
        var timeline = vm.TL?.ViewModel;
        // Same save sequence as the macOS restart, run before media is closed and the process
        // exits.
        if (timeline is not null && !string.IsNullOrWhiteSpace(timeline.ProjectFilePath)) await timeline.FlushSaveAsync();
        if (vm.SelectedGalleryItem is not null) await vm.SaveProjectAsync(vm.SelectedGalleryItem, true);
        if (vm.CurrentProject is not null) await vm.SaveWorkspaceAsync(vm.CurrentProject, true);
        vm.PrepareForMediaSelection();
        if (vm.MediaElement is not null) await vm.MediaElement.Close();
        using var parent = Process.GetCurrentProcess();
        // A unique name in the Local namespace, passed as --progress-ready; this method waits for
        // Updater.exe to signal the event.
        var progressName = "Local\\JalneTroUpdate-" + Guid.NewGuid().ToString("N");
        using (var progressReady = new EventWaitHandle(false, EventResetMode.AutoReset, progressName))
        {
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Updater.exe"))
            { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            // The parent's start time, as UTC ticks, is passed with its id so the pair names this
            // process instance.
            foreach (var argument in new[]
            { "--progress-ready", progressName, "--root", layout.Root, "--parent", parent.Id.ToString(), "--parent-start", parent.StartTime.ToUniversalTime().Ticks.ToString() })
                info.ArgumentList.Add(argument);
            using Process updater = Process.Start(info) ?? throw new IOException("Could not start Updater.");
            // Waits up to 15 s on a pool thread. On timeout it kills the updater's process tree
            // and throws, and the app stays open.
            if (!await Task.Run(() => progressReady.WaitOne(TimeSpan.FromSeconds(15))))
            {
                if (!updater.HasExited) updater.Kill(true);
                throw new IOException("The update progress window could not open. JalneTro will stay open; try again.");
            }
            (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown();
            return true;
        }
    }

    private static async Task DisplayUpdateDialog(string installedVersion, string newVersion)
    {
        var owner = App.MainWindow;
        var vm = App.ViewModel;
        // Skips the prompt if one is already pending, the main window or view model is missing, or
        // the window is hidden.
        if (_promptPending || owner is null || vm is null || !owner.IsVisible) return;
        _promptPending = true;
        using var closed = new CancellationTokenSource();
        // Closing the main window cancels the wait below.
        void OwnerClosed(object? sender, EventArgs e) => closed.Cancel();
        owner.Closed += OwnerClosed;
        var shown = false;
        try
        {
            // Waits until no other modal is open and no export is running.
            await UpdatePromptState.WaitUntilAvailableAsync(() => vm.IsModalOpen || vm.IsExporting, closed.Token);
            if (!owner.IsVisible) return;
            var content = new DownloadDialog(installedVersion, newVersion);
            var window = new Window
            {
                Title = "JalneTro update",
                Content = content,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowDecorations = WindowDecorations.None,
                Background = Brushes.Transparent,
                CanResize = false,
                SizeToContent = SizeToContent.WidthAndHeight
            };
            window.Opened += (a, b) => content.FindControl<Button>("LaterButton")?.Focus();
            // While content is preparing, a user close is cancelled; other close reasons still go
            // through.
            window.Closing += (a, e) => { if (content.IsPreparing && e.CloseReason == WindowCloseReason.WindowClosing) e.Cancel = true; };
            vm.IsModalOpen = true;
            vm.OpacityGrid.IsVisible = true;
            // Set just before ShowDialog, so the finally block undoes the modal overlay only if it
            // was turned on.
            shown = true;
            await window.ShowDialog(owner);
        }
        catch (OperationCanceledException) when (closed.IsCancellationRequested) { }
        finally
        {
            owner.Closed -= OwnerClosed;
            if (shown) { vm.IsModalOpen = false; vm.OpacityGrid.IsVisible = false; }
            _promptPending = false;
        }
    }
}
