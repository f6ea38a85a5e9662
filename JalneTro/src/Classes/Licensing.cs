/*
 * Exposes licence and trial state to the UI from the current cloud account grant and the guest
 * trial record. It also holds lazily loaded app settings, opens the account dialog and opens
 * account links.
 */
using System.Diagnostics;
using JalneTro.Accounts;
using JalneTro.Views;

namespace JalneTro.Classes;

internal class Licensing
{
    private static AppSettings? settings;

    public static string TrialKey => "";

    public static AppSettings GetSettings
    {
        get
        {
            if (settings == null)
            {
                settings = new AppSettings();
                settings.Load();
            }
            return settings;
        }
    }

    public bool IsActivated => ExportAccess.IsClean(CloudAccountClient.Current.CurrentGrant);

    public bool IsTrial => !IsActivated;

    /// <summary>
    /// True when the guest trial has days left or the signed-in grant is on the trial plan.
    /// </summary>
    public bool IsTrialStarted => GuestAccess.IsTrial || CloudAccountClient.Current.CurrentGrant is { Plan: "trial" };

    public static int GetExpiryDays
    {
        get
        {
            var grant = CloudAccountClient.Current.CurrentGrant;
            if (grant == null) return 0;
            // Rounds partial days up and never goes below zero: 1.2 days left gives 2, an expired
            // grant gives 0.
            return Math.Max(0, (int)Math.Ceiling((grant.ExpiresAt - DateTimeOffset.UtcNow).TotalDays));
        }
    }

    public static string StoreURL => CloudAccountClient.Current.DashboardUrl;

    public static Task<bool> Validate() => Task.FromResult(true);

    /// <summary>
    /// async void, so every exception is caught here and logged by type name instead of escaping to
    /// the caller.
    /// </summary>
    public static async void DisplayActivationWindow()
    {
        try
        {
            // Does nothing when another modal is already open.
            if (App.ViewModel!.IsModalOpen) return;
            App.ViewModel.IsModalOpen = true;
            App.ViewModel.OpacityGrid.IsVisible = true;
            try
            {
                await new ActivationWindow().ShowDialog(App.MainWindow!);
            }
            finally
            {
                App.ViewModel.IsModalOpen = false;
                App.ViewModel.OpacityGrid.IsVisible = false;
            }
        }
        catch (Exception error)
        {
            App.Log.Error($"Could not open My account: {error.GetType().Name}");
        }
    }

    public static void OpenUrl(object urlObj)
    {
        // Only absolute HTTPS links are opened; anything else, including a non-string argument,
        // throws ArgumentException.
        if (urlObj is not string url || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https")
            throw new ArgumentException("Account links must use HTTPS.");
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
