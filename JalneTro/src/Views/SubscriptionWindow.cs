/*
 * Shows an upgrade prompt for a plan-gated feature and opens the plans page in the browser. When
 * the window is reactivated after that, it refreshes the signed-in account and closes with true if
 * the refreshed grant now includes the required feature. The lifetime token source is shared by
 * the refresh and the Closed handler, and whichever of them finishes last disposes it.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using JalneTro.Accounts;
using JalneTro.Classes;

namespace JalneTro.Views;

public partial class SubscriptionWindow : Window
{
    private readonly string requiredFeature;
    private readonly CancellationTokenSource lifetime = new();
    private bool awaitingReturn;
    private bool refreshing;
    /// <summary>
    /// Checked after each await so a window closed mid-refresh is neither updated nor closed again.
    /// </summary>
    private bool closed;

    public SubscriptionWindow()
    {
        InitializeComponent();
        Activated += async (_, _) => { if (awaitingReturn) await RefreshAfterPurchaseAsync(); };
        Closed += (_, _) =>
        {
            closed = true;
            lifetime.Cancel();
            // While a refresh is awaiting the token, disposal is left to that refresh's finally
            // block.
            if (!refreshing) lifetime.Dispose();
        };
    }

    public SubscriptionWindow(string plan, string description, string? feature = null)
        : this()
    {
        requiredFeature = feature;
        FeatureTitle.Text = plan + " feature";
        FeatureDescription.Text = description + " Available with " + plan + ".";
    }

    private void Header_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close(false);

    private void Plans_Click(object? sender, RoutedEventArgs e)
    {
        string url = CloudAccountClient.Current.DashboardUrl;
        // Picks the separator from the existing query, so "dash?a=1" becomes "dash?a=1&view=plans"
        // and "dash" becomes "dash?view=plans".
        Licensing.OpenUrl(url + (url.Contains('?') ? "&" : "?") + "view=plans");
        awaitingReturn = true;
        UpgradeStatus.Text = "Choose your plan in the browser, then return here. Sign in through My Account in JalneTro if you have not connected this app yet.";
        UpgradeStatus.IsVisible = true;
    }

    private async System.Threading.Tasks.Task RefreshAfterPurchaseAsync()
    {
        // The refreshing flag stops repeated activations from starting overlapping refreshes.
        if (closed || refreshing || !CloudAccountClient.Current.IsSignedIn) return;
        refreshing = true;
        try
        {
            await CloudAccountClient.Current.RefreshAsync(lifetime.Token);
            if (closed) return;
            // If no feature was given, the window never closes here and only shows the status
            // text.
            if (requiredFeature != null && PlanAccess.Has(CloudAccountClient.Current.CurrentGrant, requiredFeature))
                Close(true);
            else
                UpgradeStatus.Text = "Your plan has not unlocked this feature yet. If you just purchased, allow a moment for payment confirmation, then return here again.";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            App.Log.Warn("Upgrade account refresh unavailable: " + exception.GetType().Name);
            if (!closed)
                UpgradeStatus.Text = "Could not check your updated plan. Check your connection, then open My Account to try again.";
        }
        finally
        {
            refreshing = false;
            // Completes the disposal that the Closed handler skipped while this refresh was
            // running.
            if (closed) lifetime.Dispose();
        }
    }
}
