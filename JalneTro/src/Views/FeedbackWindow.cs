/*
 * Builds the feedback dialog entirely in code. Star buttons set a shared rating and enable Send.
 * Send awaits the client and closes on success, or shows an error and re-enables itself. A shared
 * answered flag lets the Closed handler tell whether a send or a permanent decline has already
 * run, so it dismisses the prompt only when neither has.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using JalneTro.Insights;

namespace JalneTro.Views;

/// <summary>
/// Asks for a 1–5 rating, an optional comment and an optional contact email, and sends them as
/// feedback. Any way of closing without sending postpones the next automatic prompt.
/// </summary>
public sealed class FeedbackWindow : Window
{
    public FeedbackWindow(InsightsClient client)
    {
        Title = "Feedback · JalneTro";
        Width = 480; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#111820");
        Foreground = Brush.Parse("#E8EEF5");
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        var root = new StackPanel { Margin = new Thickness(24), Spacing = 14 };
        Content = root;
        root.Children.Add(new TextBlock { Text = "How is JalneTro working for you?", FontSize = 20, FontWeight = FontWeight.SemiBold });
        // Starts at 0, and Send stays disabled until a star sets it to a value from 1 to 5, so the
        // button never sends 0.
        int rating = 0;
        var stars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var send = new Button { Content = "Send feedback", IsEnabled = false };
        for (var value = 1; value <= 5; value++)
        {
            // Tag carries the star's value so the click handler can read it back as an int.
            var star = new ToggleButton { Content = value.ToString(), Width = 40, Tag = value };
            star.Click += (_, _) =>
            {
                rating = (int)star.Tag!;
                // Clicking 3 checks stars 1–3 and unchecks 4–5. This overrides the ToggleButton's
                // own toggling, so clicking an already checked star keeps it checked.
                foreach (var other in stars.Children.OfType<ToggleButton>()) other.IsChecked = (int)other.Tag! <= rating;
                send.IsEnabled = true;
            };
            stars.Children.Add(star);
        }
        root.Children.Add(stars);
        var comment = new TextBox { Watermark = "What should we improve? (optional)", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 110, MaxLength = 2000 };
        var email = new TextBox { Watermark = "Email, if we may reply (optional)", MaxLength = 254 };
        root.Children.Add(comment);
        root.Children.Add(email);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        root.Children.Add(status);
        var later = new Button { Content = "Not now" };
        var never = new Button { Content = "Don't ask again" };
        root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { never, later, send } });

        var answered = false;
        // One id for this window, so a retried send is recognised as the same submission.
        var submission = Guid.NewGuid();
        send.Click += async (_, _) =>
        {
            // Disabled during the await so a second click cannot start a parallel send.
            send.IsEnabled = false;
            status.Text = "Sending…";
            if (await client.SendFeedbackAsync(rating, comment.Text, email.Text, default, submission))
            {
                // Set before Close because the Closed handler runs during Close and must not
                // dismiss a second time.
                answered = true;
                client.DismissFeedback();
                Close();
                return;
            }
            // Send is re-enabled, and a retry reuses the same submission id.
            status.Text = client.FeedbackError ?? "Feedback hasn't been sent. Please try again later.";
            send.IsEnabled = true;
        };
        later.Click += (_, _) => Close();
        // Sets answered first so the Closed handler does not add an ordinary dismissal on top of
        // the permanent one.
        never.Click += (_, _) => { answered = true; client.DismissFeedback(never: true); Close(); };
        // Runs for every close, including Not now and the title-bar button.
        Closed += (_, _) => { if (!answered) client.DismissFeedback(); };
    }
}
