/*
 * Lets the user send one exported video file to YouTube or TikTok. The constructor builds and
 * styles the layout in code and wires the buttons, and each share button runs ShareAsync with a
 * platform string. ShareAsync signs in if needed, hands the file, title and a progress reporter to
 * DesktopSharingClient, then opens the returned address in the default browser. The busy flag and
 * the lifetime token are shared by every handler: while busy, the close button cancels instead of
 * closing, and closing the window cancels any running share.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using JalneTro.Classes;
using System.Diagnostics;

namespace JalneTro.Views;

public sealed class ShareVideoWindow : Window
{
    public ShareVideoWindow(string path)
    {
        file = path;
        Title = "Share video · JalneTro";
        Width = 440; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#191C21");
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        Foreground = Brushes.White;
        title.Background = Brush.Parse("#24282E"); title.Foreground = Brushes.White; title.BorderBrush = Brush.Parse("#343B45"); title.CornerRadius = new(7);
        foreach (Button button in new[] { youtube, tiktok, close })
        {
            button.Background = Brush.Parse("#24282E"); button.Foreground = Brushes.White; button.BorderBrush = Brush.Parse("#343B45"); button.BorderThickness = new(1); button.CornerRadius = new(7); button.Padding = new(12, 10);
        }
        // The file name without its extension seeds the title. A 120-character name is cut to its
        // first 100, the same limit as the box's MaxLength.
        title.Text = Path.GetFileNameWithoutExtension(path); if (title.Text.Length > 100) title.Text = title.Text[..100];
        var panel = new StackPanel { Margin = new(24), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "Your video is ready", FontSize = 21, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White });
        panel.Children.Add(new TextBlock { Text = Path.GetFileName(path), FontSize = 12, Foreground = Brush.Parse("#A7B0BF"), TextTrimming = TextTrimming.CharacterEllipsis });
        panel.Children.Add(new TextBlock { Text = "Video title", Foreground = Brush.Parse("#A7B0BF"), FontSize = 12 });
        panel.Children.Add(title);
        panel.Children.Add(youtube);
        panel.Children.Add(tiktok);
        panel.Children.Add(status);
        panel.Children.Add(progress);
        panel.Children.Add(new TextBlock { Text = "Sharing sends a temporary copy to Studio, then opens sign-in in your browser. YouTube uploads privately; TikTok sends a draft. Your local file stays unchanged.", TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = Brush.Parse("#A7B0BF") });
        panel.Children.Add(close);
        Content = panel;
        youtube.Click += async (_, _) => await ShareAsync("youtube");
        tiktok.Click += async (_, _) => await ShareAsync("tiktok");
        // During a share this cancels the lifetime token rather than closing. The token is never
        // reset, so after a cancel the finally block leaves sharing disabled and the next press
        // closes the window.
        close.Click += (_, _) => { if (busy) lifetime.Cancel(); else Close(); };
        // Cancelling here stops a sign-in or upload still running when the window goes away.
        Closed += (_, _) => lifetime.Cancel();
    }
    private async Task ShareAsync(string platform)
    {
        // Both buttons share this flag, so a second click while a share runs is ignored.
        if (busy) return;
        busy = true;
        youtube.IsEnabled = tiktok.IsEnabled = title.IsEnabled = false;
        close.Content = "Cancel";
        progress.IsVisible = true;
        progress.Value = 0;
        status.Text = "Preparing your video for sharing…";
        try
        {
            // A cancel during browser sign-in surfaces as OperationCanceledException and lands in
            // the cancel handler below.
            if (!CloudAccountClient.Current.IsSignedIn)
            {
                status.Text = "Sign in to your JalneTro account in the browser…";
                await CloudAccountClient.Current.SignInAsync(lifetime.Token);
            }
            // Created on the UI thread, so callbacks update the controls on that thread. Reports
            // run 0 to 1: 0.42 sets the bar to 42 and shows 42 percent. One that arrives after the
            // share ended is dropped, so the final status stays.
            var progressReporter = new Progress<double>(value => { if (!busy) return; progress.Value = value * 100; status.Text = $"Sending your video to Studio… {value:P0}"; });
            var handoff = await new DesktopSharingClient().PrepareAsync(file, platform, title.Text ?? "", progressReporter, lifetime.Token);
            // UseShellExecute lets the operating system open the URL in the default browser
            // instead of treating it as a program to run.
            Process.Start(new ProcessStartInfo { FileName = handoff.AbsoluteUri, UseShellExecute = true });
            status.Text = "Continue in your browser to sign in and share your video.";
        }
        catch (OperationCanceledException) { status.Text = "Sharing canceled. Your exported video is still saved locally."; }
        catch (Exception ex) { status.Text = ex is InvalidOperationException ? ex.Message : "Couldn’t send the video. Check your connection and try again."; }
        finally
        {
            busy = false;
            // Buttons come back only if nothing was cancelled. After a cancel they stay disabled
            // and the user can only close.
            youtube.IsEnabled = tiktok.IsEnabled = title.IsEnabled = !lifetime.IsCancellationRequested;
            close.Content = "Done";
            progress.IsVisible = false;
        }
    }

    /// <summary>
    /// One token per window, cancelled by the Cancel button or by closing; it is passed to both
    /// sign-in and upload.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#A7B0BF"), FontSize = 12 };
    private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Height = 4, IsVisible = false };
    private readonly TextBox title = new() { Watermark = "Video title", MaxLength = 100 };
    private readonly Button youtube = new() { Content = "YouTube · private upload", HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Button tiktok = new() { Content = "TikTok · send a draft", HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Button close = new() { Content = "Done", HorizontalAlignment = HorizontalAlignment.Right };
    private readonly string file;
    /// <summary>
    /// True from the start of ShareAsync until its finally block. Late progress reports check it
    /// before touching the controls.
    /// </summary>
    private bool busy;
}
