using Avalonia.Controls;
using JalneTro.Accounts;
using JalneTro.Views;

namespace JalneTro.Classes;

/// <summary>Feature gate: true when the verified grant has the feature, else the upgrade window decides.</summary>
internal static class SubscriptionPrompt
{
    /// <summary>owner is the asking window or a control inside one (the timeline).</summary>
    public static async Task<bool> RequireAsync(Control owner, string feature, string description)
    {
        if (PlanAccess.Has(CloudAccountClient.Current.CurrentGrant, feature)) return true;
        if ((owner as Window ?? TopLevel.GetTopLevel(owner) as Window ?? App.MainWindow) is not { } window) return false;
        // Automatic highlights need Ultimate (PlanAccess rank 2); every other feature Pro.
        var plan = feature == PlanAccess.AutoHighlights ? "Ultimate" : "Pro or Ultimate";
        // The window closes with true only once a refreshed grant carries the feature.
        return await new SubscriptionWindow(plan, description, feature).ShowDialog<bool>(window);
    }
}
