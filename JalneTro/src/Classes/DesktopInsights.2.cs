/*
 * Sets up an insights client that records a session, errors and periodic feedback prompts, and
 * separately resolves a stable per-user device id. Initialize builds the client from the embedded
 * account configuration, starts a session and starts a one-minute timer that flushes pending
 * events and offers the automatic feedback dialog. Stop halts that timer and ends the session.
 * Errors reach RecordError from unhandled exceptions and from the log4net appender, and the last
 * 20 descriptions form a diagnostic preview. DeviceIdentity picks the id from a file, a Windows
 * registry backup or a legacy value, in that order, and writes the result back to file and backup.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;

namespace JalneTro.Classes;

internal static class DesktopInsights
{
    public static Insights.InsightsClient? Client { get; private set; }
    private static readonly object Gate = new();
    private static readonly Queue<string> RecentErrors = new();
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
    private static Avalonia.Threading.DispatcherTimer? timer;
    private static bool feedbackOpen;
    public static void Initialize()
    {
        // Any failure during setup is only logged by exception type name; members that check
        // Client for null then skip their work if the client was never assigned.
        try
        {
            using var configuration = typeof(CloudAccountClient).Assembly.GetManifestResourceStream("JalneTro.AccountConfiguration");
            // When the embedded resource is missing, the default ApiUrl of a fresh
            // DesktopAccountOptions is used instead.
            string apiUrl = configuration is null ? new Accounts.DesktopAccountOptions().ApiUrl : JsonSerializer.Deserialize<Accounts.DesktopAccountOptions>(configuration)!.ApiUrl;
            // The platform tag is "windows" or "macos" when detected, and "linux" for every other
            // platform.
            Client = new(Updates.UserData.Root, new Uri(apiUrl), GetAppVersion(), OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux", Http);
            Client.StartSession();
            timer = new() { Interval = TimeSpan.FromMinutes(1) };
            // Each tick flushes first and then asks for the feedback dialog in automatic mode,
            // which returns early unless feedback is due and the app is idle.
            timer.Tick += async (_, _) => { if (Client is not null) await Client.FlushAsync(); await ShowFeedbackAsync(true); };
            timer.Start();
            AppDomain.CurrentDomain.UnhandledException += (_, args) => { if (args.ExceptionObject is Exception error) RecordError(error); };
        }
        catch (Exception error) { App.Log.Warn("Insights initialization unavailable: " + error.GetType().Name); }
    }
    private static string GetAppVersion()
    {
        var assembly = typeof(DesktopInsights).Assembly;
        // Build metadata after '+' is dropped, so "1.4.2+abc" yields "1.4.2"; a value that is not
        // a parsable Version falls back to the assembly version, then "0.0.0".
        string? info = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];
        return Version.TryParse(info, out _) ? info! : assembly.GetName().Version?.ToString() ?? "0.0.0";
    }
    public static void RecordError(Exception error)
    {
        // Keeps a bounded queue: at 20 entries the oldest is dropped before adding, so the preview
        // never holds more than 20; the lock is shared with DiagnosticPreview.
        lock (Gate) { if (RecentErrors.Count >= 20) RecentErrors.Dequeue(); RecentErrors.Enqueue(Insights.InsightEvent.DescribeError(error)); }
        Client?.Track("error", detail: Insights.InsightEvent.DescribeError(error));
    }
    public static string DiagnosticPreview { get { lock (Gate) { return string.Join(Environment.NewLine, RecentErrors); } } }
    /// <summary>
    /// The preview is split back into lines with empty lines dropped; the result is false without
    /// sending when no client exists.
    /// </summary>
    public static async Task<bool> SendDiagnosticsAsync(string preview) => Client is not null && await Client.SendDescriptionsAsync(preview.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries));
    public static async Task ShowFeedbackAsync(bool automatic = false)
    {
        // Since && binds tighter than ||, manual calls need only no open dialog, a client and a
        // visible main window; automatic calls also need FeedbackDue, no export or modal in
        // progress, and an active window.
        if (feedbackOpen || Client is null || App.MainWindow is not { IsVisible: true } window || automatic && (!Client.FeedbackDue || (App.ViewModel is { IsExporting: true } || App.ViewModel is { IsModalOpen: true }) || !window.IsActive)) return;
        // Set before the await so timer ticks during an open dialog return early instead of
        // stacking a second one.
        feedbackOpen = true;
        try { App.ViewModel.IsModalOpen = true; App.ViewModel.OpacityGrid.IsVisible = true; await new Views.FeedbackWindow(Client).ShowDialog(window); }
        finally { feedbackOpen = false; App.ViewModel.IsModalOpen = false; App.ViewModel.OpacityGrid.IsVisible = false; }
    }
    public static void Stop() { timer?.Stop(); Client?.EndSession(); }
}
/// <summary>
/// Only Error level or higher events that carry an exception are forwarded; plain error messages
/// are ignored.
/// </summary>
internal sealed class InsightsLogAppender : log4net.Appender.AppenderSkeleton { protected override void Append(log4net.Core.LoggingEvent e) { if (e.Level >= log4net.Core.Level.Error && e.ExceptionObject is { } error) DesktopInsights.RecordError(error); } }
internal static class DeviceIdentity
{
    private const string RegistryPath = @"Software\Alvilix\JalneTroIdentity";
    private static readonly object Gate = new();
    /// <summary>
    /// On platforms other than Windows the registry backup write does nothing.
    /// </summary>
    public static string GetOrCreate(string legacyId) => Resolve(Path.Combine(Updates.UserData.Root, "DeviceId.txt"), legacyId, ReadBackup, id => { if (!OperatingSystem.IsWindows()) return; using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath); key.SetValue("DeviceId", id); });
    private static string? ReadBackup() { if (!OperatingSystem.IsWindows()) return null; using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath); return key?.GetValue("DeviceId") as string; }
    internal static string Resolve(string path, string? legacyId, Func<string?> readBackup, Action<string> writeBackup)
    {
        lock (Gate)
        {
            string? file = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            string? registry = readBackup();
            // Only a 32-hex-digit id is accepted from each source; when none is valid a new one is
            // generated.
            string id = Valid(file) ? file! : Valid(registry) ? registry! : Valid(legacyId) ? legacyId! : Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The file is rewritten only when its content differs, via a temporary file moved over
            // the target; the finally removes the temporary file if the move did not happen.
            if (file != id)
            {
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { File.WriteAllText(temporary, id); File.Move(temporary, path, true); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            // The backup is written on every call, even when the id came from it unchanged.
            writeBackup(id);
            return id;
        }
    }
    internal static bool Valid(string? value) => Guid.TryParseExact(value, "N", out _);
}
