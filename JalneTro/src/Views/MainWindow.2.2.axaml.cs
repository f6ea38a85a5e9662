/*
 * Handles the main editing window's interaction: dropping widgets from the palette onto the video
 * canvas, playback and toolbar buttons, video rotation, and keeping the view model in step with
 * the media element. A drop turns the pointer position into percentages of the video frame, adds a
 * WidgetView to the canvas and appends a matching WidgetConfig that is saved at once. When the
 * window opens it registers its canvases on App.ViewModel and subscribes to media events. Position
 * updates then drive the progress values, the story overlays and the playback speed. While a
 * rotation runs, the _isRotatingVideo flag disables playback and rotation controls through
 * RefreshButtons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Alvilix.FF.Foundation;
using Alvilix.ME.Common;
using Alvilix.Metrics;
using Alvilix.Models;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alvilix.ME;
using JalneTro.Classes;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.ViewModels;

namespace JalneTro.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The palette drag carries only the widget's name as text, so the widget template is looked up
    /// by name in App.ViewModel.Widgets. e.Handled is set only after a widget has actually been
    /// placed; every early return leaves the event unhandled.
    /// </summary>
    private void MainWindow_OnDrop(object sender, DragEventArgs e)
    {
        var widgetName = e.DataTransfer.TryGetText();
        if (string.IsNullOrWhiteSpace(widgetName))
            return;

        var source = App.ViewModel.Widgets.FirstOrDefault(x => x.Name == widgetName);

        if (e.Source is not Canvas c || source == null)
        {
            return;
        }

        // The drag-enter highlight is cleared before the "Select a video first" check, so the
        // canvas is reset even when the drop is refused.
        SetOpacity(c, false, 0);

        if (Media.Source == null)
        {
            CxMessageBox.Show("Select a video first.", Icon.Error);
            return;
        }

        var position = e.GetPosition(c);
        if (source != null)
        {
            var media=App.ViewModel?.MediaElement; 
            
            // The video is letterboxed inside the element at a uniform scale, so the offsets are
            // the empty margins and the stored X/Y are percentages of the video's own size.
            // Example: bounds 1000x500 and video 1920x1080 give scale min(0.521, 0.463) = 0.463,
            // offsetX (1000 - 888.9) / 2 = 55.6 and offsetY 0. A drop at X=500 gives (500 - 55.6)
            // * 100 / 1920 / 0.463 = 50, the horizontal middle.
            var scale = Math.Min(media.Bounds.Width / (double)media.NaturalVideoWidth,
                media.Bounds.Height / (double)media.NaturalVideoHeight);
            var offsetX = (media.Bounds.Width - media.NaturalVideoWidth * scale) / 2;
            var offsetY = (media.Bounds.Height - media.NaturalVideoHeight * scale) / 2;
            var originalX = (position.X - offsetX) * 100.0 / media.NaturalVideoWidth / scale;
            var originalY = (position.Y - offsetY) * 100.0 / media.NaturalVideoHeight / scale;

            
            var list = App.ViewModel?.WidgetConfigs;
            // The template's properties are copied twice: into a new Property collection for the
            // view, and into the parallel PropName/PropValue lists of the config. Index i in each
            // list refers to the same property.
            var props = new ObservableCollection<Property>();
            var wc = new WidgetConfig
            {
                X = originalX,
                Y = originalY,
                Type = source.Type,
                PropName = new List<string>(),
                PropValue = new List<string>()
            };
            for (int x = 0; x < source.Props.Count; x++)
            {
                props.Add(new Property { Name = source.Props[x].Name, Value = source.Props[x].Value });
                wc.PropName.Add(source.Props[x].Name);
                wc.PropValue.Add(source.Props[x].Value);
            }

            // The ID is the config list's count before the add, so it equals the index the new
            // config will get in WidgetConfigs. Width and height are read from the first two
            // template properties with double.Parse, so every template needs at least two
            // properties with numeric values in the current culture.
            var widgetView = new WidgetView
            {
                ID = list.Count,
                Type = source.Type,
                Props = props,
                Width = double.Parse(props[0].Value),
                Height = double.Parse(props[1].Value)
            };
            ((Panel)c).Children.Add(widgetView);
            
            var canvasBound = media.Bounds;
            var containerWithAd = this.FindControl<Canvas>("WidgetsContainer");
            // The adorner is attached to the WidgetsContainer canvas looked up by name, and the
            // property panel is wired in before positioning.
            AddAddorner(widgetView, containerWithAd);
            widgetView.SetProps(this.FindControl<WidgetProperties>("WidgetProps"));
            
            // Math.Max keeps the widget from starting inside the top or left letterbox margin.
            Canvas.SetTop(widgetView, Math.Max(offsetY, position.Y));
            Canvas.SetLeft(widgetView, Math.Max(offsetX, position.X));
            // If the widget would run past the media's bottom edge, it is moved up to end at that
            // edge, and the stored Y is recalculated from the new top instead of the drop point.
            if (canvasBound.Bottom < widgetView.Height + position.Y + offsetY)
            {
                Canvas.SetTop(widgetView, canvasBound.Bottom - offsetY - widgetView.Height);
                wc.Y = (canvasBound.Bottom - offsetY - widgetView.Height - offsetY) * 100.0 /
                       media.NaturalVideoHeight / scale;
            }

            // Same adjustment for the right edge. The stored X is recalculated so the config
            // matches where the view was actually placed.
            if (canvasBound.Right < widgetView.Width + position.X + offsetX)
            {
                Canvas.SetLeft(widgetView, canvasBound.Right - offsetX - widgetView.Width);
                wc.X = (canvasBound.Right - offsetX - widgetView.Width - offsetX) * 100.0 /
                       media.NaturalVideoWidth / scale;
            }
            
            // The config is appended and the whole list is persisted on every drop, so a placed
            // widget is saved right away.
            list.Add(wc);
            DesktopInsights.Client?.Track("widget_added");
            WidgetHelper.ConfigSave(list);
        }
        
       
        
        e.Handled = true;
    }

    /// <summary>
    /// Drags with no text, or whose text names no known widget, are refused through
    /// DragEffects.None. A recognised widget highlights the canvas at 0.1 opacity until leave or
    /// drop resets it.
    /// </summary>
    private void MainWindow_OnDragEnter(object sender, DragEventArgs e)
    {
        var widgetName = e.DataTransfer.TryGetText();
        if (string.IsNullOrWhiteSpace(widgetName))
            return;
        var source = App.ViewModel.Widgets.FirstOrDefault(x => x.Name == widgetName);
        var container = e.Source as Canvas;
        e.Handled = true;
        
        if (source != null)
        {
            SetOpacity(container, true, 0.1);
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }
    }

    private void MainWindow_OnDragLeave(object sender, RoutedEventArgs e)
    {
        SetOpacity(e.Source as Canvas, false, 0);
        e.Handled = true;
    }

    // Drag And Drop event handlers
    protected new event EventHandler<DragEventArgs>? OnDragEnter
    {
        // The new keyword hides the base members. Registering with Direct and Bubble lets drag
        // events raised on child controls reach these handlers.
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
    /// Canvas and panel references are handed to the view model so other code can reach them
    /// without this window.
    /// </summary>
    private void MainWindow_Opened(object? sender, EventArgs e)
    {
        var media = App.ViewModel?.MediaElement;


        // --- Register_MediaElements ---
        App.ViewModel.MainCanvas = this.WidgetsContainer;
        App.ViewModel.WidgetProps = this.WidgetProps;
        App.ViewModel.OpacityGrid = this.OpacityGrid;

        // Media event wiring is queued on the UI thread rather than run inline in the Opened
        // handler.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // --- InitializeMediaEvents() ---
            InitializeMediaEvents();
        });

        // --- RefreshButtons() ---
        // Determine if the Play and Pause
        // buttons should be enabled (based
        // on media state)
        if (media != null)
        {
            // Monitor changes to the MediaElement's
            // properties
            media.WhenChanged(
                () => RefreshButtons(), nameof(media.IsOpen),
                nameof(media.MediaState), nameof(media.CanPause),
                nameof(media.HasMediaEnded), nameof(media.IsChanging));

            // Handle the seekability changes to ensure that
            // the MediaElement properties are kept up-to-date
            media.WhenChanged(
                () =>
                {
                    // A non-seekable stream has no meaningful progress, so progress is forced to
                    // 0. While a seek is in progress, progress is left alone so the slider isn't
                    // overwritten mid-drag.
                    if (!(App.ViewModel?.MediaElement?.IsSeekable ?? false))
                    {
                        App.ViewModel.PlaybackProgress = 0;
                        return;
                    }

                    if (App.ViewModel?.MediaElement?.IsSeeking ?? false)
                        return;

                    // Progress is a 0..1 fraction, for example 30 s of 120 s gives 0.25. Without a
                    // known duration the divisor falls back to 1 tick.
                    App.ViewModel.PlaybackProgress = media.Position.Ticks / (media.NaturalDuration?.Ticks ?? 1.0d);
                    App.ViewModel.PlaybackStartTime = media.PlaybackStartTime?.TotalSeconds ?? 0;
                    App.ViewModel.PlaybackEndTime = media.PlaybackEndTime?.TotalSeconds ?? 0;
                },
                nameof(media.IsSeekable));


            media.DetachedFromVisualTree += (s, e) =>
            {
            };
        }
    }

    /// <summary>
    /// The playback buttons use the shared availability rules. _isRotatingVideo is OR-ed into
    /// IsChanging so Play and Pause stay disabled during a rotation, as do the rotation controls.
    /// </summary>
    public void RefreshButtons()
    {
        var media = App.ViewModel?.MediaElement;
        if (media == null)
        {
            return;
        }
        var availability = PlaybackControlAvailability.Get(
            media.IsOpen,
            media.MediaState,
            media.HasMediaEnded,
            media.IsChanging || _isRotatingVideo,
            media.CanPause);

        playBtn.IsEnabled = availability.CanPlay;
        pauseBtn.IsEnabled = availability.CanPause;

        rotateVideoBtn.IsEnabled =
            media.IsOpen && !media.IsChanging && !_isRotatingVideo;

        if (rotateVideoBtn.Flyout is Flyout flyout &&
            flyout.Content is Control rotationPanel)
        {
            // The rotation controls and the angle label are found by Name among the flyout's
            // visual descendants. Nothing is found until that content is in the visual tree, which
            // is why opening the flyout calls this method again.
            var controls = rotationPanel
                .GetVisualDescendants()
                .OfType<Grid>()
                .FirstOrDefault(control => control.Name == "videoTransformControls");
            if (controls != null)
                controls.IsEnabled = rotateVideoBtn.IsEnabled;

            var angleLabel = rotationPanel
                .GetVisualDescendants()
                .OfType<TextBlock>()
                .FirstOrDefault(control => control.Name == "videoRotationAngle");
            if (angleLabel != null)
            {
                // The label shows the selected item's stored rotation, or 0° when nothing is
                // selected.
                angleLabel.Text =
                    $"{App.ViewModel?.SelectedGalleryItem?.VideoRotationDegrees ?? 0}°";
            }
        }
    }

    private void OnRotationFlyoutOpened(object? sender, EventArgs e)
    {
        RefreshButtons();
    }

    private async void OnRotateVideoLeft(object? sender, RoutedEventArgs e)
    {
        await RotateVideoAsync(-90);
    }

    private async void OnRotateVideoRight(object? sender, RoutedEventArgs e)
    {
        await RotateVideoAsync(90);
    }

    private async void OnRotateVideoHalfTurn(object? sender, RoutedEventArgs e)
    {
        await RotateVideoAsync(180);
    }

    private async void OnResetVideoRotation(object? sender, RoutedEventArgs e)
    {
        await RotateVideoAsync(0, reset: true);
    }

    /// <summary>
    /// A rotation is ignored while no item is selected, the media is closed or changing, or another
    /// rotation runs. The new angle is either 0 on reset or the previous angle plus delta passed
    /// through VideoOrientation.Normalize. An unchanged angle returns early, so resetting an
    /// unrotated video does nothing.
    /// </summary>
    private async Task RotateVideoAsync(int delta, bool reset = false)
    {
        var viewModel = App.ViewModel;
        var item = viewModel?.SelectedGalleryItem;
        var media = viewModel?.MediaElement;
        if (item == null || media == null || !media.IsOpen || media.IsChanging || _isRotatingVideo)
        {
            return;
        }

        var previousRotation = item.VideoRotationDegrees;
        var rotation = reset
            ? 0
            : VideoOrientation.Normalize(previousRotation + delta);
        if (rotation == previousRotation)
        {
            return;
        }

        // The flag is set before the first await, so a second click during the awaits is rejected
        // by the guard above. The resume decision is taken now, because pausing below changes
        // MediaState.
        _isRotatingVideo = true;
        var resume = media.MediaState == MediaPlaybackState.Play && !media.HasMediaEnded;
        try
        {
            RefreshButtons();

            // Playback is paused before rotating. A false result from RotateAsync is turned into
            // an exception so it takes the same rollback path as a thrown error.
            await media.Pause();

            if (!await media.RotateAsync(rotation))
            {
                throw new InvalidOperationException("The video rotation could not be applied.");
            }

            item.VideoRotationDegrees = rotation;
            await viewModel!.SaveProjectAsync(item, revealDirectory: true);
        }
        catch (Exception ex)
        {
            // On failure the model's angle and, if the media is still open, the player's rotation
            // are both returned to the previous value. A failed restore is logged but does not
            // hide the original error.
            item.VideoRotationDegrees = previousRotation;
            try
            {
                if (media.IsOpen)
                {
                    await media.RotateAsync(previousRotation);
                }
            }
            catch (Exception restoreException)
            {
                App.Log.Error("Could not restore the previous video rotation.", restoreException);
            }

            App.Log.Error("Could not rotate the video.", ex);
            CxMessageBox.Show("Could not apply video rotation. Please try again.", Icon.Error);
        }
        finally
        {
            try
            {
                // Playback resumes only if it was playing before and the media is still open. The
                // flag is cleared and the buttons refreshed in an inner finally, so this happens
                // even when resuming throws.
                if (resume && media.IsOpen)
                {
                    await media.Play();
                }
            }
            catch (Exception playbackException)
            {
                App.Log.Error("Could not resume playback after video rotation.", playbackException);
            }
            finally
            {
                _isRotatingVideo = false;
                RefreshButtons();
            }
        }
    }

    private void UnselectWidgets()
    {
        var mainContainer = this.FindControl<Canvas>("WidgetsContainer");
        // Only the first child of the canvas's adorner layer is used, and only if it is an
        // Adorner. Its selection is cleared, and the property panel is reset as well.
        if (AdornerLayer.GetAdornerLayer(mainContainer) is { Children: { } children } &&
            children.FirstOrDefault() is Adorner adorner)
        {
            adorner.UnslectAll();
            App.ViewModel?.WidgetProps.ResetWidgetProps();
        }
    }

    private void MainWindow_Closing(object sender, CancelEventArgs e)
    {
        //Kill Managed Processes Of Jalnetro.
        try
        {
            // Every process on the machine named "Exporter" is terminated. The first exception
            // ends the loop, so processes after it are left running, and only a debug message is
            // logged.
            var processes = Process.GetProcessesByName("Exporter");
            foreach (var process in processes)
            {
                process.Kill();
            }
        } catch
        {
            App.Log.Debug("Error terminating the 'Exporter' process");
        }
    }

    private void InitializeMediaEvents()
    {
        Media.AudioDeviceStopped += OnAudioDeviceStopped;
        Media.PositionChanged += OnMediaPositionChanged;
        Media.MediaFailed += OnMediaFailed;
        Media.MediaStateChanged += OnMediaStateChanged;
        Media.SeekingEnded += (sender, e) =>
        {
            // After a seek the telemetry timing is restarted from the element's actual position.
            if (sender is MediaElement media)
                Telemetry.Instance.ResetTiming(media.ActualPosition);
        };
        Media.SeekingStarted += (sender, e) =>
        {
        };

        // Deselect widgets when clicking away from them.
        WidgetsContainer.PointerPressed += (ss, ee) =>
        {
            UnselectWidgets();
        };
    }

    private async void OnPlayClick(object? sender, RoutedEventArgs e)
    {
        if (Design.IsDesignMode) return;
        
        if (App.ViewModel?.SelectedGalleryItem == null)
            return;
        // new Uri needs an absolute path and throws on a relative one. LocalPath turns it back
        // into a file-system path for the play command.
        var uri = new Uri(App.ViewModel.SelectedGalleryItem.VideoFilePath);
        if(App.ViewModel?.MediaElement is { IsOpen: true } media)
        {
            // The view scale is reset to 1.0 at origin (0, 0) before playback starts.
            media.Scale(1.0, 0, 0);
            await App.ViewModel.Commands.PlayCommand.ExecuteAsync(uri.LocalPath);
        }
    }

    private async void OnPauseClick(object? sender, RoutedEventArgs e)
    {
        if (Design.IsDesignMode) return;
        
        await App.ViewModel.Commands.PauseCommand.ExecuteAsync();
    }

    private void OnStopClick(object? sender, RoutedEventArgs e)
    {
        if (Design.IsDesignMode) return;

        if (App.ViewModel == null)
            return;
        // Once the stop command completes, the position is rewound to zero through the dispatcher
        // so the MediaElement is changed on the UI thread.
        App.ViewModel.Commands.StopCommand.ExecuteAsync().GetAwaiter().OnCompleted(() =>
        {
            Dispatcher.UIThread.InvokeAsync(() => App.ViewModel.MediaElement.Position = TimeSpan.Zero);
        });
    }


    public async void OnBtnExport_Click(object? sender, RoutedEventArgs e)
    {
        if (Design.IsDesignMode) return;
        
        App.ViewModel.DisplayExportWindow();
    }

    private void ProjectHubHeader_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window move drag from the header.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        BeginMoveDrag(e);
        e.Handled = true;
    }

    private void ToolBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is not Visual visual)
            return;

        // The clicked element must lie inside a Grid with the ToolItem class. Presses inside a
        // Button are skipped so the button handles its own click.
        var toolItem = visual.GetVisualAncestors()
            .OfType<Grid>()
            .FirstOrDefault(g => g.Classes.Contains("ToolItem"));

        if (toolItem == null)
            return;

        // Avoid interfering with buttons inside the tool-strip
        if (visual.GetVisualAncestors().OfType<Button>().Any())
            return;

        if (toolItem.Tag is string tag)
        {
            // The item's string Tag selects the action. Import is started without waiting for it,
            // and Export reuses the export button handler with null arguments. Unknown tags do
            // nothing, but the press is still marked handled.
            switch (tag)
            {
                case "Settings":
                    btnSettings.Flyout?.ShowAt(btnSettings);
                    break;
                case "Import":
                    App.ViewModel.Commands.ImportItemCommand.ExecuteAsync();
                    break;
                case "Export":
                    OnBtnExport_Click(null, null);
                    break;
            }
        }
        e.Handled = true;
    }

    private void AddStabilizeButton()
    {
        var mainContainer = this.FindControl<Canvas>("WidgetsContainer");

        var button = new Button();
        button.Background = new SolidColorBrush(Colors.Black);
        button.Width = 35;
        button.Height = 35;
        button.CornerRadius = new CornerRadius(35);
        button.CornerRadius = new CornerRadius(35);
        button.BorderBrush = Brushes.OrangeRed;
        button.BorderThickness = new Thickness(1);

        // Clicking stops playback, disables Play and shows the progress grid while
        // ExportDialog.CreateStabVideo runs. Its callback returns to the UI thread to restore
        // those controls.
        button.Click += (s, e) =>
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                App.ViewModel.MediaElement.Stop();
                playBtn.IsEnabled = false;
                progreessGrid.IsVisible = true;
                ExportDialog.CreateStabVideo(created => Dispatcher.UIThread.InvokeAsync(() =>
                {
                    progreessGrid.IsVisible = false;
                    playBtn.IsEnabled = true;
                    if (created)
                    {
                        // On success the result is expected next to the source file with a "_stab"
                        // suffix, for example clip.mp4 becomes clip_stab.mp4. That file is opened
                        // and the item is marked stabilized.
                        var directoryName =
                            new DirectoryInfo(App.ViewModel.SelectedGalleryItem!.VideoFilePath).Parent!.FullName;
                        var fileName =
                            Path.GetFileNameWithoutExtension(App.ViewModel.SelectedGalleryItem!.VideoFilePath);
                        var extension = Path.GetExtension(App.ViewModel.SelectedGalleryItem!.VideoFilePath);
                        var filePath = Path.Combine(directoryName, $"{fileName}_stab{extension}");
                        App.ViewModel.SelectedGalleryItem.IsStabilized = true;
                        App.ViewModel.Commands.OpenCommand.Execute(filePath);
                    }
                }));
            });
        };

        ToolTip.SetTip(button, "Stabilize the video");
        var buttonIcon = new PathIcon();
        buttonIcon.Cursor = Cursor.Parse("Hand");
        buttonIcon.Data = Geometry.Parse(
            "M26.87,12.49l-10,18C16.69,30.81,16.36,31,16,31c-0.08,0-0.17-0.01-0.25-0.03C15.31,30.85,15,30.46,15,30    V19H6c-0.34,0-0.65-0.17-0.84-0.45c-0.18-0.28-0.21-0.64-0.08-0.95l7-16C12.24,1.24,12.6,1,13,1h6c0.33,0,0.64,0.16,0.83,0.44    c0.18,0.27,0.22,0.62,0.1,0.93L16.48,11H26c0.35,0,0.68,0.19,0.86,0.49C27.04,11.8,27.05,12.18,26.87,12.49z");
        button.Content = buttonIcon;

        mainContainer.Children.Add(button);

        // The button is pinned 10 px from the top-left of the widget canvas.
        Canvas.SetTop(button, 10);
        Canvas.SetLeft(button, 10);
    }

    private void DisplayOnSecondScreen()
    {
        // The window is moved to the top-left of the first non-primary screen's working area. With
        // a single screen nothing changes.
        var screen = Screens.All.Where(s => !s.IsPrimary).FirstOrDefault();
        if (screen != null)
        {
            var workingArea = screen.WorkingArea;
            Position = new PixelPoint(workingArea.Position.X, workingArea.Position.Y);
        }
    }

    private async void OnAudioDeviceStopped(object? sender, EventArgs e)
    {
        // When the audio device stops, ChangeMedia is called on the element that raised the event.
        if (sender is MediaElement media) await media.ChangeMedia();
    }

    private void OnMediaPositionChanged(object? sender, PositionChangedEventArgs e)
    {
        var media = sender as MediaElement;
        try
        {
            if (media != null && App.ViewModel != null)
            {
                if (!media.IsSeekable)
                {
                    App.ViewModel.PlaybackProgress = 0;
                    return;
                }
                if (media.IsSeeking)
                    return;
                // Progress uses the position carried by the event, for example 45 s of 180 s gives
                // 0.25. It is 1.0 when the duration is unknown.
                App.ViewModel.PlaybackProgress = media.NaturalDuration.HasValue
                    ? e.Position.Ticks / (double)media.NaturalDuration.Value.Ticks
                    : 1.0d;
                App.ViewModel.PositionTime = media.Position;
                App.ViewModel.Position = media.Position.TotalSeconds;
                App.ViewModel.PositionStep = media.PositionStep.TotalSeconds;
                App.ViewModel.PlaybackStartTime = media.PlaybackStartTime?.TotalSeconds ?? 0;
                App.ViewModel.PlaybackEndTime = media.PlaybackEndTime?.TotalSeconds ?? 0;
                // Story overlays and speed are evaluated on the timeline's visual time when a
                // timeline view model exists, otherwise on the source position in seconds.
                var visualTime = App.ViewModel.TL?.ViewModel?.SourceToVisualTimeLine(e.Position.TotalSeconds) ??
                                 e.Position.TotalSeconds;
                UpdateStoryTreatment(TimeSpan.FromSeconds(visualTime));
                UpdateTelemetrySpeed(media, TimeSpan.FromSeconds(visualTime));
            }
        }
        catch (Exception ex)
        {
            // Any exception from the updates is logged by message only, so one bad tick does not
            // stop later position updates.
            App.Log.Error("OnMediaPositionChanged() error: " + ex.Message);
        }
    }

    private static void UpdateTelemetrySpeed(MediaElement media, TimeSpan timelineTime)
    {
        // The speed ratio is reassigned only when it differs by more than 0.01. For example, a
        // current 1.0 and a planned 1.005 leave the speed as it is.
        var ratio = Models.TelemetrySpeedTreatment.EvaluateRate(
            App.ViewModel?.TL?.ViewModel?.ActiveSpeedPlan,
            timelineTime);
        if (Math.Abs(media.SpeedRatio - ratio) > 0.01)
            media.SpeedRatio = ratio;
    }

    private void UpdateStoryTreatment(TimeSpan timelineTime)
    {
        // The fade overlay takes the treatment's black opacity. The title overlay is hidden, and
        // so out of layout and hit testing, when its opacity is at most 0.001. Null eyebrow or
        // title text is shown as empty.
        var treatment = Helpers.StoryTreatmentEvaluator.Evaluate(
            App.ViewModel?.TL?.ViewModel?.ActiveStoryPlan,
            timelineTime);

        UpdateStoryOverlayBounds();
        StoryFadeOverlay.Opacity = treatment.BlackOpacity;
        StoryTitleOverlay.IsVisible = treatment.TitleOpacity > 0.001;
        StoryTitleOverlay.Opacity = treatment.TitleOpacity;
        StoryEyebrow.Text = treatment.Eyebrow ?? string.Empty;
        StoryTitle.Text = treatment.Title ?? string.Empty;
        ApplyStoryTitleStyle(treatment.TitleStyle);
    }
}
