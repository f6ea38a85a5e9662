/*
 * Shows the clips of the timeline's base video track in start-time order, one row per clip, so the
 * user can reorder them. Each row has a thumbnail, the name, the duration and buttons that move
 * the clip one place earlier or later. A click asks the timeline view model to move the clip,
 * rebuilds every row from the new order, then seeks the preview to the clip's start. Rows are
 * never patched in place.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalneTro.ViewModels;

namespace JalneTro.Views;

sealed class ArrangeClipsWindow : Window
{
    private readonly TimelineViewModel timeline;
    private readonly StackPanel rows = new StackPanel { Spacing = 8 };
    internal ArrangeClipsWindow(TimelineViewModel timeline)
    {
        this.timeline = timeline;
        Title = "Arrange clips";
        Width = 460;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new Grid { Margin = new Avalonia.Thickness(24), RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), RowSpacing = 16 };
        var title = new TextBlock { Text = "Arrange clips", FontSize = 22, FontWeight = FontWeight.SemiBold };
        var note = new TextBlock { Text = "Move clips into playback order. Trims and GPS stay with the footage.", TextWrapping = TextWrapping.Wrap, Opacity = 0.7 };
        var scroll = new ScrollViewer { Content = rows };
        var done = new Button { Content = "Done", HorizontalAlignment = HorizontalAlignment.Right };
        done.Click += (_, _) => Close();
        Grid.SetRow(note, 1); Grid.SetRow(scroll, 2); Grid.SetRow(done, 3);
        root.Children.Add(title); root.Children.Add(note); root.Children.Add(scroll); root.Children.Add(done);
        Content = root;
        RenderRows();
    }
    private void RenderRows()
    {
        var video = timeline.Tracks.FirstOrDefault(track => track.IsBaseVideo);
        // If no track is marked as base video, the list is empty and the window shows no rows.
        // Sorting by Start makes each array index the clip's playback position, which is the kind
        // of index passed to MoveVideoClip.
        var clips = video?.Clips.OrderBy(clip => clip.Start).ToArray() ?? [];
        // Clearing is needed because this method runs again after every move.
        rows.Children.Clear();
        for (int index = 0; index < clips.Length; index++)
        {
            var clip = clips[index];
            int captured = index;
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("64,*,Auto,Auto"), ColumnSpacing = 10 };
            var thumb = new Image { Source = clip.Thumbnails.FirstOrDefault()?.Img, Width = 64, Height = 42, Stretch = Avalonia.Media.Stretch.UniformToFill };
            var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
            details.Children.Add(new TextBlock { Text = clip.Name, TextTrimming = TextTrimming.CharacterEllipsis });
            details.Children.Add(new TextBlock { Text = $"{clip.Duration.TotalSeconds:0.0} s", FontSize = 11, Opacity = 0.65 });
            Grid.SetColumn(details, 1);
            grid.Children.Add(thumb); grid.Children.Add(details);
            foreach (var offset in new[] { -1, 1 })
            {
                int target = captured + offset;
                // Edge buttons are disabled. With 3 clips, the first row's up target is -1 and the
                // last row's down target is 3, so both fail the range check.
                var button = new Button { Content = offset < 0 ? "↑" : "↓", Width = 36, Height = 36, IsEnabled = target >= 0 && target < clips.Length };
                ToolTip.SetTip(button, offset < 0 ? "Move earlier" : "Move later");
                button.Click += async (_, _) =>
                {
                    timeline.MoveVideoClip(clip, target);
                    // The positions in every row's handlers are now stale, so all rows are
                    // rebuilt.
                    RenderRows();
                    // The seek failure is logged, so the reorder stays in place.
                    try { await timeline.RequestSeekAsync(clip.Start); }
                    catch (Exception ex) { App.Log.Error($"Could not preview the moved clip: {ex.Message}"); }
                };
                Grid.SetColumn(button, offset < 0 ? 2 : 3);
                grid.Children.Add(button);
            }
            rows.Children.Add(new Border { Child = grid, Padding = new Avalonia.Thickness(8), CornerRadius = new Avalonia.CornerRadius(8), Background = new SolidColorBrush(Color.Parse("#202630")) });
        }
    }
}
