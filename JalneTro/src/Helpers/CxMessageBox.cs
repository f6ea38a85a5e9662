/*
 * Builds and shows the app's small dialogs in code: a notice with an accent stripe, a remove
 * confirmation and a single-field rename prompt. Each dialog is owned by App.MainWindow when one
 * exists. Show can be called from any thread and returns at once. It routes through ShowCoreAsync
 * on the UI thread, which raises the view model's IsModalOpen flag while the notice is open.
 * ConfirmAsync and PromptAsync instead await the dialog and report the user's choice.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using MsBox.Avalonia.Enums;
using JalneTro.ViewModels;
using System;
using System.Threading.Tasks;

namespace JalneTro.Helpers;

internal static class CxMessageBox
{
    public static void Show(string text, Icon icon = Icon.None)
    {
        // On the UI thread the dialog starts directly, and the task is discarded, so the caller
        // never waits for the user.
        if (Dispatcher.UIThread.CheckAccess())
        {
            _ = ShowCoreAsync(text, icon);
            return;
        }

        // From other threads the work is queued to the UI thread, where Avalonia controls must be
        // created and shown.
        Dispatcher.UIThread.Post(() => _ = ShowCoreAsync(text, icon));
    }

    /// <summary>
    /// Returns true only when the confirm button is clicked; Cancel, or closing the window another
    /// way, leaves false.
    /// </summary>
    public static async Task<bool> ConfirmAsync(string text, string confirmText = "Remove")
    {
        var owner = App.MainWindow;
        var result = false;
        var message = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 430, FontSize = 13 };
        var cancel = new Button { Content = "Cancel", MinWidth = 88 };
        var confirm = new Button { Content = confirmText, MinWidth = 88, Background = new SolidColorBrush(Color.Parse("#D64A4A")), Foreground = Brushes.White };
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        var content = new StackPanel { Margin = new Avalonia.Thickness(22), Spacing = 20, Children = { message, buttons } };
        var dialog = new Window { Title = "Remove project?", Content = content, CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, SizeToContent = SizeToContent.WidthAndHeight, MinWidth = 390 };
        cancel.Click += (_, _) => dialog.Close();
        confirm.Click += (_, _) => { result = true; dialog.Close(); };
        // ShowDialog completes when the window closes, so result is read after the user's choice.
        if (owner != null) await dialog.ShowDialog(owner);
        else dialog.Show();
        return result;
    }

    /// <summary>
    /// Returns the box's text when Rename is pressed, which may be empty, and null on Cancel or any
    /// other close.
    /// </summary>
    public static async Task<string?> PromptAsync(string title, string label, string? initialValue)
    {
        var owner = App.MainWindow;
        string? result = null;
        var input = new TextBox { Text = initialValue, MinWidth = 330, Height = 34, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // IsCancel and IsDefault bind Escape and Enter to these two buttons.
        var cancel = new Button { Content = "Cancel", MinWidth = 88, IsCancel = true };
        var rename = new Button { Content = "Rename", MinWidth = 88, IsDefault = true };
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        buttons.Children.Add(cancel);
        buttons.Children.Add(rename);
        var content = new StackPanel { Margin = new Avalonia.Thickness(22), Spacing = 10, Children = { new TextBlock { Text = label, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#9EADBF")) }, input, new Avalonia.Controls.Border { Height = 8 }, buttons } };
        var dialog = new Window { Title = title, Content = content, CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, SizeToContent = SizeToContent.WidthAndHeight, MinWidth = 390 };
        // Selecting the initial text on open lets typing replace it in one step.
        dialog.Opened += (_, _) => { input.Focus(); input.SelectAll(); };
        cancel.Click += (_, _) => dialog.Close();
        rename.Click += (_, _) => { result = input.Text; dialog.Close(); };
        if (owner != null) await dialog.ShowDialog(owner);
        else dialog.Show();
        return result;
    }

    /// <summary>
    /// Exceptions are caught and logged here because Show discards this task, so they would
    /// otherwise go unobserved.
    /// </summary>
    private static async Task ShowCoreAsync(string text, Icon icon)
    {
        try
        {
            var owner = App.MainWindow;
            var viewModel = App.ViewModel;
            var dialog = CreateDialog(text, icon);
            // The flag is set before showing and cleared in Closed, which reads App.ViewModel
            // again at close time.
            if (viewModel != null)
                viewModel.IsModalOpen = true;
            dialog.Closed += (_, _) =>
            {
                if (App.ViewModel != null)
                    App.ViewModel.IsModalOpen = false;
            };

            if (owner != null)
                await dialog.ShowDialog(owner);
            else
                dialog.Show();
        }
        catch (Exception e)
        {
            // Clears the flag as well, so a failed display does not leave the app marked as
            // showing a modal.
            App.Log.Error("Could not display message: " + e);
            if (App.ViewModel != null)
                App.ViewModel.IsModalOpen = false;
        }
    }

    private static Window CreateDialog(string text, Icon icon)
    {
        // Error and Forbidden share the red accent; any other icon, including None, gets blue and
        // the app-name title.
        var accent = icon switch
        {
            Icon.Error or Icon.Forbidden => Color.Parse("#E05252"),
            Icon.Warning => Color.Parse("#E5A93D"),
            _ => Color.Parse("#2B8AE2")
        };
        var title = icon switch
        {
            Icon.Error => "Error",
            Icon.Forbidden => "Not available",
            Icon.Warning => "Warning",
            _ => "JalneTro"
        };
        var message = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 480,
            FontSize = 14,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        var ok = new Button
        {
            Content = "OK",
            MinWidth = 90,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            IsDefault = true
        };
        // Row 0 holds the message, the fixed 22-pixel row spaces it, and row 2 holds OK.
        var grid = new Grid
        {
            Margin = new Avalonia.Thickness(22),
            RowDefinitions = new RowDefinitions("Auto,22,Auto"),
        };
        grid.Children.Add(message);
        Grid.SetRow(ok, 2);
        grid.Children.Add(ok);
        // Only the left edge gets a border, drawing a 4-pixel accent stripe beside the content.
        var content = new Avalonia.Controls.Border
        {
            BorderBrush = new SolidColorBrush(accent, 1),
            BorderThickness = new Avalonia.Thickness(4, 0, 0, 0),
            Child = grid
        };
        var dialog = new Window
        {
            Title = title,
            Content = content,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 380,
            MaxWidth = 560,
            MinHeight = 150
        };
        ok.Click += (_, _) => dialog.Close();
        return dialog;
    }
}
