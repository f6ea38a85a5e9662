/*
 * Manages the main window's video editing surface. It relinks a workspace's missing media to a
 * picked file, and lets widgets be dragged from the palette onto the video canvas or typed as text
 * overlays, with each placement stored as percentages of the rendered video area. Each overlay
 * gets an adorner that fades out and ignores input while the crop or transform editor is open.
 * During a video switch, a snapshot cover is shown and hidden under a version counter, so only the
 * latest switch can remove it. Framing changes (ratio, fit or fill, flips, reset) pause playback,
 * apply the change to the media element, save it, and roll back on failure. The handlers share
 * selection fields, the switch version and a busy flag that RefreshButtons reads to enable or
 * disable controls.
 */
using System.Numerics;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Alvilix.ME.Common;
using Alvilix.Models;
using MessageIcon = MsBox.Avalonia.Enums.Icon;
using JalneTro.Classes;
using JalneTro.Factories;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.Rendering;
using JalneTro.Updates;
using static JalneTro.Factories.WidgetFactory;
namespace JalneTro.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The CommandParameter of a MenuItem or Button is checked first. If it is not a workspace,
        /// the sender still matches the Control case, since both are controls, so its DataContext
        /// is used as a fallback. Anything else gives null.
        /// </summary>
        private static JalneTroWorkspace GetProjectFromSender(object sender) => sender switch
        {
            MenuItem { CommandParameter: JalneTroWorkspace project } => project,
            Button { CommandParameter: JalneTroWorkspace project } => project,
            Control { DataContext: JalneTroWorkspace project } => project,
            _ => null
        };

        /// <summary>
        /// Each click relinks only one missing item. The user picks a single video file, the item's
        /// paths are pointed at it, its metadata is refreshed, and the item and then its workspace
        /// are saved.
        /// </summary>
        private async void RelinkProject_Click(object sender, RoutedEventArgs e)
        {
            // Unlike GetProjectFromSender, this reads only the DataContext, so a workspace passed
            // as CommandParameter is not picked up here.
            if (sender is not Control { DataContext: JalneTroWorkspace project } || App.ViewModel is null)
                return;

            // Only the first missing item is handled, so a workspace with several missing files
            // needs one click per file.
            var missingMedia = project.MediaItems.FirstOrDefault(item => item.IsMissing);
            if (missingMedia is null)
                return;

            var selectedFiles = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = $"Relink media for {missingMedia.Title}",
                AllowMultiple = false,
                FileTypeFilter = [MediaFileTypes.Video]
            });
            // A cancelled picker gives an empty list, which ends the handler before anything
            // changes.
            var selectedFile = selectedFiles.FirstOrDefault();
            if (selectedFile is null)
                return;

            // The finally block disposes the picked file on every path once one exists, including
            // the early returns inside the try.
            try
            {
                string selectedPath;
                try
                {
                    // Turns the picked storage item into a path. If that throws, the error is
                    // shown and the item stays missing with no changes saved.
                    selectedPath = await MacAppStoreFileAccess.KeepSelectedFileAsync(selectedFile);
                }
                catch (Exception ex)
                {
                    CxMessageBox.Show(ex.Message, MessageIcon.Error);
                    return;
                }

                if (string.IsNullOrWhiteSpace(selectedPath))
                    return;

                // Both the main path and the source list now name only the new file, so any
                // earlier multi-file source list is replaced by this one entry.
                missingMedia.VideoFilePath = selectedPath;
                missingMedia.SourceVideoFilePaths = [selectedPath];
                missingMedia.RefreshProjectMetadata();
                await App.ViewModel.SaveProjectAsync(missingMedia, true);
                await App.ViewModel.SaveWorkspaceAsync(project, true);
            }
            finally
            {
                selectedFile.Dispose();
            }
        }

        /// <summary>
        /// Only Canvas controls are affected; a null or non-canvas control is ignored. The change
        /// is queued on the UI thread without being awaited. The opaque state gives a gray
        /// background at the given opacity (the drag-over highlight uses 0.1), and the other state
        /// restores a transparent background at full opacity.
        /// </summary>
        private void SetOpacity(Interactive ctrl, bool isOpaque, double val = 0)
        {
            if (ctrl is Canvas canvasCtrl)
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (isOpaque)
                    {
                        canvasCtrl.Background = Brushes.Gray;
                        canvasCtrl.Opacity = val;
                    }
                    else
                    {
                        canvasCtrl.Background = Brushes.Transparent;
                        canvasCtrl.Opacity = 1;
                    }
                });
        }

        /// <summary>
        /// Adorners are matched to views by reference on the WidgetsContainer layer. An existing
        /// adorner only has its visibility toggled. A missing one is created only when visible is
        /// true, so hiding a view that has no adorner does nothing.
        /// </summary>
        internal void EnsureTimedWidgetAdorner(WidgetView? view, bool visible)
        {
            if (view is null) return;

            var layer = AdornerLayer.GetAdornerLayer(WidgetsContainer);
            var adorner = layer?.Children.OfType<Adorner>()
                .FirstOrDefault(item => ReferenceEquals(item.Control, view));
            if (adorner is not null)
            {
                adorner.IsVisible = visible;
                return;
            }

            if (visible)
                AddAddorner(view, WidgetsContainer);
        }

        /// <summary>
        /// The adorner is anchored to the canvas rather than the widget and draws the widget as its
        /// Control. Its logical parent is set to the canvas, and it starts selected only if this
        /// control is the current overlay.
        /// </summary>
        private void AddAddorner(Control control, Canvas canvas)
        {
            var layer = AdornerLayer.GetAdornerLayer(canvas);
            if (layer is null) return;
            var ador = new Adorner
            {
                [AdornerLayer.AdornedElementProperty] = canvas,
                ClipToBounds = false,
                Control = control
            };
            // GetObservable emits the current value on subscription, so CombineLatest produces a
            // value right away and the opacity and hit-test bindings apply from the start.
            IObservable<bool> eitherEditor = CropEditor.GetObservable(IsVisibleProperty)
                .CombineLatest(
                    TransformPreview.GetObservable(IsVisibleProperty),
                    static (crop, transform) => crop || transform);
            ador.Bind(OpacityProperty, eitherEditor.Select(static editing => editing ? 0d : 1d));
            ador.Bind(IsHitTestVisibleProperty, eitherEditor.Select(static editing => !editing));
            ((ISetLogicalParent)ador).SetParent(canvas);
            ador.SetSelection(ReferenceEquals(control, _selectedOverlay));
            layer.Children.Add(ador);
        }

        /// <summary>
        /// The drag payload is a widget name, looked up by Name among the palette widgets. Drops
        /// that are not on a Canvas or that name an unknown widget are ignored.
        /// </summary>
        private void MainWindow_OnDrop(object? sender, DragEventArgs e)
        {
            var widgetName = e.DataTransfer.TryGetText();
            if (string.IsNullOrWhiteSpace(widgetName))
                return;

            var widgetData = App.ViewModel.Widgets.FirstOrDefault(x => x.Name == widgetName);
            if (e.Source is not Canvas canvas || widgetData is null)
                return;

            // The highlight is cleared before the video check, so the canvas loses its gray even
            // when the drop is refused.
            SetOpacity(canvas, false);
            if (Media.Source is null)
            {
                CxMessageBox.Show("Select a video first.", MessageIcon.Error);
                return;
            }
            AddOverlay(widgetData, canvas, e.GetPosition(canvas));
            e.Handled = true;
        }

        /// <summary>
        /// Clearing the selection empties the input, disables Done and hides the New button, so the
        /// next Done creates a fresh overlay.
        /// </summary>
        private void OnNewText(object? sender, RoutedEventArgs e)
        {
            SelectOverlayText(null);
            OverlayTextInput.Focus();
        }

        private void OnTextDone(object? sender, RoutedEventArgs e)
        {
            var text = OverlayTextInput.Text ?? string.Empty;
            if (!IsValidOverlayText(text) || Media.Source is null || App.ViewModel?.TL?.ViewModel is null)
                return;
            // Edits to a selected overlay are already applied live by OnOverlayTextChanged, so
            // Done only moves focus here.
            if (_selectedTextOverlay is not null)
            {
                OverlayTextDone.Focus();
                return;
            }
            // Width and Height are placed at indexes 0 and 1 because AddOverlay parses those two
            // slots as the widget's size.
            var properties = new System.Collections.ObjectModel.ObservableCollection<Property>
            {
                new() { Name = "Width", Value = "240" },
                new() { Name = "Height", Value = "72" }
            };
            // ForeColor goes right after Width and Height: WidgetBase reads slot 2 as the colour.
            foreach (var pair in new TextLabel(text, 0.3, 600, "#FFFFFF", "center", false, "#000000", 0.65).Properties().OrderBy(pair => pair.Key != "ForeColor"))
                properties.Add(new Property { Name = pair.Key, Value = pair.Value });
            // The "Text" type is what makes AddOverlay register a timed identity and what
            // SelectTimelineText searches for.
            var widget = new WidgetItem { Name = "Text", Type = "Text", Props = properties };
            // Centers the 240×72 box in the media bounds. For example, bounds of 1280×720 give
            // (520, 324). AddOverlay then clamps this point into the rendered video area.
            var position = new Avalonia.Point((Media.Bounds.Width - 240) / 2, (Media.Bounds.Height - 72) / 2);
            if (AddOverlay(widget, WidgetsContainer, position))
                OverlayTextDone.Focus();
        }
        internal void SelectOverlayText(WidgetView? overlay)
        {
            var text = overlay?.Props.FirstOrDefault(property => property.Name == "Text");
            // The selection is cleared before Text is assigned so the TextChanged handler this
            // triggers does not write the loaded text into the previously selected overlay.
            _selectedTextOverlay = null;
            OverlayTextInput.Text = text?.Value;
            OverlayTextDone.IsEnabled = text is not null;
            NewOverlayText.IsVisible = text is not null;
            OverlayTextInput.ClearValue(BorderBrushProperty);
            ToolTip.SetTip(OverlayTextInput, null);
            // An overlay without a Text property is not kept as the text selection, and the menu's
            // "Text" entry is selected only when text was found.
            _selectedTextOverlay = text is not null ? overlay : null;
            if (text is not null)
            {
                var item = menuList.Items.OfType<ListBoxItem>()
                    .FirstOrDefault(entry => Equals(entry.Tag, "Text"));
                if (item is not null)
                    menuList.SelectedItem = item;
            }
        }
        /// <summary>
        /// A valid text is non-blank, at most 300 characters, at most four '\n' characters (five
        /// lines), and has no control characters other than '\n' and '\r'. A "\r\n" break counts
        /// once, and a tab is rejected.
        /// </summary>
        private static bool IsValidOverlayText(string value)
            => !string.IsNullOrWhiteSpace(value) && value.Length <= 300 &&
                value.Count(c => c == '\n') <= 4 && !value.Any(c => char.IsControl(c) && c is not ('\n' or '\r'));

        private void OnOverlayTextChanged(object? sender, TextChangedEventArgs e)
        {
            var text = OverlayTextInput.Text ?? string.Empty;
            OverlayTextDone.IsEnabled = IsValidOverlayText(text);
            // Live updates apply only when the selected overlay is built as a TextWidget and has a
            // Text property; otherwise only the Done button state changes.
            if (_selectedTextOverlay?.widget is not TextWidget widget ||
                _selectedTextOverlay.Props.FirstOrDefault(property => property.Name == "Text") is not { } property)
                return;
            // The stored property changes only when the text is unchanged or the widget accepts
            // it. Rejected text leaves both the widget and the property as they were and flags the
            // input instead.
            if (text == property.Value || widget.TryUpdateProperty("Text", text))
            {
                property.Value = text;
                OverlayTextInput.ClearValue(BorderBrushProperty);
                ToolTip.SetTip(OverlayTextInput, null);
            }
            else
            {
                OverlayTextInput.BorderBrush = Brushes.OrangeRed;
                ToolTip.SetTip(OverlayTextInput, "Enter text on one to five lines.");
            }
        }
        /// <summary>
        /// An overlay's ID is its config's index in WidgetConfigs, as assigned in AddOverlay, so
        /// the config's TimelineId links a timeline entry back to the canvas view. Out-of-range IDs
        /// give null and never match.
        /// </summary>
        internal void SelectTimelineText(string? widgetId)
        {
            if (widgetId is null || App.ViewModel is not { } vm)
                return;
            var overlay = WidgetsContainer.Children.OfType<WidgetView>()
                .FirstOrDefault(view => view.Type == "Text" &&
                    vm.WidgetConfigs.ElementAtOrDefault(view.ID)?.TimelineId == widgetId);
            if (overlay is not null)
                SelectOverlay(overlay);
        }

        /// <summary>
        /// This overlay fitting is letterboxed. For bounds of 1000×800 and a 1920×1080 video, scale
        /// = min(0.5208, 0.7407) = 0.5208, the rendered size is 1000×562.5, inset is 0 and top is
        /// 118.75. A drop at y=400 is stored as (400−118.75)×100/562.5 = 50%.
        /// </summary>
        private bool AddOverlay(WidgetItem data, Canvas canvas, Avalonia.Point position)
        {
            if (App.ViewModel is not { MediaElement: { } media } vm)
                return false;
            if (media.NaturalVideoWidth <= 0 || media.NaturalVideoHeight <= 0)
                return false;
            var bounds = media.Bounds;
            var scale = Math.Min(bounds.Width / media.NaturalVideoWidth,
                bounds.Height / media.NaturalVideoHeight);
            if (!double.IsFinite(scale) || scale <= 0)
                return false;

            // Fresh Property objects are made, so editing the overlay never changes the palette
            // template it came from.
            var properties = new System.Collections.ObjectModel.ObservableCollection<Property>(
                data.Props.Select(property => new Property
                {
                    Name = property.Name,
                    Value = property.Value
                }));
            // Slots 0 and 1 must hold numbers. double.Parse throws on anything else, and it reads
            // them in the current culture.
            var width = double.Parse(properties[0].Value);
            var height = double.Parse(properties[1].Value);
            var renderedWidth = media.NaturalVideoWidth * scale;
            var renderedHeight = media.NaturalVideoHeight * scale;
            var inset = (bounds.Width - renderedWidth) / 2.0;
            var top = (bounds.Height - renderedHeight) / 2.0;
            // Keeps the widget's top-left corner inside the rendered video so that the whole
            // widget fits. A widget larger than the video is pinned to the video's left or top
            // edge.
            var x = Math.Clamp(position.X, inset, inset + Math.Max(0, renderedWidth - width));
            var y = Math.Clamp(position.Y, top, top + Math.Max(0, renderedHeight - height));

            var config = new WidgetConfig
            {
                Type = data.Type,
                X = (x - inset) * 100.0 / renderedWidth,
                Y = (y - top) * 100.0 / renderedHeight,
                PropName = [.. properties.Select(p => p.Name)],
                PropValue = [.. properties.Select(p => p.Value)]
            };
            // The ID is taken as the count before Add, so it equals the new config's index in
            // WidgetConfigs.
            var widgetId = vm.WidgetConfigs.Count;
            vm.WidgetConfigs.Add(config);
            var isMarkedSticker = data.Type == "Image" && properties.Any(property =>
                property.Name == "Image" && DesktopStickers.IsSticker(property.Value));
            // Text widgets and images marked as desktop stickers are registered on the timeline as
            // timed identities; other widgets are not.
            var isTimedIdentity = data.Type == "Text" || isMarkedSticker;
            vm.TL?.ViewModel?.AddTimedOverlay(config, data.Name, isTimedIdentity);
            var timedWidget = new WidgetView
            {
                ID = widgetId,
                Type = data.Type,
                Props = properties,
                Width = width,
                Height = height
            };
            // The canvas holds pixel positions while the config holds percentages of the rendered
            // video.
            Canvas.SetLeft(timedWidget, x);
            Canvas.SetTop(timedWidget, y);
            canvas.Children.Add(timedWidget);
            // The adorner always goes on WidgetsContainer, even when the widget was added to a
            // different canvas.
            AddAddorner(timedWidget, WidgetsContainer);
            // Selected once its widget is built: SetProps reads the widget, and only a built text
            // widget hands its text to the Text panel.
            timedWidget.PanelCreated += (_, _) => SelectOverlay(timedWidget);
            DesktopInsights.Client?.Track("widget_added");
            WidgetHelper.ConfigSave(vm.WidgetConfigs, true);
            return true;
        }
        /// <summary>
        /// A known widget name lights the canvas at 0.1 opacity. An unknown one sets DragEffects to
        /// None so the drop is refused. The event is marked handled in both cases.
        /// </summary>
        private void MainWindow_OnDragEnter(object? sender, DragEventArgs e)
        {
            var widgetName = e.DataTransfer.TryGetText();
            if (string.IsNullOrWhiteSpace(widgetName))
                return;
            var widgetData = App.ViewModel.Widgets.FirstOrDefault(x => x.Name == widgetName);
            var canvas = e.Source as Canvas;
            e.Handled = true;
            if (widgetData is not null)
                SetOpacity(canvas, true, 0.1);
            else e.DragEffects = DragDropEffects.None;
        }

        private void MainWindow_OnDragLeave(object? sender, RoutedEventArgs e)
        {
            SetOpacity(e.Source as Canvas, false);
            e.Handled = true;
        }
        /// <summary>
        /// These events hide the base ones and register handlers for both direct and bubbling
        /// routes, so drags raised on child canvases reach the window's handlers.
        /// </summary>
        protected new event EventHandler<DragEventArgs>? OnDragEnter
        {
            add => AddHandler(DragDrop.DragEnterEvent, value, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            remove => RemoveHandler(DragDrop.DragEnterEvent, value);
        }
        protected new event EventHandler<RoutedEventArgs>? OnDragLeave
        {
            add => AddHandler(DragDrop.DragLeaveEvent, value, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            remove => RemoveHandler(DragDrop.DragLeaveEvent, value);
        }
        protected new event EventHandler<DragEventArgs>? OnDrop
        {
            add => AddHandler(DragDrop.DropEvent, value, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            remove => RemoveHandler(DragDrop.DropEvent, value);
        }

        /// <summary>
        /// Each call bumps the version and returns it for EndVideoSwitch. Only the first call while
        /// the cover is hidden takes a snapshot; nested calls keep the first frame. The cover is
        /// shown even when no frame could be captured.
        /// </summary>
        internal long BeginVideoSwitch()
        {
            CloseCropPreview();
            CloseVideoTransform();
            var version = ++_videoSwitchVersion;
            ClearSpeedEnhancementSuggestion();
            if (!VideoSwitchCover.IsVisible)
            {
                var bounds = Media.Bounds;
                if (Media.IsOpen && Media.HasVideo && bounds.Width >= 1 && bounds.Height >= 1)
                {
                    // With scale 1 the bitmap's pixel size equals the media's size in
                    // device-independent units. VideoSwitchFrame owns the bitmap from here on, and
                    // it is disposed here only if rendering fails.
                    var bitmap = new RenderTargetBitmap(PixelSize.FromSize(bounds.Size, 1));
                    try
                    {
                        bitmap.Render(Media);
                        VideoSwitchFrame.Source = bitmap;
                    }
                    catch (Exception ex)
                    {
                        bitmap.Dispose();
                        App.Log.Warn("Could not capture the previous video frame.", ex);
                    }
                }
                VideoSwitchCover.IsVisible = true;
                RefreshButtons();
            }

            return version;
        }

        internal void EndVideoSwitch(long version)
        {
            // Stale versions are ignored. For example, Begin returns 1, then Begin returns 2:
            // End(1) does nothing and End(2) hides the cover.
            if (version != _videoSwitchVersion) return;
            VideoSwitchCover.IsVisible = false;
            // The bitmap is detached from the image before disposal, so a disposed bitmap is never
            // rendered.
            var frame = VideoSwitchFrame.Source as RenderTargetBitmap;
            VideoSwitchFrame.Source = null;
            frame?.Dispose();
            RefreshButtons();
            RefreshSpeedEnhancementSuggestion();
        }

        public void RefreshButtons()
        {
            if (App.ViewModel?.MediaElement is not { } media) return;
            // A framing or rotation in progress is passed as "changing", so the play controls lock
            // while ApplyDesktopFramingAsync runs.
            var availability = PlaybackControlAvailability.Get(media.IsOpen, media.MediaState,
                media.HasMediaEnded, media.IsChanging || _isRotatingVideo, media.CanPause);
            var playing = media.IsOpen && media.MediaState == MediaPlaybackState.Play && !media.HasMediaEnded;
            var label = playing ? "Pause video" : "Play video";

            playBtn.IsEnabled = !VideoSwitchCover.IsVisible && (availability.CanPlay || availability.CanPause);
            playGlyph.IsVisible = !playing;
            pauseGlyph.IsVisible = playing;
            ToolTip.SetTip(playBtn, label);
            AutomationProperties.SetName(playBtn, label);
            framingToolbar.IsEnabled = !VideoSwitchCover.IsVisible && media.IsOpen &&
                !media.IsChanging && !_isRotatingVideo;
            rotateVideoBtn.IsEnabled = framingToolbar.IsEnabled && !CropEditor.IsVisible;
            var framing = App.ViewModel?.SelectedGalleryItem?.Framing ?? VideoFraming.Default;
            // This flag makes OnCanvasSizeChanged ignore the selection change that setting
            // SelectedItem raises, so refreshing the controls does not re-apply framing.
            _updatingFramingControls = true;
            canvasSizePicker.SelectedItem = framing.Ratio;
            frameFitButton.Classes.Set("active", !framing.Fill);
            frameFillButton.Classes.Set("active", framing.Fill);
            _updatingFramingControls = false;
            ToolTip.SetTip(rotateVideoBtn,
                $"Rotate video 90° clockwise · currently {App.ViewModel?.SelectedGalleryItem?.VideoRotationDegrees ?? 0}°");
        }

        private VideoFraming CurrentFraming => App.ViewModel?.SelectedGalleryItem?.Framing
                                              ?? VideoFraming.Default;

        private async void OnCanvasSizeChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_updatingFramingControls || canvasSizePicker.SelectedItem is not string ratio) return;
            await ApplyDesktopFramingAsync(CurrentFraming with { Ratio = ratio });
        }

        private async void OnFrameFit(object? sender, RoutedEventArgs e)
            => await ApplyDesktopFramingAsync(CurrentFraming with { Fill = false });

        private async void OnFrameFill(object? sender, RoutedEventArgs e)
            => await ApplyDesktopFramingAsync(CurrentFraming with { Fill = true });

        private async void OnFlipHorizontal(object? sender, RoutedEventArgs e)
            => await ApplyDesktopFramingAsync(CurrentFraming with
            {
                FlipHorizontal = !CurrentFraming.FlipHorizontal
            });

        private async void OnFlipVertical(object? sender, RoutedEventArgs e)
            => await ApplyDesktopFramingAsync(CurrentFraming with
            {
                FlipVertical = !CurrentFraming.FlipVertical
            });

        private enum VideoAxis { Horizontal, Vertical }

        private Task ToggleVideoFlipAsync(VideoAxis axis) => ApplyDesktopFramingAsync(axis == VideoAxis.Horizontal
            ? CurrentFraming with { FlipHorizontal = !CurrentFraming.FlipHorizontal }
            : CurrentFraming with { FlipVertical = !CurrentFraming.FlipVertical });

        private async void OnResetFraming(object? sender, RoutedEventArgs e)
            => await ApplyDesktopFramingAsync(VideoFraming.Default);

        /// <summary>
        /// The method does nothing without an open, settled media element, while another change is
        /// running, or when the requested framing equals the current one. Otherwise it pauses
        /// playback, applies the framing with the item's rotation, saves the project, and resumes
        /// playback if it was playing.
        /// </summary>
        private async Task ApplyDesktopFramingAsync(VideoFraming framing)
        {
            var viewModel = App.ViewModel;
            var item = viewModel?.SelectedGalleryItem;
            var media = viewModel?.MediaElement;
            if (item is null || media is null || !media.IsOpen || media.IsChanging ||
                _isRotatingVideo || framing == CurrentFraming) return;
            CloseVideoTransform();
            var previous = CurrentFraming;
            var resume = media.IsPlaying;
            // The flag is shared with rotation. While it is set, new framing requests return early
            // and RefreshButtons disables the framing and play controls.
            _isRotatingVideo = true;
            try
            {
                RefreshButtons();
                await media.Pause();
                // A false result is turned into an exception so that it goes through the same
                // rollback as a thrown error.
                if (!await media.ApplyFramingAsync(framing, item.VideoRotationDegrees))
                    throw new InvalidOperationException("The video framing could not be applied.");
                item.Framing = framing;
                await viewModel!.SaveProjectAsync(item, true);
            }
            catch (Exception ex)
            {
                // Any failure, including a failed save, restores the previous framing on the item
                // and re-applies it to the media if it is still open.
                item.Framing = previous;
                if (media.IsOpen)
                    await media.ApplyFramingAsync(previous, item.VideoRotationDegrees);
                App.Log.Error("Could not apply video framing.", ex);
                CxMessageBox.Show("Could not apply video framing. Please try again.", MessageIcon.Error);
            }
            finally
            {
                _isRotatingVideo = false;
                RefreshButtons();
                if (resume && media.IsOpen) await media.Play();
            }
        }

        /// <summary>
        /// These handlers pass a rotation of −90, 90 or 180 degrees, each with false, to
        /// RotateVideoAsync.
        /// </summary>
        private async void OnRotateVideoLeft(object? sender, RoutedEventArgs e) =>
            await RotateVideoAsync(-90, false);
        private async void OnRotateVideoRight(object? sender, RoutedEventArgs e) =>
            await RotateVideoAsync(90, false);
        private async void OnRotateVideoHalfTurn(object? sender, RoutedEventArgs e) =>
            await RotateVideoAsync(180, false);
    }
}
