/*
 * Shows a dialog that lists the finished, present gallery videos and lets the user tick at least
 * two of them and put them in order. It then asks for an MP4 destination and passes the ticked
 * items, in list order, to ImportHelper.ImportCombined. The arrow buttons set the order by
 * swapping entries in the items list and rebuilding the rows. Selection is kept separately as a
 * set of project ids, so it survives each rebuild. One cancellation source is shared by the Cancel
 * button, window closing and the running import.
 */
using Avalonia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalneTro.Helpers;
using JalneTro.Classes;
using JalneTro.ViewModels;
namespace JalneTro.Views;

internal sealed class CombineVideosWindow : Window
{
    private readonly List<GalleryItem> items;
    /// <summary>
    /// Keyed by ProjectId so checkbox state outlives RenderRows rebuilds; items sharing an id would
    /// share one tick.
    /// </summary>
    private readonly HashSet<string> selected = new();
    private readonly StackPanel rows = new() { Spacing = 8 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button apply = new() { Content = "Combine videos", IsEnabled = false };
    private readonly Button cancel = new() { Content = "Cancel" };
    private readonly CancellationTokenSource cancellation = new();
    internal CombineVideosWindow(IEnumerable<GalleryItem> videos)
    {
        // Items still in progress or missing are left out, so they never appear as rows.
        items = videos.Where(item => !item.IsInProgress && !item.IsMissing).ToList(); Title = "Combine videos"; Width = 500; Height = 520; MinWidth = 360; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Spacing = 18, Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Combine videos", FontSize = 22, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Choose recordings in playback order. Their original footage and saved GPS alignments become a new video.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 280 }); panel.Children.Add(status);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(cancel); buttons.Children.Add(apply); panel.Children.Add(buttons);
        Content = new ScrollViewer { Content = panel };
        cancel.Click += (_, _) => { cancellation.Cancel(); Close(); };
        apply.Click += async (_, _) =>
        {
            // The result follows the current row order, not the order of ticking: rows A, B, C
            // with C then A ticked give [A, C].
            var chosen = items.Where(item => selected.Contains(item.ProjectId)).ToArray();
            var target = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save combined video",
                SuggestedFileName = "Combined recording.mp4",
                DefaultExtension = "mp4",
                FileTypeChoices = [new FilePickerFileType("MP4 video") { Patterns = ["*.mp4"] }]
            });
            try
            {
                // A cancelled picker gives a null target, and a location without a local path
                // gives null too; both return early, while the finally block still disposes the
                // target.
                var destination = target?.TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(destination)) return;
                apply.IsEnabled = false; rows.IsEnabled = false; status.Text = "Combining your recordings…";
                try
                {
                    await new ImportHelper().ImportCombined(chosen, destination, cancellation.Token);
                    // The video is already written here, so failing to keep access is only logged
                    // as a warning and the window still closes.
                    if (DesktopDistribution.IsMacAppStore && target is not null)
                        try { await MacAppStoreFileAccess.KeepSelectedFileAsync(target); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log.Warn("The combined recording was saved and may need relinking on restart.", ex); }
                    Close();
                }
                catch (OperationCanceledException) { Close(); }
                catch (Exception ex) { status.Text = ex.Message; rows.IsEnabled = true; apply.IsEnabled = selected.Count >= 2; }
            }
            finally { target?.Dispose(); }
        };
        // Closing the window by any means cancels an import still running.
        Closing += (_, _) => cancellation.Cancel(); RenderRows();
    }
    private void RenderRows()
    {
        rows.Children.Clear();
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index]; var row = new DockPanel { LastChildFill = true };
            var order = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 }; DockPanel.SetDock(order, Dock.Right);
            foreach (var direction in new[] { -1, 1 })
            {
                // Copies the index because the loop variable is shared by every closure and would
                // equal items.Count once the loop ends.
                var position = index;
                // Disables the first row's up arrow and the last row's down arrow so the swap
                // stays in range; with 3 items, index 2 moving down gives 3 < 3, which is false.
                var move = new Button { Content = direction < 0 ? "↑" : "↓", IsEnabled = index + direction >= 0 && index + direction < items.Count };
                ToolTip.SetTip(move, direction < 0 ? "Move earlier" : "Move later");
                move.Click += (_, _) => { (items[position], items[position + direction]) = (items[position + direction], items[position]); RenderRows(); };
                order.Children.Add(move);
            }
            var check = new CheckBox { Content = item.Title, IsChecked = selected.Contains(item.ProjectId) };
            check.IsCheckedChanged += (_, _) => { if (check.IsChecked.GetValueOrDefault()) selected.Add(item.ProjectId); else selected.Remove(item.ProjectId); apply.IsEnabled = selected.Count >= 2; };
            row.Children.Add(order); row.Children.Add(check); rows.Children.Add(row);
        }
    }
}
