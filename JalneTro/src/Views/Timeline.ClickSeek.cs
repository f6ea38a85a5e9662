/*
 * Seeks the media to the point on the timeline that the user left-clicks. The click's x position
 * becomes a time, which is clamped and then set as the playhead. Two flags stay set until the
 * player reports that the seek has finished, and after that the main window's buttons are
 * refreshed.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using JalneTro.Models;
using JalneTro.ViewModels;

namespace JalneTro.Views
{
    public partial class Timeline : UserControl
    {
        private async void Timeline_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (IsReviewingSmartCuts || (e.Source is Border && ((Border)e.Source).Name == "timeline_tools")) return;
            this.Focus();
            if (_vm == null) return;
            var point = e.GetCurrentPoint(this);
            var properties = point.Properties;
            if (properties.IsLeftButtonPressed)
            {
                var pos = e.GetPosition(ContentGrid);
                // Converts pixels to seconds. For example, x = 300 at 100 pixels per second gives
                // 3 seconds.
                double seconds = pos.X / _vm.PixelsPerSecond;
                if (CanMovePlayhead(seconds) == false) return;
                App.ViewModel.MediaElement.IsTimelineSeek = true;
                // Stays false for the whole seek and is restored only after the player stops
                // seeking.
                _vm.CanMovePlayhead = false;
                seconds = ClampToContent(seconds);
                TimeSpan moveto = TimeSpan.FromSeconds(seconds);
                _vm.Playhead = moveto;
                await _vm.RequestSeekAsync(moveto);
                // Polls every 10 ms because the awaited request can return before the player
                // finishes seeking.
                while (App.ViewModel.MediaElement.IsSeeking)
                    await Task.Delay(10);
                _vm.CanMovePlayhead = true;
                await Task.Delay(20);
                App.ViewModel.MediaElement.IsTimelineSeek = false;
                (App.MainWindow as MainWindow)?.RefreshButtons();
            }
        }
    }
}
