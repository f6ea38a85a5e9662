/*
 * Builds a window where the user can turn usage and diagnostic sharing on or off, read the
 * diagnostic text for the current session, send it on demand and save their choices. The
 * checkboxes take their starting state from DesktopInsights.Client when the window opens, and the
 * new state is written back only when Save is clicked. The preview string is captured once, at
 * construction. The same text is both shown and sent, so anything recorded after the window opens
 * is not included.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalneTro.Classes;

namespace JalneTro.Views;
public sealed class InsightsPreferencesWindow : Window
{
    public InsightsPreferencesWindow()
    {
        Title = "Privacy and diagnostics · JalneTro";
        Width = 540; Height = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#111820");
        Foreground = Brush.Parse("#E8EEF5");
        var root = new StackPanel { Margin = new Thickness(24), Spacing = 16 };
        Content = new ScrollViewer { Content = root };
        root.Children.Add(new TextBlock { Text = "Help improve JalneTro", FontSize = 22, FontWeight = FontWeight.SemiBold });
        // If Client is null, both boxes start unchecked.
        var usage = new CheckBox { Content = "Share basic usage information", IsChecked = DesktopInsights.Client?.UsageEnabled ?? false };
        var diagnostics = new CheckBox { Content = "Automatically share sanitized error reports", IsChecked = DesktopInsights.Client?.DiagnosticsEnabled ?? false };
        root.Children.Add(usage);
        root.Children.Add(diagnostics);
        root.Children.Add(new TextBlock
        {
            Text = "Both options are enabled by default for new installations. You can turn either off at any time. Reports include a random installation ID, app version and platform. Usage includes session, import and export outcomes. Error reports contain exception types and method names. Videos, GPS coordinates, file paths, account details and raw logs are excluded. Turning an option off clears its unsent reports.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12
        });
        root.Children.Add(new TextBlock { Text = "Diagnostic report preview · current session" });
        var preview = DesktopInsights.DiagnosticPreview;
        root.Children.Add(new TextBox { Text = string.IsNullOrEmpty(preview) ? "No errors recorded in this session." : preview, IsReadOnly = true, AcceptsReturn = true, Height = 110, TextWrapping = TextWrapping.Wrap });
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // An empty or null preview leaves the button disabled, so there is nothing to send.
        var send = new Button { Content = "Send this diagnostic report", IsEnabled = !string.IsNullOrEmpty(preview) };
        root.Children.Add(send);
        root.Children.Add(status);
        send.Click += async (_, _) =>
        {
            // Disabling the button before the await stops a second click from starting another
            // send while the first is pending.
            send.IsEnabled = false;
            status.Text = "Sending report…";
            bool ok = await DesktopInsights.SendDiagnosticsAsync(preview);
            status.Text = ok ? "Diagnostic report received. Thank you." : "Report hasn't been sent. Please try again later.";
            // After a success the button stays disabled; after a failure it is enabled again so
            // the user can retry.
            send.IsEnabled = !ok;
        };
        var save = new Button { Content = "Save preferences", HorizontalAlignment = HorizontalAlignment.Right };
        root.Children.Add(save);
        // GetValueOrDefault turns a null (indeterminate) check state into false. If Client is null
        // nothing is saved, but the window still closes. Closing the window any other way discards
        // the checkbox changes.
        save.Click += (_, _) => { DesktopInsights.Client?.SetConsent(usage.IsChecked.GetValueOrDefault(), diagnostics.IsChecked.GetValueOrDefault()); Close(); };
    }
}
