/*
 * Wires the usage-report client into the desktop app. Initialize builds the InsightsClient from
 * the embedded account configuration and starts a session in the background. It also runs a
 * one-minute UI timer that flushes queued reports, logs changes in delivery state and may offer
 * the feedback dialog. Errors reach RecordError from the unhandled-exception hook and other
 * callers; each is tracked on the client and kept in a 20-entry list that DiagnosticPreview shows
 * and SendDiagnosticsAsync sends. Stop halts the timer and ends the session, and members that need
 * Client skip that work while it is null.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Avalonia.Threading;
using JalneTro.Accounts;
using JalneTro.Insights;
using JalneTro.Updates;
using JalneTro.Views;

namespace JalneTro.Classes;

internal static class DesktopInsights
{
    public static InsightsClient? Client { get; private set; }
    private static readonly object Gate = new();
    private static readonly Queue<string> RecentErrors = new();
    /// <summary>
    /// Shared by every report the client sends; redirects are not followed and each request is cut
    /// off after 10 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
    private static DispatcherTimer? timer;
    private static bool feedbackOpen;
    /// <summary>
    /// Last failure text the timer saw, so a warning or recovery message is logged only when the
    /// state changes, not on every tick.
    /// </summary>
    private static string? lastDeliveryFailure;

    public static void Initialize()
    {
        try
        {
            using var configuration = typeof(CloudAccountClient).Assembly.GetManifestResourceStream("JalneTro.AccountConfiguration");
            var options = configuration is null ? new DesktopAccountOptions() : JsonSerializer.Deserialize<DesktopAccountOptions>(configuration)!;
            var origin = new Uri(options.ApiUrl);
            Client = new InsightsClient(
                UserData.Root,
                origin,
                GetAppVersion(),
                OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
                Http);
            // Not awaited: the session start, which may wait up to 5 seconds for an account token,
            // runs while startup continues.
            _ = StartSessionAsync(Client, origin);
            App.Log.Info($"Usage reports destination: {origin.GetLeftPart(UriPartial.Authority)}");
            timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            timer.Tick += async (_, _) =>
            {
                if (Client is not null)
                {
                    await Client.FlushAsync();
                    var deliveryFailure = Client.LastDeliveryFailure;
                    // Example: successive failures of null, "timeout", "timeout", null log one
                    // warning and then one resumed message; the repeated failure logs nothing.
                    if (deliveryFailure != lastDeliveryFailure)
                    {
                        if (deliveryFailure is not null)
                            App.Log.Warn($"Usage report delivery delayed ({deliveryFailure}). Reports remain queued for retry.");
                        else if (lastDeliveryFailure is not null)
                            App.Log.Info("Usage report delivery resumed.");
                        lastDeliveryFailure = deliveryFailure;
                    }
                }
                await ShowFeedbackAsync(true);
            };
            timer.Start();
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception error) RecordError(error);
            };
        }
        catch (Exception error)
        {
            // Only the exception type name is logged and startup continues; if this happens before
            // the client is built, Client stays null.
            App.Log.Warn($"Insights initialization unavailable: {error.GetType().Name}");
        }
    }

    private static async Task StartSessionAsync(InsightsClient client, Uri origin)
    {
        string? accountSessionToken = null;
        if (client.UsageEnabled)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                accountSessionToken = await CloudAccountClient.Current.GetSessionInsightsTokenAsync(origin, timeout.Token);
            }
            catch (Exception error)
            {
                // Any failure, including the 5-second timeout, leaves the token null so the
                // session still starts, just without account attribution.
                App.Log.Debug($"Session account attribution unavailable: {error.GetType().Name}");
            }
        }
        client.StartSession(accountSessionToken);
    }

    private static string GetAppVersion()
    {
        var assembly = typeof(DesktopInsights).Assembly;
        // Build metadata after '+' is dropped first: "2.4.1+build" returns "2.4.1", while
        // "2.4.1-beta" fails Version.TryParse and falls back to the assembly version, then
        // "0.0.0".
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];
        return Version.TryParse(informational, out _) ? informational! : assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    public static void RecordError(Exception error)
    {
        lock (Gate)
        {
            // Bounded at 20 entries: the 21st error evicts the oldest.
            if (RecentErrors.Count == 20) RecentErrors.Dequeue();
            RecentErrors.Enqueue(InsightEvent.DescribeError(error));
        }
        // Tracked outside the lock; with no client the error is still kept for the preview.
        Client?.Track("error", detail: InsightEvent.DescribeError(error));
    }

    public static string DiagnosticPreview
    {
        get
        {
            lock (Gate)
            {
                return string.Join(Environment.NewLine, RecentErrors);
            }
        }
    }

    public static async Task<bool> SendDiagnosticsAsync(string preview)
    {
        // Splits the preview back into one description per line, dropping empty lines; without a
        // client the result is false.
        var sent = Client is not null && await Client.SendDescriptionsAsync(preview.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        return sent;
    }

    public static async Task ShowFeedbackAsync(bool automatic = false)
    {
        // feedbackOpen blocks a second dialog, such as a timer tick while one is shown. Automatic
        // requests also need feedback to be due, no export running, no other modal open and the
        // main window active; manual requests skip those checks.
        if (feedbackOpen || Client is null || App.MainWindow is not { IsVisible: true } owner ||
            automatic && (!Client.FeedbackDue || (App.ViewModel?.IsExporting ?? false) || (App.ViewModel?.IsModalOpen ?? false) || !owner.IsActive)) return;
        feedbackOpen = true;
        try
        {
            App.ViewModel!.IsModalOpen = true;
            App.ViewModel.OpacityGrid.IsVisible = true;
            await new FeedbackWindow(Client).ShowDialog(owner);
        }
        finally
        {
            // Reset in finally so a failing dialog does not leave the overlay up or block later
            // prompts.
            feedbackOpen = false;
            App.ViewModel!.IsModalOpen = false;
            App.ViewModel.OpacityGrid.IsVisible = false;
        }
    }

    public static void Stop()
    {
        timer?.Stop();
        Client?.EndSession();
    }
}
