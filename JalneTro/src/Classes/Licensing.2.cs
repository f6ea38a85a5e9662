/*
 * Answers licensing questions from the cloud account grant and the guest trial, and offers helpers
 * for settings, the account dialog and opening account links. Activation depends on
 * ExportAccess.IsClean for the current grant, and a trial counts as started when the guest trial
 * has days left or the grant plan is "trial". Settings are created and loaded on first access and
 * then reused.
 */
using System;
using System.Diagnostics;

namespace JalneTro.Classes;


class Licensing
{
    public static string TrialKey
    {
        get { return ""; }
    }

    static AppSettings? settings;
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
    public bool IsActivated
    {
        get { return Accounts.ExportAccess.IsClean(CloudAccountClient.Current.CurrentGrant); }
    }

    public bool IsTrial
    {
        get { return !IsActivated; }
    }

    public bool IsTrialStarted
    {
        get { return GuestAccess.IsTrial || CloudAccountClient.Current.CurrentGrant?.Plan == "trial"; }
    }

    public static int GetExpiryDays
    {
        get
        {
            var grant = CloudAccountClient.Current.CurrentGrant;
            // Remaining days round up and never go below zero: 2.1 days left gives 3, an expired
            // grant gives 0, and no grant gives 0.
            return grant is null ? 0 : Math.Max(0, (int)Math.Ceiling((grant.ExpiresAt - DateTimeOffset.UtcNow).TotalDays));
        }
    }

    public static string StoreURL
    {
        get { return CloudAccountClient.Current.DashboardUrl; }
    }

    public static Task<bool> Validate()
        => Task.FromResult(true);

    /// <summary>
    /// As an async void method, every exception is caught here and logged by type name; it does
    /// nothing when a modal is already open.
    /// </summary>
    public static async void DisplayActivationWindow()
    {
        try
        {
            if (App.ViewModel.IsModalOpen) return;

            App.ViewModel.IsModalOpen = true;
            App.ViewModel.OpacityGrid.IsVisible = true;

            try
            {
                await new Views.ActivationWindow().ShowDialog(App.MainWindow);
            }
            finally
            {
                // Runs even if the dialog throws, so the modal flag and overlay never stay stuck
                // on.
                App.ViewModel.IsModalOpen = false;
                App.ViewModel.OpacityGrid.IsVisible = false;
            }
        }
        catch (Exception error)
        {
            App.Log.Error("Could not open My account: " + error.GetType().Name);
        }
    }

    public static void OpenUrl(object urlObj)
    {
        // Account links must be HTTPS; local desktop paths are intentionally rejected.
        if (urlObj is not string value || !Uri.TryCreate(value, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Account links must use HTTPS.");
        // Shell execution hands the URL to the system's default handler.
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
    }

}
