/*
 * Main-window handlers for the video player: play, pause and stop, rotation and flip shortcuts,
 * crop editing, widget overlay selection, toolbar shortcuts, a stabilize button, and per-tick
 * updates of progress, playback speed and story title overlays. InitializeMediaEvents wires the
 * media element's events, and from then on OnMediaPositionChanged pushes each reported position
 * into the view model and the story and speed treatments. The _isRotatingVideo flag is shared
 * state: it blocks overlapping rotations and is counted as busy when deciding whether play or
 * pause is allowed. The crop preview keeps cropItem and cropFrameRequest, and CloseCropPreview
 * clears both. Actions that change playback or framing first close or commit an open crop editor
 * or video transform, so only one editing surface is live at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Utilities;
using Avalonia.VisualTree;
using Alvilix.Metrics;
using Alvilix.ME;
using Alvilix.ME.Common;
using static Alvilix.ME.Utilities;
using HarfBuzzSharp;
using JalneTro.Classes;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.ViewModels;
using System;
using System.Threading;
using System.Threading.Tasks;


namespace JalneTro.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reset ignores the delta and targets 0 degrees, so it does nothing when the item is
        /// already unrotated.
        /// </summary>
        private async void OnResetVideoRotation(object sender, RoutedEventArgs e) =>
            await RotateVideoAsync(0, true);

        /// <summary>
        /// Rotates the player to a new angle, stores it on the gallery item and saves the project.
        /// If any step fails, it rolls both the item and the player back to the previous angle, and
        /// it resumes playback only if the video was playing before.
        /// </summary>
        private async Task RotateVideoAsync(int delta, bool reset = false)
        {
            var viewModel = App.ViewModel;
            var item = viewModel?.SelectedGalleryItem;
            var media = viewModel?.MediaElement;
            // Nothing happens without an open, settled media element, or while another rotation is
            // still in flight.
            if (item is null || media is null || !media.IsOpen || media.IsChanging || _isRotatingVideo)
                return;

            // Any open transform preview is closed before the angle changes.
            CloseVideoTransform();
            int previousRotation = item.VideoRotationDegrees;
            int rotation = reset ? 0
                : VideoOrientation.Normalize(previousRotation + delta);
            // Equal angles return before the busy flag is set, so a no-op rotation never disables
            // the buttons.
            if (rotation == previousRotation) return;
            _isRotatingVideo = true;
            // Playback state is captured before Pause so the finally block knows whether to
            // restart it. Media that has already ended is not resumed.
            bool resume = media.MediaState == MediaPlaybackState.Playing && !media.HasMediaEnded;
            try
            {
                // The busy flag is already set here, so refreshing now disables the playback and
                // rotation controls for the duration of the operation.
                RefreshButtons();
                await media.Pause();
                // A false result is turned into an exception so that it goes through the same
                // rollback path as a thrown error.
                if (!await media.RotateAsync(rotation))
                    throw new InvalidOperationException("The video rotation could not be applied.");

                // The model is updated only after the player has accepted the angle, and the
                // project is saved with that value.
                item.VideoRotationDegrees = rotation;
                await viewModel.SaveProjectAsync(item, true);
            }
            catch (Exception exception)
            {
                // The rollback restores the model first. The player is re-rotated only if it is
                // still open, and a failure there is logged without hiding the original error.
                item.VideoRotationDegrees = previousRotation;
                try
                {
                    if (media.IsOpen) await media.RotateAsync(previousRotation);
                }
                catch (Exception restoreException)
                {
                    App.Log.Error($"Could not restore the previous video rotation.", restoreException);
                }

                App.Log.Error($"Could not rotate the video.", exception);
                CxMessageBox.Show("Could not apply video rotation. Please try again.",
                    MsBox.Avalonia.Enums.Icon.Error);
            }
            finally
            {
                try
                {
                    // Resume is attempted even after a failed rotation. The inner finally clears
                    // the busy flag and re-enables the buttons even if Play throws.
                    if (resume && media.IsOpen) await media.Play();
                }
                catch (Exception resumeException)
                {
                    App.Log.Error($"Could not resume playback after video rotation.", resumeException);
                }
                finally
                {
                    _isRotatingVideo = false;
                    RefreshButtons();
                }
            }
        }


        private void UnselectWidgets() =>
            SelectOverlay(null); 

        /// <summary>
        /// Makes one widget overlay the current selection, or clears the selection when null is
        /// passed, and fills or resets the widget property panel to match.
        /// </summary>
        internal void SelectOverlay(WidgetView overlay)
        {
            HideVideoEffectInspector();
            _selectedOverlay = overlay;

            var layer = AdornerLayer.GetAdornerLayer(WidgetsContainer);

            if (layer is not null)
            {
                // Every adorner in the container's layer is visited, and only the one wrapping
                // this overlay is marked selected. A null overlay therefore deselects all of them.
                foreach (var adorner in layer.Children.OfType<Adorner>())
                {
                    adorner.SetSelection(overlay is not null && adorner.Control == overlay);
                }
            }

            if (overlay is null)
                WidgetProps.ResetWidgetProps();
            else
                overlay.SetProps(WidgetProps);
        }

        /// <summary>
        /// On close, the crop and transform previews are shut down and every running process named
        /// "Exporter" is killed. Because the catch wraps the whole loop, one failed kill skips the
        /// rest; this is only logged at debug level and never cancels the close.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CloseCropPreview();
            CloseVideoTransform();
            try
            {
                var processes = Process.GetProcessesByName("Exporter");

                foreach (var process in processes)
                {
                    process.Kill();
                }
            }
            catch
            {
                App.Log.Debug($"Error terminating the 'Exporter' process");
            }
        }

        /// <summary>
        /// Hooks the media element's playback, seek and failure events to this window's handlers.
        /// It also clears widget selection when the empty widget area is pressed.
        /// </summary>
        private void InitializeMediaEvents()
        {
            this.Media.AudioDeviceStopped += OnAudioDeviceStopped;
            this.Media.PositionChanged += OnMediaPositionChanged;
            this.Media.MediaEnded += OnTimelineSourceEnded;
            this.Media.MediaFailed += OnMediaFailed;
            this.Media.MediaStateChanged += OnMediaStateChanged;
            // After a seek, an open crop editor reloads its frame at the new position; otherwise
            // an open transform preview does. The crop editor takes precedence.
            Media.SeekingEnded += async (_, _) =>
            {
                if (CropEditor.IsVisible)
                    await OpenCropPreviewAsync(false);
                else if (TransformPreview.IsVisible)
                    await LoadVideoTransformFrameAsync();
            };
            // A second SeekingEnded handler restarts telemetry timing from the position the player
            // actually landed on.
            Media.SeekingEnded += (sender, e) =>
            {
                if (sender is MediaElement element)
                    Telemetry.Instance.ResetTiming(element.ActualPosition);
            };
            Media.SeekingStarted += (sender, e) =>
            {

            };

            this.WidgetsContainer.PointerPressed += (s, e) =>
            {
                this.UnselectWidgets();
            };
        }
        /// <summary>
        /// The play/pause button finishes any crop or transform edit first, then toggles smart-cut
        /// review playback, pauses, or starts playing the selected item's file, in that order of
        /// precedence.
        /// </summary>
        private async void OnPlaybackClick(object sender, RoutedEventArgs e)
        {
            var viewModel = App.ViewModel;
            var media = viewModel?.MediaElement;
            var item = viewModel?.SelectedGalleryItem;
            if (Avalonia.Controls.Design.IsDesignMode || viewModel is null || media is null) return;
            if (CropEditor.IsVisible)
            {
                await ConfirmCropAsync();
                // Confirming the crop can take long enough for the selection to change. If another
                // item is now selected, the click is dropped rather than applied to it.
                if (!ReferenceEquals(item, viewModel.SelectedGalleryItem)) return;
            }
            await CommitVideoTransformAsync();
            // Availability is computed after the awaits above so it sees the state those edits
            // left behind. An in-flight rotation counts as busy, just like a media change.
            var availability = PlaybackControlAvailability.Get(
                media.IsOpen, media.MediaState, media.HasMediaEnded,
                media.IsChanging || _isRotatingVideo, media.CanPause);
            var timeline = viewModel.TL;
            if (timeline is {IsReviewingSmartCuts: true})
            {
                await timeline.ToggleSmartCutsPlaybackAsync();
            }
            else if (availability.CanPause)
            {
                await viewModel.Commands.PauseCommand.ExecuteAsync();
            }
            else if (availability.CanPlay && item is not null)
            {
                // The item's path is passed through Uri so that PlayCommand receives a local file
                // path.
                var uri = new Uri(item.VideoFilePath);
                media.Scale(1.0, 0, 0);
                await viewModel.Commands.PlayCommand.ExecuteAsync(uri.LocalPath);
            }
        }

        private void OnStopClick(object sender, RoutedEventArgs e)
        {
            if (Avalonia.Controls.Design.IsDesignMode) return;
            var vm = App.ViewModel;
            if (vm == null)
                return;

            // Once the stop command finishes, the position is reset to zero. The continuation is
            // posted to the UI thread because OnCompleted gives no guarantee about which thread it
            // runs on.
            vm.Commands.StopCommand.ExecuteAsync().GetAwaiter().OnCompleted(() =>
            {
                Dispatcher.UIThread.InvokeAsync(new Action(() =>
                {
                    App.ViewModel.MediaElement.Position = TimeSpan.Zero;
                }));

            });
        }

        /// <summary>
        /// Opens the export window for the gallery item.
        /// </summary>
        public async void OnBtnExport_Click(object sender, RoutedEventArgs e)
        {
            if (Avalonia.Controls.Design.IsDesignMode)
                return;

            // This handler is also called with null sender and args from ToolBar_PointerPressed,
            // so it must not use either.
            App.ViewModel.DisplayExportWindow();
        }

        /// <summary>
        /// Starts dragging the window by the Project Hub's top area with the left mouse button.
        /// </summary>
        private void ProjectHubHeader_PointerPressed(
            object sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            // BeginMoveDrag hands the press to the platform's window-move loop. Marking the event
            // handled keeps it from reaching other handlers.
            BeginMoveDrag(e);
            e.Handled = true;
        }

        /// <summary>
        /// Shortcut mouse-down handler for toolbar menus; Tag selects the menu action.
        /// </summary>
        private void ToolBar_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            var source = e.Source as Visual;
            // The nearest ancestor Grid with the ToolItem class identifies which toolbar entry was
            // hit.
            var button = source?.GetVisualAncestors().OfType<Grid>()
                .FirstOrDefault(grid => grid.Classes.Contains("ToolItem"));

            // Presses inside a real Button are left alone so the button's own click logic handles
            // them. Presses outside any ToolItem grid are also ignored.
            if (button is null ||
                source?.GetVisualAncestors().OfType<Avalonia.Controls.Button>().Any() == true)
                return;

            switch (button.Tag as string)
            {
                case "Settings":
                    btnSettings.Flyout?.ShowAt(btnSettings);
                    break;
                case "Import":
                    // The import command is started without awaiting its task.
                    App.ViewModel.Commands.ImportItemCommand.ExecuteAsync();
                    break;
                case "Export":
                    OnBtnExport_Click(null, null);
                    break;
            }

            // The press is marked handled for any ToolItem grid, even when its Tag matches none of
            // the cases.
            e.Handled = true;
        }

        /// <summary>
        /// Adds a 35-pixel round stabilize button at (10, 10) on the widget canvas. Clicking it
        /// stops playback, shows progress while a stabilized copy is produced, and then opens that
        /// copy.
        /// </summary>
        internal void AddStabilizeButton()
        {
            var canvas = this.FindControl<Canvas>("WidgetsContainer");
            if (canvas is null)
                return;

            var btn = new Avalonia.Controls.Button
            {
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Black, 1),
                CornerRadius = new CornerRadius(35),
                Width = 35,
                Height = 35,
                BorderBrush = Avalonia.Media.Brushes.OrangeRed,
                BorderThickness = new Thickness(1)
            };
            btn.Click += (s, e) =>
            {
                // Playback is stopped and the play button disabled before stabilization starts.
                // RefreshButtons in the completion callback restores the buttons afterwards.
                Dispatcher.UIThread.InvokeAsync(new Action(() =>
                {
                    App.ViewModel.MediaElement.Stop();
                    playBtn.IsEnabled = false;
                    progreessGrid.IsVisible = true;
                    ExportDialog.CreateStabVideo(created =>
                    {
                        // The completion callback is marshalled back onto the UI thread before it
                        // touches controls.
                        Dispatcher.UIThread.InvokeAsync(new Action(() =>
                        {
                            progreessGrid.IsVisible = false;
                            RefreshButtons();
                            if (created)
                            {
                                // The output path is the source path with "_stab" added before the
                                // extension, so /clips/ride.mp4 becomes /clips/ride_stab.mp4.
                                // DirectoryInfo's Parent yields the folder that contains the file.
                                var dir = new System.IO.DirectoryInfo(App.ViewModel.SelectedGalleryItem.VideoFilePath).Parent.FullName;
                                var name = Path.GetFileNameWithoutExtension(App.ViewModel.SelectedGalleryItem.VideoFilePath) + "_stab";
                                var ext = Path.GetExtension(App.ViewModel.SelectedGalleryItem.VideoFilePath);
                                string path = Path.Combine(dir, name + ext);
                                App.ViewModel.SelectedGalleryItem.IsStabilized = true;
                                // The stabilized flag is saved without awaiting, and the new file
                                // is opened immediately afterwards.
                                _ = App.ViewModel.SaveProjectAsync(App.ViewModel.SelectedGalleryItem);
                                App.ViewModel.Commands.OpenCommand.Execute(path);

                            }

                        }));

                    });



                }));
            };
            ToolTip.SetTip(btn, "Stabilize the video");

            var controlIcon = new PathIcon();
            controlIcon.Cursor = Cursor.Parse("Hand");
            controlIcon.Data = Avalonia.Media.Geometry.Parse("M26.87,12.49l-10,18C16.69,30.81,16.36,31,16,31c-0.08,0-0.17-0.01-0.25-0.03C15.31,30.85,15,30.46,15,30    V19H6c-0.34,0-0.65-0.17-0.84-0.45c-0.18-0.28-0.21-0.64-0.08-0.95l7-16C12.24,1.24,12.6,1,13,1h6c0.33,0,0.64,0.16,0.83,0.44    c0.18,0.27,0.22,0.62,0.1,0.93L16.48,11H26c0.35,0,0.68,0.19,0.86,0.49C27.04,11.8,27.05,12.18,26.87,12.49z");
            btn.Content = controlIcon;

            canvas.Children.Add(btn);
            Canvas.SetTop(btn, 10);
            Canvas.SetLeft(btn, 10);

        }

        /// <summary>
        /// Example of displaying the app window on a secondary screen.
        /// </summary>
        private void DisplayOnSecondScreen()
        {
            // The window moves to the top-left of the first non-primary screen's working area. It
            // stays where it is when only one screen exists.
            var screen = Screens.All.Where(s => !s.IsPrimary).FirstOrDefault();
            if (screen != null)
            {
                var workingArea = screen.WorkingArea;
                Position = new PixelPoint(workingArea.Position.X, workingArea.Position.Y);
            }
        }

        /// <summary>
        /// Turns a left press on the crop toolbar into a click on the adjust-crop button, but only
        /// when that button is visible and enabled and no loading screen, opacity overlay or
        /// project hub is covering the editor.
        /// </summary>
        private void OnCropToolbarPointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (!adjustCropButton.IsEffectivelyVisible || !adjustCropButton.IsEffectivelyEnabled ||
                EditorLoadingScreen.IsVisible || OpacityGrid.IsVisible ||
                App.ViewModel?.IsProjectHubVisible == true ||
                !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            // Both rectangles start at the origin, so they can be tested against pointer positions
            // taken relative to the same control.
            var knownIconBounds = new Rect(adjustCropButton.Bounds.Size);
            var scrollContentPresenter =
                adjustCropButton.FindAncestorOfType<ScrollContentPresenter>();

            // The press must land on the button and also inside the visible viewport of its scroll
            // presenter. A part of the button that has scrolled out of view does not count.
            if (!knownIconBounds.Contains(e.GetPosition(adjustCropButton)) ||
                scrollContentPresenter is null ||
                !new Rect(scrollContentPresenter.Bounds.Size).Contains(
                    e.GetPosition(scrollContentPresenter)))
                return;

            e.Handled = true;
            adjustCropButton.Focus();
            // Raising the Click routed event runs the button's Click handlers just as a real click
            // would.
            adjustCropButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        /// <summary>
        /// Toggles the crop editor: if it is already open, the crop is confirmed; otherwise any
        /// pending transform is committed before the preview opens.
        /// </summary>
        private async void OnAdjustCrop(object sender, RoutedEventArgs e)
        {
            if (CropEditor.IsVisible)
            {
                await ConfirmCropAsync();
                return;
            }

            await CommitVideoTransformAsync();
            await OpenCropPreviewAsync(true);
        }

        private void OnCancelCrop(object sender, RoutedEventArgs e) => CloseCropPreview();

        private async void OnConfirmCrop(object sender, RoutedEventArgs e) =>
            await ConfirmCropAsync();

        /// <summary>
        /// Converts the rectangle drawn in the crop editor back into the item's stored orientation
        /// and applies it as the new framing.
        /// </summary>
        private async Task ConfirmCropAsync()
        {
            // The item and crop are read before CloseCropPreview, because closing the preview
            // clears cropItem and the editor's frame.
            var item = cropItem;
            var crop = CropEditor.Crop;
            CloseCropPreview();
            if (item is null || !ReferenceEquals(item, App.ViewModel?.SelectedGalleryItem)) return;

            var current = CurrentFraming;
            // The flips are undone first, then the insets are rotated by the inverse angle. For an
            // item at 90 degrees, (360 - 90) % 360 = 270, and 0 degrees maps to 0.
            var displayCrop = MirrorInsets(crop, current);
            var storedCrop = RotateInsets(displayCrop,
                (360 - item.VideoRotationDegrees) % 360);
            // Only the four crop insets change; the flip flags and any other framing values carry
            // over from the current framing.
            await ApplyDesktopFramingAsync(current with {
                Left = storedCrop.Left, Top = storedCrop.Top,
                Right = storedCrop.Right, Bottom = storedCrop.Bottom});
        }

        /// <summary>
        /// Cancels any pending frame load and drops the crop target. When the editor is already
        /// hidden, it only clears the button's active state, so calling it again is harmless.
        /// </summary>
        private void CloseCropPreview()
        {
            cropFrameRequest?.Cancel();
            cropFrameRequest = null; cropItem = null;
            CropPreviewLoading.IsVisible = false;
            if (!CropEditor.IsVisible)
            {
                adjustCropButton.Classes.Set("active", false);
                return;
            }

            CropEditor.IsVisible = false;
            CropEditor.ClearFrame();
            adjustCropButton.Classes.Set("active", false);
            RefreshButtons();
        }

        /// <summary>
        /// Escape closes the crop editor, or the transform preview if no crop editor is open, and
        /// Enter confirms a crop. Ctrl+R rotates +90 and Ctrl+L rotates -90, with Shift reversing
        /// the direction, and Ctrl+H and Ctrl+V toggle horizontal and vertical flips.
        /// </summary>
        protected override async void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape && CropEditor.IsVisible)
            {
                e.Handled = true;
                CloseCropPreview();
                return;
            }

            if (e.Key == Key.Escape && TransformPreview.IsVisible)
            {
                e.Handled = true;
                CloseVideoTransform();
                return;
            }

            if (e.Key == Key.Enter && CropEditor.IsVisible)
            {
                e.Handled = true;
                await ConfirmCropAsync();
                return;
            }

            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
            if (e.Key == Key.R)
            {
                e.Handled = true;
                await RotateVideoAsync(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -90 : 90);
            }
            else if (e.Key == Key.L)
            {
                e.Handled = true;
                await RotateVideoAsync(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 90 : -90);
            }
            else if (e.Key == Key.H)
            {
                e.Handled = true;
                await ToggleVideoFlipAsync(VideoAxis.Horizontal);
            }
            else if (e.Key == Key.V)
            {
                e.Handled = true;
                await ToggleVideoFlipAsync(VideoAxis.Vertical);
            }
        }

        internal static string GetCropSourcePath(Uri source)
        {
            if (source.IsFile) return source.LocalPath;
            var text = source.AbsoluteUri;
            if (!text.StartsWith(FileInputStream.Scheme, StringComparison.OrdinalIgnoreCase))
                return null;
            return new Uri("file://" + text[FileInputStream.Scheme.Length..]).LocalPath;
        }

        /// <summary>
        /// Cycles the Thickness sides for 90, 180 or 270 degrees; any other value is returned
        /// unchanged. With 90, insets of (L1, T2, R3, B4) become (L4, T1, R2, B3).
        /// </summary>
        private static Thickness RotateInsets(Thickness value, int rotation) =>
            rotation switch
            {
                90 => new Thickness(value.Bottom, value.Left, value.Top, value.Right),
                180 => new Thickness(value.Right, value.Bottom, value.Left, value.Top),
                270 => new Thickness(value.Top, value.Right, value.Bottom, value.Left),
                _ => value,
            };

        /// <summary>
        /// Swaps left with right for a horizontal flip and top with bottom for a vertical flip, so
        /// one inset maps to the opposite edge.
        /// </summary>
        private static Thickness MirrorInsets(Thickness value, VideoFraming framing) =>
            new(framing.FlipHorizontal ? value.Right : value.Left,
                framing.FlipVertical ? value.Bottom : value.Top,
                framing.FlipHorizontal ? value.Left : value.Right,
                framing.FlipVertical ? value.Top : value.Bottom);

        /// <summary>
        /// Decodes the frame nearest the requested position and returns it as tightly packed BGRA,
        /// scaled down so the longer side is at most 1280 pixels.
        /// </summary>
        private static (PixelSize Size, byte[] Pixels) ReadCropFrame(
            string path, TimeSpan position, CancellationToken token)
        {
            static TimeSpan Clamp(TimeSpan value) =>
                value < TimeSpan.Zero ? TimeSpan.Zero : value;
            // Keep the decoder's PTS search on the requested shot while still presenting the
            // nearest available source frame.
            var nearFrame = TimeSpan.FromMilliseconds(250);
            // The reader is limited to 250 ms on either side of the position, and the start is
            // clamped at zero near the beginning of the file.
            using var reader = new CutFrameReader(
                path, Clamp(position - nearFrame), position + nearFrame);
            if (!reader.MoveToNearest(position, token))
                throw new InvalidOperationException("No source frame was available.");
            const double maximumPreviewDimension = 1280;
            // Frames are only shrunk, never enlarged: 1920x1080 gets a scale of 1280/1920 and
            // becomes 1280x720. Max(1, ...) keeps both sides at least 1 pixel.
            double scale = Math.Min(1.0, maximumPreviewDimension / Math.Max(reader.Width, reader.Height));
            var size = new PixelSize(
                Math.Max(1, (int) Math.Round(reader.Width * scale)),
                Math.Max(1, (int) Math.Round(reader.Height * scale)));
            var buffer = new byte[size.Width * size.Height * 4 + 64];
            reader.CopyBgra(buffer, size.Width, size.Height);
            return (size, buffer);
        }

        /// <summary>
        /// Copies the packed BGRA pixels into a new opaque 96-DPI bitmap.
        /// </summary>
        private static WriteableBitmap CreateCropBitmap(PixelSize size, byte[] pixels)
        {
            var bitmap = new WriteableBitmap(size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            using var frame = bitmap.Lock();
            // Rows are copied one at a time because the bitmap's RowBytes can be larger than width
            // * 4, while the source rows are packed with no padding.
            for (int y = 0; y < size.Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(pixels, y * size.Width * 4,
                    frame.Address + y * frame.RowBytes, size.Width * 4);
            return bitmap;
        }

        /// <summary>
        /// When the audio device stops, the element that raised the event is asked to ChangeMedia.
        /// </summary>
        private async void OnAudioDeviceStopped(object sender, EventArgs e)
        {
            if (sender is MediaElement media)
                await media.ChangeMedia();
        }

        /// <summary>
        /// Runs on each position tick. It steers timeline or smart-cut playback, updates the view
        /// model's progress and time fields, and then updates the story overlay and playback speed
        /// for the matching timeline time.
        /// </summary>
        private void OnMediaPositionChanged(object sender, PositionChangedEventArgs e)
        {
            var media = sender as MediaElement;
            try
            {
                var viewModel = App.ViewModel;
                if (media is not null && viewModel is not null)
                {
                    // Media that cannot seek shows zero progress and gets no further updates.
                    if (!media.IsSeekable)
                    {
                        viewModel.PlaybackProgress = 0.0;
                        return;
                    }

                    // Ticks that arrive during a seek are skipped. The SeekingEnded handlers take
                    // over once the seek lands.
                    if (media.IsSeeking) return;
                    var timeline = viewModel.TL;
                    if (timeline?.IsReviewingSmartCuts == true)
                        timeline.FollowSmartCutsPlayback(media, e.Position);
                    else
                        viewModel.FollowTimelinePlayback(media, e.Position);
                    // With an unknown duration, the lifted division yields null and progress
                    // becomes 1.0. Otherwise 30 s of 120 s gives 0.25.
                    viewModel.PlaybackProgress = (double) e.Position.Ticks / media.NaturalDuration?.Ticks ?? 1.0;
                    viewModel.PositionTime = e.Position;
                    viewModel.Position = e.Position.TotalSeconds;
                    viewModel.PositionStep = media.PositionStep.TotalSeconds;
                    viewModel.PlaybackStartTime = media.PlaybackStartTime?.TotalSeconds ?? 0.0;
                    viewModel.PlaybackEndTime = media.PlaybackEndTime?.TotalSeconds ?? 0.0;
                    var storyPlan = timeline?.ViewModel?.ActiveStoryPlan;
                    var speedPlan = timeline?.ViewModel?.ActiveSpeedPlan;
                    var treatmentTime = timeline?.ViewModel?.Playhead ?? e.Position;
                    // While smart cuts are being reviewed, the review's own story and speed plans
                    // are used, and the preview position is mapped to timeline time whenever a
                    // story plan exists.
                    if (timeline?.IsReviewingSmartCuts == true)
                    {
                        storyPlan = timeline.SmartCutsPlaybackPlan;
                        speedPlan = timeline.SmartCutsPlaybackSpeedPlan;
                        treatmentTime = storyPlan == null
                            ? e.Position
                            : timeline.MapSmartCutsPreviewTime(e.Position);
                    }
                    UpdateStoryTreatment(treatmentTime, storyPlan);
                    UpdateTelemetrySpeed(media, treatmentTime, speedPlan);
                }
            }
            catch (Exception ex)
            {
                // Any failure here is logged with its message only and the tick is dropped, so one
                // bad tick does not stop later ones.
                App.Log.Error("OnMediaPositionChanged() error: " + ex.Message);
            }
        }

        /// <summary>
        /// Reports the end of the source to timeline playback, except during smart-cut review,
        /// using the actual position when one is available.
        /// </summary>
        private void OnTimelineSourceEnded(object sender, EventArgs e)
        {
            if (sender is not MediaElement media || !media.HasMediaEnded) return;
            var viewModel = App.ViewModel;
            if (viewModel?.TL is { } timeline && !timeline.IsReviewingSmartCuts)
                viewModel.FollowTimelinePlayback(
                    media, media.ActualPosition ?? media.Position, sourceEnded: true);
        }

        /// <summary>
        /// Sets the media speed to the rate the speed plan gives at this time. SpeedRatio is only
        /// written when the change exceeds 0.01, so a steady rate is not re-applied on every tick:
        /// from 1.0, 1.005 is ignored but 1.5 is applied.
        /// </summary>
        private static void UpdateTelemetrySpeed(
            MediaElement media, TimeSpan timelineTime, TelemetrySpeedPlan speedPlan)
        {
            double target = TelemetrySpeedTreatment.EvaluateRate(speedPlan, timelineTime);
            if (Math.Abs(media.SpeedRatio - target) > 0.01)
                media.SpeedRatio = target;
        }

        /// <summary>
        /// Applies the evaluated story frame to the fade and title overlays. A null plan still lays
        /// out the title at the top.
        /// </summary>
        internal void UpdateStoryTreatment(TimeSpan timelineTime, StoryPlan plan)
        {
            var frame = StoryTreatmentEvaluator.Evaluate(plan, timelineTime);
            UpdateStoryOverlayBounds(plan?.Treatment.TitlePosition ?? StoryTitlePosition.Top);
            StoryFadeOverlay.Opacity = frame.BlackOpacity;
            // The title is hidden once its opacity falls to 0.001 or below, rather than only at
            // exactly zero.
            StoryTitleOverlay.IsVisible = frame.TitleOpacity > 0.001;
            StoryTitleOverlay.Opacity = frame.TitleOpacity;
            StoryEyebrow.Text = frame.Eyebrow ?? string.Empty;
            StoryTitle.Text = frame.Title ?? String.Empty;
            ApplyStoryTitleStyle(frame.TitleStyle);
        }

        /// <summary>
        /// Evaluates with no plan to reset the story overlays.
        /// </summary>
        internal void HideStoryTreatment() => UpdateStoryTreatment(TimeSpan.Zero, null);

        /// <summary>
        /// Minimal drops the background and border, AccentBanner draws a left border, and every
        /// other value, including unlisted ones, gets the default style with a bottom border.
        /// </summary>
        private void ApplyStoryTitleStyle(StoryTitleStyle style)
        {
            switch (style)
            {
                case StoryTitleStyle.Minimal:
                    StoryTitleOverlay.Background = Brushes.Transparent;
                    StoryTitleOverlay.BorderBrush = Brushes.Transparent;
                    StoryTitleOverlay.BorderThickness = new Thickness(0);
                    StoryTitleOverlay.CornerRadius = new CornerRadius(0);
                    StoryTitleOverlay.Padding = new Thickness(4);
                    break;
                case StoryTitleStyle.AccentBanner:
                    StoryTitleOverlay.Background = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.Parse("#D9152232"));
                    StoryTitleOverlay.BorderBrush = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.Parse("#FF2B91F8"));
                    StoryTitleOverlay.BorderThickness = new Thickness(3, 0, 0, 0);
                    StoryTitleOverlay.CornerRadius = new CornerRadius(2);
                    StoryTitleOverlay.Padding = new Thickness(16, 10);
                    break;
                default:
                    StoryTitleOverlay.Background = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.Parse("#B0101722"));
                    StoryTitleOverlay.BorderBrush = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.Parse("#804DA7FF"));
                    StoryTitleOverlay.BorderThickness = new Thickness(0, 0, 0, 2);
                    StoryTitleOverlay.CornerRadius = new CornerRadius(5);
                    StoryTitleOverlay.Padding = new Thickness(14, 10);
                    break;
            }
        }

    }
}
