/*
 * Holds static helpers and event handlers of the main window. The helpers match controls by name,
 * reset telemetry timing from a media element's position and select non-primary screens.
 * SetupWidgetsContainer disables the play and pause buttons, sizes the widgets canvas to its
 * parent grid's first row and column, tracks the grid's size from then on, then reloads timelines
 * and starts cloud account setup. When stabilization finishes, the progress view is hidden, play
 * is re-enabled and, on success, the "_stab" copy of the video is opened.
 */
#nullable enable
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;
using Alvilix.ME;
using Alvilix.Metrics;
using ReactiveUI;
using JalneTro.Classes;

namespace JalneTro.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Lays gallery items out left to right, wrapping onto new rows; being static, one template
        /// is shared by every use.
        /// </summary>
        private static readonly FuncTemplate<Panel?> GalleryItemsPanel =
            new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

        private static bool IsVideoTransformControls(Grid control)
        {
            return control.Name == "videoTransformControls";
        }

        private static bool IsVideoRotationAngle(TextBlock control)
        {
            return control.Name == "videoRotationAngle";
        }

        /// <summary>
        /// Has an event handler signature; any sender that is not a MediaElement is ignored.
        /// </summary>
        private static void ResetTelemetryTiming(object? sender, EventArgs e)
        {
            if (sender is MediaElement media)
            {
                Telemetry.Instance.ResetTiming(media.ActualPosition);
            }
        }

        private static bool IsSecondaryScreen(Screen screen)
        {
            return !screen.IsPrimary;
        }

        private void SetupWidgetsContainer()
        {
            playBtn.IsEnabled = false;
            pauseBtn.IsEnabled = false;

            var wContainer = this.FindControl<Canvas>("WidgetsContainer");
            var grid = wContainer!.Parent as Grid;
            var firstRow = grid!.RowDefinitions[0];
            var firstColumn = grid.ColumnDefinitions[0];

            // The first size comes from the laid-out first row and column; afterwards the
            // subscriptions copy the grid's own Width and Height whenever they change.
            wContainer.Height = firstRow.ActualHeight;
            wContainer.Width = firstColumn.ActualWidth;

            grid.WhenAnyValue(x => x.Width).Subscribe(x => wContainer.Width = x);
            grid.WhenAnyValue(x => x.Height).Subscribe(x => wContainer.Height = x);

            Backend.ReloadTimelines();
            InitializeCloudAccountAsync();
        }

        private void OnMediaPositionChanged(MediaElement media)
        {
            // Position changes caused by a timeline seek do not refresh the buttons.
            if (media.IsTimelineSeek)
            {
                return;
            }

            // The refresh is posted to the UI thread, so position events raised on another thread
            // can still update controls.
            Dispatcher.UIThread.InvokeAsync(() => RefreshButtons());
        }

        private void UpdateSeekBarVisibility(MediaElement media)
        {
            App.ViewModel.SeekBarVisible = media.IsSeekable;
        }

        private void OnWindowDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            DetachResizeHandler();
        }

        private void OnStabilizationCompleted(bool created)
        {
            progreessGrid.IsVisible = false;
            playBtn.IsEnabled = true;

            // Example: "/videos/clip.mp4" gives "/videos/clip_stab.mp4", in the same folder with
            // "_stab" before the extension.
            if (created)
            {
                var videoFilePath = App.ViewModel.SelectedGalleryItem.VideoFilePath;
                string directory = new DirectoryInfo(videoFilePath).Parent!.FullName;
                string fileName = Path.GetFileNameWithoutExtension(videoFilePath) + "_stab";
                string extension = Path.GetExtension(videoFilePath);
                string stabilizedPath = Path.Combine(directory, fileName + extension);

                App.ViewModel.SelectedGalleryItem.IsStabilized = true;
                App.ViewModel.Commands.OpenCommand.Execute(stabilizedPath);
            }
        }
    }
}
