/*
 * Builds small Avalonia dialog windows in code and shows them over App.MainWindow: a one-button
 * notice, a yes/no confirmation and a single-line text prompt. Show can be called from any thread
 * and does not wait. It moves the work onto the UI thread and hands it to ShowCoreAsync, which
 * raises IsModalOpen on the app view model while the notice is up and clears it when the window
 * closes or showing fails. ConfirmAsync and PromptAsync are awaited by the caller and pass the
 * user's answer out through a local variable that the button handlers set. Each dialog is modal
 * when a main window exists and free-standing otherwise.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MsBox.Avalonia.Enums;
using JalneTro.ViewModels;

namespace JalneTro.Helpers
{
    /// <summary>
    /// Simple dialogs shown modally over the main window.
    /// </summary>
    internal static class CxMessageBox
    {
        /// <summary>
        /// Returns before the notice is closed. The task is discarded because ShowCoreAsync catches
        /// and logs its own exceptions.
        /// </summary>
        public static void Show(string text, Icon icon)
        {
            // Controls may only be created on the UI thread, so calls from other threads are
            // queued with Post instead of run inline.
            if (Dispatcher.UIThread.CheckAccess())
                _ = ShowCoreAsync(text, icon);
            else
                Dispatcher.UIThread.Post(() => _ = ShowCoreAsync(text, icon));
        }

        /// <summary>
        /// Returns true only if the confirm button was clicked. Cancel, or closing the window from
        /// its title bar, leaves the result false.
        /// </summary>
        public static async Task<bool> ConfirmAsync(string text, string confirmText = "Remove")
        {
            var parent = App.MainWindow;
            // The confirm handler sets this and the method reads it after the dialog closes. The
            // closure is what carries the answer out of the window.
            var result = false;

            var label = new TextBlock
            {
                Text = text,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 430,
                FontSize = 13
            };

            var cancel = new Button { Content = "Cancel", MinWidth = 88 };
            // Given a red background and white text to set it apart from Cancel.
            var confirm = new Button
            {
                Content = confirmText,
                MinWidth = 88,
                Background = new SolidColorBrush(Color.Parse("#D64A4A")),
                Foreground = Brushes.White
            };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Children = { cancel, confirm }
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(22),
                Spacing = 20,
                Children = { label, buttons }
            };

            // The title stays "Remove project?" whatever confirmText is passed.
            var dialog = new Window
            {
                Title = "Remove project?",
                Content = panel,
                CanResize = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 390
            };

            cancel.Click += (_, _) => dialog.Close();
            confirm.Click += (_, _) =>
            {
                result = true;
                dialog.Close();
            };

            // ShowDialog completes only when the window closes, so result is final by the return.
            // Without a main window, Show does not wait and the method returns false at once.
            if (parent is not null)
                await dialog.ShowDialog(parent);
            else
                dialog.Show();

            return result;
        }

        /// <summary>
        /// Returns the box's text when Rename is clicked, or null when the dialog is cancelled or
        /// closed. An emptied box can come back as an empty string rather than null.
        /// </summary>
        public static async Task<string?> PromptAsync(string title, string label, string? initialValue)
        {
            var parent = App.MainWindow;
            string? result = null;

            var input = new TextBox
            {
                Text = initialValue,
                MinWidth = 330,
                Height = 34,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            // IsCancel and IsDefault let Escape and Enter trigger Cancel and Rename without the
            // mouse.
            var cancel = new Button { Content = "Cancel", MinWidth = 88, IsCancel = true };
            var ok = new Button { Content = "Rename", MinWidth = 88, IsDefault = true };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Children = { cancel, ok }
            };

            // The empty 8-pixel Border adds extra space between the text box and the buttons, on
            // top of the panel's 10-pixel spacing.
            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(22),
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = label, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#9EADBF")) },
                    input,
                    new Avalonia.Controls.Border { Height = 8 },
                    buttons
                }
            };

            var dialog = new Window
            {
                Title = title,
                Content = panel,
                CanResize = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 390
            };

            // Focus and selection are applied once the window is open, so typing straight away
            // replaces the initial value.
            dialog.Opened += (_, _) =>
            {
                input.Focus();
                input.SelectAll();
            };

            cancel.Click += (_, _) => dialog.Close();
            ok.Click += (_, _) =>
            {
                // The text is read at click time, so the caller receives every edit made up to
                // this point.
                result = input.Text;
                dialog.Close();
            };

            // As in ConfirmAsync, the non-modal branch returns null before the user can answer.
            if (parent is not null)
                await dialog.ShowDialog(parent);
            else
                dialog.Show();

            return result;
        }

        /// <summary>
        /// Any failure while building or showing the window is logged and the modal flag reset. No
        /// exception reaches the discarded task in Show.
        /// </summary>
        private static async Task ShowCoreAsync(string text, Icon icon)
        {
            try
            {
                var parent = App.MainWindow;
                // The flag is raised only when the view model is a MainWindowViewModel, but on
                // close it is cleared through App.ViewModel directly.
                var modalHost = App.ViewModel as MainWindowViewModel;

                var dialog = CreateDialog(text, icon);

                if (modalHost is not null)
                    modalHost.IsModalOpen = true;

                // Attached before showing, so the flag is cleared however the window closes: by
                // OK, Enter or the title bar.
                dialog.Closed += (_, _) =>
                {
                    if (App.ViewModel is not null)
                        App.ViewModel.IsModalOpen = false;
                };

                // Without a main window the notice is shown free-standing, and IsModalOpen stays
                // set until it closes.
                if (parent is not null)
                    await dialog.ShowDialog(parent);
                else
                    dialog.Show();
            }
            catch (Exception ex)
            {
                App.Log.Error("Could not display message: " + ex);
                if (App.ViewModel is not null)
                    App.ViewModel.IsModalOpen = false;
            }
        }

        /// <summary>
        /// Builds the notice without showing it: message text, then a 22-pixel gap, then a
        /// right-aligned OK button, all inside a left border in the icon's accent colour.
        /// </summary>
        private static Window CreateDialog(string text, Icon icon)
        {
            // Error and Forbidden share the red accent. Every other icon value, including Info and
            // None, falls back to blue and the "JalneTro" title.
            var accent = icon switch
            {
                Icon.Error or Icon.Forbidden => Color.Parse("#E05252"),
                Icon.Warning => Color.Parse("#E5A93D"),
                _ => Color.Parse("#2B8AE2")
            };

            // Forbidden shares Error's colour but gets its own title.
            var title = icon switch
            {
                Icon.Error => "Error",
                Icon.Forbidden => "Not available",
                Icon.Warning => "Warning",
                _ => "JalneTro"
            };

            var subtitle = new TextBlock
            {
                Text = text,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 480,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };

            var ok = new Button
            {
                Content = "OK",
                MinWidth = 90,
                HorizontalAlignment = HorizontalAlignment.Right,
                IsDefault = true
            };

            // Row 0 holds the text by default, row 1 is a fixed 22-pixel spacer and row 2 holds
            // the OK button.
            var buttons = new Grid
            {
                Margin = new Avalonia.Thickness(22),
                RowDefinitions = new RowDefinitions("Auto,22,Auto")
            };

            buttons.Children.Add(subtitle);
            Grid.SetRow(ok, 2);
            buttons.Children.Add(ok);

            var panel = new Avalonia.Controls.Border
            {
                BorderBrush = new SolidColorBrush(accent),
                BorderThickness = new Avalonia.Thickness(4, 0, 0, 0),
                Child = buttons
            };

            // MaxWidth caps the window at 560 pixels. With the text wrapping at 480 pixels, long
            // messages make the window taller rather than wider.
            var dialog = new Window
            {
                Title = title,
                Content = panel,
                CanResize = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 380,
                MaxWidth = 560,
                MinHeight = 150
            };

            // Only OK closes the dialog here. Callers hook Closed to react to the closing.
            ok.Click += (_, _) => dialog.Close();

            return dialog;
        }
    }
}
