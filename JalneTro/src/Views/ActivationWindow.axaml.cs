/*
 * Runs the account activation window, where the user signs in with Google or email, signs out,
 * opens the dashboard or continues as a free guest. Each button goes through RunAsync, which sets
 * the busy flag, disables controls through UpdateView and shows a message if the action fails.
 * Each time the window is activated while signed in, the account is refreshed in the background,
 * at most once every five seconds. One cancellation source is cancelled on close and disposed by
 * whichever of the close handler, refresh or action finishes last, tracked by the closed, busy and
 * refreshing flags.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalneTro.Accounts;
using JalneTro.Classes;

namespace JalneTro.Views;

public partial class ActivationWindow : Window
{
    /// <summary>
    /// Its token is passed to sign-in and refresh so closing the window cancels them. It is
    /// disposed only once no action or refresh still holds it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private bool busy;
    private bool closed;
    private bool refreshing;
    private DateTimeOffset lastRefresh;

    public ActivationWindow()
    {
        InitializeComponent(true);
        UpdateView();

        // Activated fires every time the window regains focus, so the refresh method does its own
        // throttling.
        Activated += async (_, _) => await RefreshAccountAutomaticallyAsync();
        Closed += (_, _) =>
        {
            closed           = true;
            lifetime.Cancel();
            // If an action or refresh is still running, its finally block disposes the source
            // instead.
            if (!busy && !refreshing)
                lifetime.Dispose();
        };
    }

    private async Task RefreshAccountAutomaticallyAsync()
    {
        if (closed || busy || refreshing || !CloudAccountClient.Current.IsSignedIn) return;
        // For example, activation three seconds after the last refresh is skipped. lastRefresh is
        // set before the await, so failed refreshes also count toward the five seconds.
        if (DateTimeOffset.UtcNow - lastRefresh < TimeSpan.FromSeconds(5)) return;

        refreshing = true;
        lastRefresh = DateTimeOffset.UtcNow;
        try
        {
            await CloudAccountClient.Current.RefreshAsync(lifetime.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // The window is closing.
        }
        catch (Exception exception)
        {
            App.Log.Warn($"Automatic account refresh failed: {exception.GetType().Name}");
        }
        finally
        {
            refreshing = false;
            // Mirrors the disposal rule in RunAsync, so the source is disposed once, by whichever
            // task ends last.
            if (!closed) UpdateView();
            else if (!busy) lifetime.Dispose();
        }
    }

    private void UpdateView()
    {
        var account = CloudAccountClient.Current;
        WelcomePanel.IsVisible    = !account.IsSignedIn;
        AccountPanel.IsVisible    = account.IsSignedIn;
        AccountStatus.Text        = account.Status;
        // While busy, every account button is disabled so a second action cannot start.
        GoogleButton.IsEnabled    = !busy && account.GoogleConfigured;
        SignInButton.IsEnabled    = !busy && account.IsConfigured;
        DashboardButton.IsEnabled = !busy && account.IsConfigured;
        SignOutButton.IsEnabled   = TrialButton.IsEnabled = !busy;
        TrialButton.Content       = "Continue with Free";
        TrialStatus.Text          = "No registration or credit card required.";
        TrialCaption.Text         = "Free includes Full HD exports with a watermark. Higher resolutions and watermark-free export require Pro.";
        // Replaces the trial status set above when online sign-in is not configured.
        if (!account.IsConfigured)
            TrialStatus.Text = "Online sign-in is not available yet. Free editing and Full HD export still work.";
    }

    private async void Google_Click(object? sender, RoutedEventArgs e) =>
        await RunAsync(() => CloudAccountClient.Current.SignInAsync(true, lifetime.Token));
    private async void SignIn_Click(object? sender, RoutedEventArgs e) =>
        await RunAsync(() => CloudAccountClient.Current.SignInAsync(false, lifetime.Token));
    private async void SignOut_Click(object? sender, RoutedEventArgs e) =>
        await RunAsync(() => CloudAccountClient.Current.SignOutAsync());
    private async void Dashboard_Click(object? sender, RoutedEventArgs e) =>
        await RunAsync(() => { Licensing.OpenUrl(CloudAccountClient.Current.DashboardUrl); return Task.CompletedTask; });
    /// <summary>
    /// Close runs here while busy is still true, so the close handler leaves disposal to the
    /// finally block of RunAsync.
    /// </summary>
    private async void Trial_Click(object? sender, RoutedEventArgs e) =>
        await RunAsync(() => { GuestAccess.Continue(); Close(); return Task.CompletedTask; });
    private void Header_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e) { if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e); }
    private void Close_Click(object? sender, RoutedEventArgs e) { if (!busy) Close(); }

    private async Task RunAsync(Func<Task> action)
    {
        // A click that arrives while another action runs is ignored.
        if (busy) return;
        busy = true;
        Busy.IsVisible = true; Message.IsVisible = false; ManageDevicesButton.IsVisible = false; UpdateView();
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            App.Log.Warn($"Account action failed: {exception.GetType().Name}");
            if (!closed) {
                // A device limit failure shows its own message and the button for managing
                // devices.
                ManageDevicesButton.IsVisible = exception is DeviceLimitException;
                Message.Text = exception is DeviceLimitException ? exception.Message
                             : exception is TimeoutException ? "Sign-in timed out after 3 minutes. Close the browser sign-in tab and click Continue with Google or Email to try again. Keep this window open while signing in."
                             : "Could not complete that request. Please try again or continue without an account.";
                Message.IsVisible = true;
            }
        }
        finally
        {
            busy = false;
            if (!closed) { Busy.IsVisible = false; UpdateView(); }
            else if (!refreshing) lifetime.Dispose();
        }
    }
}
