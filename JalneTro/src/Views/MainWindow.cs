/*
 * Connects the main editor window to the view model and the media player, and handles three flows:
 * the video transform preview, keyboard shortcuts, and dropping a recording onto the timeline. On
 * load, the window hands its canvas and panels to the view model and hooks the player's frame
 * processor and state notifications. It then waits for library and native engine startup before
 * hiding the loading overlay and restoring the session. The transform preview decodes one frame on
 * a worker thread, and the cancellation source kept in transformRequest lets a newer load
 * supersede an older one. Timeline drops run a combined import under a modal progress window, and
 * _addingTimelineVideo blocks overlapping drops and user closing until the import ends.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Interactivity;
using JalneTro.Helpers;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Linq;
using Avalonia.Threading;
using Alvilix.ME;
using Alvilix.ME.Videos;
using Alvilix.MP4Reader;
using log4net;
using Newtonsoft.Json;
using JalneTro.ViewModels;
using Alvilix.Models;
using Alvilix.ME.Common;
using Avalonia.Input;
using Avalonia.Layout;
using Newtonsoft.Json.Linq;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Skia;
using Alvilix.FF.Foundation;
using JalneTro.Classes;

namespace JalneTro.Views;

public partial class MainWindow: Window
{
    /// <summary>
    /// Each use of this template builds a new horizontal WrapPanel.
    /// </summary>
    private static readonly FuncTemplate<Panel?> WrapItemsPanel =
        new(() => new WrapPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// When opening is true, this shows the preview and seeds it. Later calls only reload the frame
    /// while transformItem is still the selected gallery item.
    /// </summary>
    private async Task LoadVideoTransformFrameAsync(bool opening = false)
    {
        var item = App.ViewModel?.SelectedGalleryItem;
        var media = App.ViewModel?.MediaElement;
        // Nothing in the UI changes unless all of these hold: an item is selected, the player has
        // an open video that is not changing, the source maps to a file path, and no rotation is
        // running.
        if (item == null || (!opening && transformItem != item) ||
            media is not { IsOpen: true, HasVideo: true, IsChanging: false } ||
            media.Source is not { } source ||
            GetCropSourcePath(source) is not { } srcPath ||
            _isRotatingVideo)
            return;
        // Cancelling the previous request means only the newest load applies its frame. The older
        // one sees its cancelled token after its read and returns.
        transformRequest?.Cancel();
        var request = new System.Threading.CancellationTokenSource();
        try
        {
            // The request is stored before any await, so the finally block below can tell whether
            // it is still the current one.
            transformRequest = request;
            if (opening)
            {
                // The preview subscribes SyncTransformFields and takes CurrentFraming. Its loading
                // indicator stays up until a frame is applied.
                transformVideoButton.Classes.Set("active", true);
                TransformPreview.IsVisible = true;
                TransformPreview.TransformChanged += SyncTransformFields;
                TransformPreview.Framing = CurrentFraming;
                TransformPreviewLoading.IsVisible = true;
            }

            try
            {
                // Pausing first keeps the position read below from moving on before the frame is
                // decoded.
                if (opening && media.IsPlaying)
                    await media.Pause();
                var position = media.ActualPosition ?? media.Position;
                // The read runs on the thread pool. The token only stops it from starting, so a
                // read already running finishes and its result is dropped by the check below.
                var (size, bgra) = await Task.Run(() => CxVideoFrameReader.ReadBgraFrameWithSize(srcPath, position), request.Token);
                // The state can change during the await. A newer request, a different selection, a
                // different source, or a closed or changing player all discard the frame silently.
                if (request.IsCancellationRequested || item != App.ViewModel?.SelectedGalleryItem ||
                    !Equals(source, media.Source) || !media.IsOpen || media.IsChanging)
                    return;
                var raw = TransformPreview.Framing;
                var rotation = item.VideoRotationDegrees;
                var margin = new Thickness(raw.Left, raw.Top, raw.Right, raw.Bottom);
                var (canvasWidth, canvasHeight) = raw.Canvas(1920, 1080);
                // The framing insets are first rotated by the item's rotation and then mirrored
                // according to the framing, before being passed with the bitmap and canvas size.
                TransformPreview.SetFrame(CreateCropBitmap(size, bgra),
                    new PixelSize(canvasWidth, canvasHeight), MirrorInsets(RotateInsets(margin, rotation), raw),
                    rotation);
                // transformItem is set only after a frame is applied, which marks the preview as
                // loaded. The finally block closes the preview while it is still null.
                transformItem = item;
                TransformPreviewLoading.IsVisible = false;
                TransformActions.IsEnabled = true;
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // The error is always logged, but a message box appears only for an opening load
                // that was not superseded, so background reloads fail quietly.
                App.Log.Error("Could not open the video transform preview.", ex);
                if (opening && !request.IsCancellationRequested)
                    CxMessageBox.Show("Could not open the transform preview. Please try again.", MsBox.Avalonia.Enums.Icon.Error);
            }
            finally
            {
                // Only the current request clears the field, so a superseded one leaves the newer
                // request in place. A first open that failed or was cancelled closes the preview
                // instead of leaving it empty.
                if (transformRequest == request)
                {
                    transformRequest = null;
                    if (transformItem == null) CloseVideoTransform();
                }
            }
        }
        finally
        {
            // By this point transformRequest has been cleared or replaced, so later Cancel calls
            // do not reach this source.
            request.Dispose();
        }
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Without a view model there is nothing to initialize, so only the overlay is hidden.
        if (App.ViewModel == null)
        {
            EditorLoadingScreen.IsVisible = false;
            return;
        }

        var viewModel = App.ViewModel;
        var media = viewModel.MediaElement;
        viewModel.MainCanvas = WidgetsContainer;
        viewModel.WidgetProps = WidgetProps;
        viewModel.OpacityGrid = OpacityGrid;

        // This is queued on the UI thread without awaiting. The canvas starts at the size of the
        // parent grid's first row and column, then follows the grid's whole Width and Height.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            playBtn.IsEnabled = false;
            var wContainer = this.FindControl<Canvas>("WidgetsContainer");
            var parent = wContainer.Parent as Grid;
            var firstRowDef = parent.RowDefinitions[0];
            var firstColDef = parent.ColumnDefinitions[0];
            wContainer.Height = firstRowDef.ActualHeight;
            wContainer.Width = firstColDef.ActualWidth;

            parent.GetObservable(WidthProperty).Subscribe(x => wContainer.Width = x);
            parent.GetObservable(HeightProperty).Subscribe(x => wContainer.Height = x);

            Backend.ReloadTimelines();
        });

        if (media != null)
        {
            // Every decoded frame passes through ProcessVideoPreviewFrame before display.
            media.VideoFrameProcessor = ProcessVideoPreviewFrame;
            // A change to any listed property posts a button refresh to the UI thread at
            // background priority, whichever thread raised the change.
            media.WhenChanged(() => Dispatcher.UIThread.Post(() => PlayPauseVideo(media.MediaState == MediaPlaybackState.Play),
                DispatcherPriority.Background), "IsOpen", "MediaState", "CanPause", "HasMediaEnded", "IsChanging");
            media.VideoFrameProcessor = ProcessVideoPreviewFrame;
            media.WhenChanged(() => Dispatcher.UIThread.Post(SyncTransformForVideo,
                DispatcherPriority.Background), "IsSeekable");
            // Detaching the player from the visual tree releases the resize handler.
            media.DetachedFromVisualTree += (o, v) => DetachResizeHandler();
        }

        try
        {
            // Library initialization and native engine readiness run at the same time. When the
            // current application is not App, the engine counts as ready.
            var initTask = viewModel.InitializeLibraryAsync();
            var nativeReady = (Application.Current as App)?.NativeReady ?? Task.FromResult(true);
            await Task.WhenAll(initTask, nativeReady);
            // The task has already completed by here, so this only reads its result.
            var ready = await nativeReady;
            if (!ready)
                CxMessageBox.Show("The video engine could not start.", MsBox.Avalonia.Enums.Icon.Error);
            // This is reached only on success. After a failure, the buttons are refreshed by the
            // PlayPauseVideo call posted below.
            RefreshButtons();
        }
        catch (Exception exception)
        {
            App.Log.Error("Unable to initialize the workspace.", exception);
            CxMessageBox.Show("Some workspace data could not be loaded.", MsBox.Avalonia.Enums.Icon.Error);
        }
        finally
        {
            // Always hide the loading overlay and reveal the editor, even if initialization failed.
            await Dispatcher.UIThread.InvokeAsync(() => EditorLoadingScreen.IsVisible = false,
                DispatcherPriority.Background);
        }

        InitializeCloudAccountAsync();

        // Session restore runs at background priority after the overlay is hidden, and the refresh
        // after it updates the buttons to the restored state.
        Dispatcher.UIThread.Post(async () =>
        {
            await viewModel.RestoreSessionAsync();
            PlayPauseVideo();
        }, DispatcherPriority.Background);
    }

    private async void OnKeyBoardShortcut(object? sender, KeyEventArgs e)
    {
        // Arrow keys go to the transform preview first. For Escape, an open crop editor takes
        // precedence over an open transform preview.
        TransformPlayer_OnKey(e);
        if (e.Key == Key.Escape && CropEditor.IsVisible)
        {
            e.Handled = true;
            await ConfirmCropAsync();
        }
        else if (e.Key == Key.Escape && TransformPreview.IsVisible)
        {
            e.Handled = true;
            await CommitVideoTransformAsync();
        }
    }

    private async void OnTimelineVideoDrop(object? sender, DragEventArgs e)
    {
        // With no recording on the timeline, the dropped video simply opens as a project.
        // Otherwise it is combined into the current recording at the drop point.
        var added = GetDraggedVideo(e);
        var timeline = TimelineHolder.Children.OfType<Timeline>().FirstOrDefault();
        var vm = timeline?.ViewModel;
        var current = timeline?.Recording;
        e.Handled = true;
        // The drop is marked handled with no effect even when it is ignored.
        e.DragEffects = DragDropEffects.None;
        // A drop that arrives while an import is running is ignored.
        if (_addingTimelineVideo || added == null)
            return;
        if (current == null || vm == null)
        {
            await galleryView.OpenProjectAsync(added);
            return;
        }

        // The snapshot is taken at drop time, so the insertion works on the timeline as it was
        // before the dialog opened.
        var snapshot = vm.CreateSaveModel();
        var contentGrid = timeline!.FindControl<Grid>("ContentGrid");
        // The drop X in pixels divided by the scale gives timeline seconds, so 300 px at 50 px/s
        // is 6 s. Without the grid or a positive scale, double.MaxValue is passed instead.
        var seconds = contentGrid != null && vm.PixelsPerSecond > 0d
            ? e.GetPosition(contentGrid).X / vm.PixelsPerSecond
            : double.MaxValue;
        var index = TimelineRecordingInsertion.FindBoundary(snapshot, seconds);
        // The JSON round trip gives the import its own copies of the widget configs, and an empty
        // list is used if deserializing yields null.
        var widgets = JsonConvert.DeserializeObject<List<WidgetConfig>>(JsonConvert.SerializeObject(App.ViewModel.WidgetConfigs))
                      ?? new List<WidgetConfig>();
        var directory = System.IO.Path.Combine(App.ViewModel.ResxDir, "Recordings");
        // The "N" GUID format gives 32 hex digits without hyphens, so each combined file gets a
        // new name.
        var output = System.IO.Path.Combine(directory, "Timeline-" + Guid.NewGuid().ToString("N") + ".mp4");
        using var cancellation = new System.Threading.CancellationTokenSource();

        var cancelButton = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right };
        var status = new TextBlock { Text = "Preparing videos and preserving telemetry…", TextWrapping = TextWrapping.Wrap };
        var progressBar = new ProgressBar { IsIndeterminate = true };
        var progress = new Window
        {
            Title = "Adding recording",
            Width = 380d,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(24d),
                Spacing = 16d,
                Children = { status, progressBar, cancelButton }
            }
        };
        GalleryItem? result = null;
        Exception? failure = null;
        // The flag is set before the dialog opens, so the Closing handler turns a user close into
        // a cancellation request.
        _addingTimelineVideo = true;
        cancelButton.Click += (_, _) => cancellation.Cancel();
        progress.Closing += (_, args) =>
        {
            if (!_addingTimelineVideo) return;
            args.Cancel = true;
            cancellation.Cancel();
        };
        // The import starts only once the dialog is shown. Its finally clears the flag before
        // calling Close, so that close passes the Closing check.
        progress.Opened += async (_, _) =>
        {
            try
            {
                // On cancellation, result stays null and failure stays unset, so the handler
                // returns silently after the dialog closes.
                result = await InsertTimelineRecordingAsync(vm, current, added, snapshot, index, widgets,
                    directory, output, status, progressBar, cancellation.Token);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                _addingTimelineVideo = false;
                progress.Close();
            }
        };
        // This waits until the import's finally closes the window.
        await progress.ShowDialog(this);
        if (failure != null)
        {
            CxMessageBox.Show("Could not add this video. " + failure.Message, MsBox.Avalonia.Enums.Icon.Error);
            return;
        }

        if (result == null)
            return;
        // The combined item opens as the current project.
        await galleryView.OpenProjectAsync(result);
    }

    /// <summary>
    /// Joins the dropped recording after the timeline's source into <paramref name="output"/> and
    /// inserts it as a clip at <paramref name="index"/>, shifting later clips, overlays and plans.
    /// </summary>
    private async Task<GalleryItem?> InsertTimelineRecordingAsync(TimelineViewModel timeline, GalleryItem current,
        GalleryItem added, TimelineSaveModel snapshot, int index, List<WidgetConfig> widgets, string directory,
        string output, TextBlock status, ProgressBar progress, System.Threading.CancellationToken token)
    {
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(directory);
        status.Text = $"Adding {added.Title} to {current.Title}…";
        // Progress reports are posted to the UI thread. The first report switches the bar to
        // determinate, and a report of 0.25 sets the value to 25 of the default maximum of 100.
        return await new ImportHelper().ImportCombined([current, added], output, token, snapshot, index, widgets,
            value => Dispatcher.UIThread.Post(() =>
            {
                progress.IsIndeterminate = false;
                progress.Value = value * 100;
            }));
    }

    /// <summary>The play/pause glyph and the player controls follow the player state.</summary>
    private void PlayPauseVideo(bool playing = false) => RefreshButtons();

    /// <summary>When the player's seekability changes, an open transform preview reloads its frame.</summary>
    private async void SyncTransformForVideo()
    {
        // This uses the reload path, so it has no effect unless the previewed item is still
        // selected.
        if (TransformPreview.IsVisible) await LoadVideoTransformFrameAsync();
    }

    /// <summary>
    /// While the transform preview is open, the arrow keys move the picture by 1% of the frame.
    /// </summary>
    private void TransformPlayer_OnKey(KeyEventArgs e)
    {
        // Keys are ignored until a frame has loaded, and a key already handled elsewhere is
        // skipped.
        if (!TransformPreview.IsVisible || transformItem is null || e.Handled) return;
        var (x, y) = e.Key switch
        {
            Key.Left => (-0.01, 0.0),
            Key.Right => (0.01, 0.0),
            Key.Up => (0.0, -0.01),
            Key.Down => (0.0, 0.01),
            _ => (0.0, 0.0)
        };
        // Other keys, Escape included, are left unhandled for the shortcut handler.
        if (x == 0 && y == 0) return;
        var framing = TransformPreview.Framing;
        // Each press moves one axis by 0.01 within plus or minus MaxPositionOffset. For example,
        // an X of 0.20 becomes 0.21 with Right if that is within the limit.
        TransformPreview.Framing = framing with
        {
            X = Math.Clamp(framing.X + x, -VideoFraming.MaxPositionOffset, VideoFraming.MaxPositionOffset),
            Y = Math.Clamp(framing.Y + y, -VideoFraming.MaxPositionOffset, VideoFraming.MaxPositionOffset)
        };
        e.Handled = true;
    }

    /// <summary>
    /// Draws the timeline's cut transition and video effects at this frame's timeline time. The
    /// frame is scaled to at most 960 px into one of two bitmaps used in turn, so the player gets a
    /// new picture each time and the raw frame stays untouched for later refreshes.
    /// </summary>
    private WriteableBitmap ProcessVideoPreviewFrame(WriteableBitmap frame, TimeSpan sourceTime)
    {
        var timeline = App.ViewModel?.TL?.ViewModel;
        // Frames whose source time does not map onto the timeline are shown unchanged.
        if (timeline is null || !timeline.TryMapSourceToTimeline(sourceTime, out var time)) return frame;
        var size = EffectPreviewSize(frame.PixelSize, 960);
        var effect = JalneTro.Models.VideoEffectFrame.At(timeline.CurrentVideoEffects, time);
        var (cut, prepared) = FindPreviewTransition(timeline, time, size);
        // A transition draws only when the cut has a positive half duration and the time falls in
        // the range from Start up to but not including End.
        var transition = cut.HalfDuration > TimeSpan.Zero && time >= cut.Start && time < cut.End;
        // With nothing to draw, the original frame is returned and no bitmap work is done.
        if (!effect.IsActive && !transition) return frame;

        (previewEffectFrame, previousEffectFrame) = (previousEffectFrame, previewEffectFrame);
        // The bitmap is reallocated on first use or when the target size changes, and the old one
        // is disposed.
        if (previewEffectFrame?.PixelSize != size)
        {
            previewEffectFrame?.Dispose();
            previewEffectFrame = new WriteableBitmap(size, frame.Dpi, Avalonia.Platform.PixelFormat.Bgra8888,
                Avalonia.Platform.AlphaFormat.Premul);
        }

        using (var source = frame.Lock())
        using (var target = previewEffectFrame.Lock())
        {
            var info = new SkiaSharp.SKImageInfo(source.Size.Width, source.Size.Height,
                SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
            using var from = new SkiaSharp.SKPixmap(info, source.Address, source.RowBytes);
            using var to = new SkiaSharp.SKPixmap(info.WithSize(size.Width, size.Height), target.Address, target.RowBytes);
            // Scaling copies into the target bitmap, so all drawing below leaves the source frame
            // unchanged.
            from.ScalePixels(to, new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear));
            if (transition)
            {
                // Before the cut the outgoing clip is on screen and the incoming one is drawn in,
                // and the other way round after it.
                var progress = cut.Progress(time);
                var incoming = progress >= 0.5;
                // The opposite clip's prepared frame is sampled at the cut time, taking 4 bytes
                // per pixel, so 960 by 540 gives 2,073,600 bytes. The span stays empty when the
                // kind uses one clip or no frames are prepared.
                var opposite = cut.Settings.UsesBothClips && prepared is { } frames
                    ? TransitionSample.At(incoming ? frames.Outgoing : frames.Incoming,
                        cut.SampleTime(!incoming, progress)).After.Pixels.AsSpan(0, size.Width * size.Height * 4)
                    : default;
                JalneTro.Models.CutTransitionDrawing.Apply(target.Address, size.Width, size.Height, target.RowBytes,
                    opposite, cut.Settings.Kind, progress);
            }
            // Effects are drawn after the transition, so they lie on top of it.
            if (effect.IsActive) effect.Apply(target.Address, size.Width, size.Height, target.RowBytes);
        }
        return previewEffectFrame;
    }
}
