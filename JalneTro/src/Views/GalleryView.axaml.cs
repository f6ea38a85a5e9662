/*
 * Gallery view of imported videos: it hands paths of files dropped from outside to the import
 * helper, deletes or opens the selected item, and starts an in-app drag that carries a video's
 * project id. Opening a video takes a new selection number, opens the media paused while the saved
 * widget and timeline files are read on a worker thread, then rebuilds the timeline control and
 * the canvas widgets. That work stops whenever a newer selection, another project or another
 * selected item has taken over. Tunnel-phase pointer handlers share press state with the click
 * handler, so a drag does not also open the item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Alvilix.ME;
using Alvilix.Metrics;
using Alvilix.Models;
using MsBox.Avalonia.Enums;
using JalneTro.Classes;
using JalneTro.Controls;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace JalneTro.Views
{
    public partial class GalleryView : UserControl
    {
        /// <summary>
        /// Custom string format that carries a gallery item's ProjectId during an in-app drag. It
        /// is internal, so other code in the assembly can read the same format from a drop.
        /// </summary>
        internal static readonly DataFormat<string> VideoDragFormat = DataFormat.CreateStringApplicationFormat("JalneTro.GalleryVideo");

        /// <summary>
        /// Incremented on each OpenVideoAsync call. An open whose captured value no longer matches
        /// has been overtaken by a later selection and stops.
        /// </summary>
        private long _mediaSelectionVersion;
        /// <summary>
        /// Pointer position at a left-button press over the gallery, or null. It is cleared once a
        /// drag starts or the pointer is released, so each press starts at most one drag.
        /// </summary>
        private Point? _videoDragOrigin;
        /// <summary>
        /// Set when a drag starts, so the click that ends the same gesture does not open the item.
        /// It is reset at the next press or by a background-priority post after the drag ends.
        /// </summary>
        private bool _suppressVideoClick;
        /// <summary>
        /// The press event that DoDragDropAsync needs to start the drag, kept from the tunnel press
        /// handler until release.
        /// </summary>
        private PointerPressedEventArgs? _videoDragPress;
        /// <summary>
        /// Gallery item under the press, found through its ListBoxItem; null when the press was not
        /// on an item.
        /// </summary>
        private GalleryItem? _videoDragItem;

        public GalleryView()
        {
            InitializeComponent();
            InitializeVideoDrag()
                ;
            // The whole view is the drop target: DragOver dims it and offers Copy, while DragLeave
            // and Drop restore full opacity.
            AddHandler<DragEventArgs>(DragDrop.DragOverEvent, DragOver);
            AddHandler(DragDrop.DropEvent, Drop);
            AddHandler<DragEventArgs>(DragDrop.DragLeaveEvent, DragLeave);


            //FALL BACK MECHANISM - FIX SCROLL BUG
            galleryItems.GetPropertyChangedObservable(ItemsControl.ItemCountProperty)
                .Subscribe(a => {
                // Only while an item is still importing, the list's ScrollViewer (current or first
                // assigned) is scrolled to the top, once only because of Take(1).
                if (galleryItems.Items.Cast<GalleryItem>().Any(x => x is not null && x.IsInProgress)) {
                    galleryItems.GetObservable(ListBox.ScrollProperty)
                        .OfType<ScrollViewer>()
                        .Take(1)
                        .Subscribe(sv => sv.ScrollToHome());
                }
            });

            // A press on the empty placeholder or on the media area runs the import command, but
            // only while the gallery has no items.
            emptyGallery.PointerPressed += PointerPresse;
            MediaContainer.PointerPressed += PointerPresse;
        }

        private void PointerPresse(object? sender, PointerPressedEventArgs e)
        {
            // A null ViewModel makes the comparison false, so nothing runs.
            if(App.ViewModel?.GalleryItems.Count == 0)
            {
                App.ViewModel?.Commands.ImportItemCommand.ExecuteAsync();
            }
        }

        private void DragOver(object? sender, DragEventArgs e)
        {
            // Every drag over the view is offered as a copy, whatever it carries.
            e.DragEffects = DragDropEffects.Copy;
            Opacity = 0.5;
        }

        private async Task Drop(object? sender, DragEventArgs e)
        {
            // Marked handled first so the drop stops here; opacity is restored even when nothing
            // is imported.
            e.Handled = true;
            Opacity = 1;

            // ALLOW IMPORT FROM OTHER SOURCES
            var items = e.DataTransfer.Items;
            if (items is not null)
            {
                var paths = new List<string>();
                try
                {
                    foreach (var item in items)
                    {
                        // Items that do not yield a storage file are skipped; each file handle is
                        // disposed at the end of its loop pass.
                        using var file = item?.TryGetFile() as IStorageFile;
                        if (file is null)
                            continue;

                        // The file goes through MacAppStoreFileAccess, and only a non-blank
                        // returned path is kept.
                        var resolved = await MacAppStoreFileAccess.KeepSelectedFileAsync(file);
                        if (!string.IsNullOrWhiteSpace(resolved))
                            paths.Add(resolved);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while resolving aborts the whole drop, so paths resolved before
                    // the failure are not imported either.
                    CxMessageBox.Show(ex.Message, Icon.Error);
                    return;
                }

                // Import runs once for the whole batch, e.g. three dropped videos give one Import
                // call with three paths; an empty list skips it.
                if (paths.Count > 0)
                    await App.ViewModel!._ImportHelper.Import(paths);
            }
        }

        private void DragLeave(object? sender, DragEventArgs e)
        {
            e.DragEffects = DragDropEffects.None;
            Opacity = 1;
        }

        private void GalleryItems_DoubleTapped(object sender, RoutedEventArgs e)
        {
            // Double taps whose source is the panel itself, not an item, are ignored.
            if (e.Source is WrapPanel)
                return;

            if (App.ViewModel?.SelectedGalleryItem is null)
                return;
            var videoFile = App.ViewModel.SelectedGalleryItem.VideoFilePath;
        }

        public async void OnDeleteItem(object sender, RoutedEventArgs e)
        {
            try
            {
                var selected = App.ViewModel?.SelectedGalleryItem;

                // An item still importing is only removed from the list and the running import
                // cancelled; none of the reset steps below run.
                if (selected is not null && selected.IsInProgress)
                {
                    App.ViewModel?.GalleryItems.Remove(selected);
                    App.ViewModel!._ImportHelper.Cancel();
                    return;
                }

                // Paths are matched ignoring case, e.g. C:\Videos\A.MP4 and c:\videos\a.mp4 count
                // as one item. With nothing selected the comparison is against null, no item
                // matches, and only the reset below runs.
                GalleryItem? toDelete = App.ViewModel?.GalleryItems.Where(x => x.VideoFilePath.ToLower() == selected?.VideoFilePath?.ToLower()).FirstOrDefault();

                //Remove the video item from the list of galleryItems
                if (toDelete is not null)
                {
                    var file_info = new FileInfo(selected!.VideoFilePath);
                    var fileinfowithoutext = file_info.Name.Remove(file_info.Name.LastIndexOf("."), file_info.Extension.Length);
                    // Project files under ResxDir are deleted before the item leaves the list. The
                    // open project then drops every media entry with the same ProjectId and the
                    // workspace is saved.
                    ProjectRepository.Delete(App.ViewModel!.ResxDir, toDelete);
                    App.ViewModel?.GalleryItems.Remove(toDelete);
                    if (App.ViewModel?.CurrentProject != null)
                    {
                        App.ViewModel.CurrentProject.MediaItems.RemoveAll(media => media.ProjectId == toDelete.ProjectId);
                        await App.ViewModel.SaveWorkspaceAsync(App.ViewModel.CurrentProject, true);
                    }
                }

                // The reset runs whether or not an item was deleted: position to zero on the UI
                // thread, close and reset the media, clear the canvas and its adorners, disable
                // play and clear the selection.
                App.ViewModel!.IsEmptyGallery = App.ViewModel?.GalleryItems.Count == 0;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    App.ViewModel!.MediaElement!.Position = TimeSpan.Zero;
                });
                await App.ViewModel.Commands.CloseCommand.ExecuteAsync();
                App.ViewModel.MediaElement!.Reset();

                //Remove the overlay
                var canvas = App.ViewModel.MainCanvas;
                var layer = AdornerLayer.GetAdornerLayer(canvas);
                canvas!.Children.Clear();
                layer?.Children.Clear();
                App.ViewModel.IsPlayEnabled = false;
                App.ViewModel.SelectedGalleryItem = null;
                // The timeline area is left with an empty ruler in place of the closed item's
                // timeline.
                AddRulerTemplate();
            }
            catch (Exception ex)
            {
                // A failure in any step above skips the remaining reset steps; the message is
                // logged and a generic error is shown.
                App.Log.Error(ex.Message);
                CxMessageBox.Show("Cannot delete the selected item", Icon.Error);
            }
        }

        public void OnExportItem(object sender, RoutedEventArgs e)
        {
            App.ViewModel?.DisplayExportWindow();
        }

        /// <summary>
        /// Puts a placeholder ruler spanning 120 seconds at 18 pixels per second into
        /// TimelineHolder, in place of whatever the holder held. Nothing is shown if the holder is
        /// not found.
        /// </summary>
        void AddRulerTemplate()
        {
            var timelineHolder = App.MainWindow?.FindControl<Panel>("TimelineHolder");
            var dock = new DockPanel{ VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };

            var ruler = new TimelineRulerControl
            {
                Height = 28,
                TotalDuration = TimeSpan.FromSeconds(120),
                PixelsPerSecond = 18
            };
            dock.Children.Add(ruler);

            // Add to timeline host (do NOT replace the Grid)
            if (timelineHolder is not null)
            {
                timelineHolder.Children.Clear();
                timelineHolder.Children.Add(dock);
            }
        }

        public void OnItemClick(object sender, RoutedEventArgs e)
        {
            // A drag gesture from a mouse press on a thumbnail should drag the
            // video, not open it as the selected project.
            if (_suppressVideoClick) return;
            // The GalleryItem comes from the enclosing ListBoxItem, not from the Button; a click
            // outside a ListBoxItem does nothing.
            var button = sender as Button;
            if (button.FindLogicalAncestorOfType<ListBoxItem>()?.DataContext is not GalleryItem ctx) return;

            OpenProject(ctx);
        }

        public async void OpenProject(GalleryItem ctx)
        {
            // An async void wrapper, so callers start the open without awaiting it.
            await OpenProjectAsync(ctx);
        }

        internal async Task OpenProjectAsync(GalleryItem ctx)
        {
            var window = App.MainWindow as MainWindow;
            if (window is null || ctx is null)
                return;

            // EndVideoSwitch gets the number returned by BeginVideoSwitch and runs even when the
            // open throws or returns early.
            var switchVersion = window.BeginVideoSwitch();
            try
            {
                await OpenVideoAsync(ctx);
            }
            finally
            {
                window.EndVideoSwitch(switchVersion);
            }
        }

        private async Task OpenVideoAsync(GalleryItem ctx)
        {
            var mediaElement = App.ViewModel?.MediaElement;
            if (mediaElement is null || ctx is null) return;

            // Taking a new number here makes any earlier open that is still awaiting see a
            // mismatch and stop. E.g. clicking item A, then B, leaves A's open holding 1 against a
            // counter of 2.
            var selectionVersion = ++_mediaSelectionVersion;
            // The project open at the start is captured, so a project switch during the awaits
            // also abandons the restore.
            var workspace = App.ViewModel!.CurrentProject;
            App.ViewModel.PrepareForMediaSelection();

            // A missing file shows an error before the selection changes, although
            // PrepareForMediaSelection has already run.
            if (!File.Exists(ctx?.VideoFilePath))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    CxMessageBox.Show("Error loading the selected video.", Icon.Error);
                });
                return;
            }


            App.ViewModel.SelectedGalleryItem = ctx;
            // The thumbnails task is captured before the media opens and awaited only after the
            // saved editor data.
            var thumbnailsReady = App.ViewModel.TimelineThumbnailsReady;

            var widgetPath = ProjectRepository.GetWidgetPath(App.ViewModel.ResxDir, ctx);
            var timelinePath = ProjectRepository.GetTimelinePath(App.ViewModel.ResxDir, ctx);
            // Widget configs and the timeline save are read on a worker thread while the media
            // opens. A timeline read error is returned as a value, to be reported after the media
            // loads. An error from ReadConfigFile faults the task instead and reaches the catch
            // below.
            var savedEditor = Task.Run(() =>
            {
                var configs = WidgetHelper.ReadConfigFile(widgetPath);
                try { return (configs, TimelineViewModel.ReadSaveModel(timelinePath), (Exception?)null); }
                catch (Exception ex) { return (configs, null!, ex); }
            });
            App.ViewModel.IsProjectHubVisible = false;
            // The predicate lets the open give up when the counter, the project or the selected
            // item has changed since this call began.
            var loaded = await App.ViewModel.Commands.OpenMediaPausedAsync(ctx!.EffectiveVideoFilePath,
                () => selectionVersion == _mediaSelectionVersion &&
                      App.ViewModel.CurrentProject == workspace &&
                      App.ViewModel.SelectedGalleryItem == ctx);
            // A newer selection owns the UI now, so even a failed load must not clear
            // SelectedGalleryItem.
            if (selectionVersion != _mediaSelectionVersion) return;
            if (!loaded)
            {
                App.ViewModel.SelectedGalleryItem = null;
                return;
            }
            try
            {
                // Both awaits can yield to another selection, so the number is checked again after
                // them.
                var (configs, savedTimeline, restoreError) = await savedEditor;
                await thumbnailsReady;
                if (selectionVersion != _mediaSelectionVersion) return;
                if (restoreError is not null) throw new InvalidDataException("Unable to load the saved timeline.", restoreError);
                RestoreMediaEditor(configs, savedTimeline);

                var activeTimeline = App.ViewModel.TL?.ViewModel;
                // When timeline time 0 maps to a source time after 0 (for example 5), a seek to
                // zero is requested.
                if (activeTimeline is not null && activeTimeline.TimeLineToSource(0) > 0)
                    await activeTimeline.RequestSeekAsync(TimeSpan.Zero);
                // Loaded priority makes the selection run after the layout that follows the
                // restore.
                await Dispatcher.UIThread.InvokeAsync(SelectRestoredMediaWidgets, DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                App.Log.Error("Could not restore the selected video's editor: " + ex);
                CxMessageBox.Show("The video loaded, but its editor settings could not be restored.", Icon.Error);
            }

            void RestoreMediaEditor(List<WidgetConfig> configs, TimelineSaveModel? savedTimeline)
            {
                if (!IsCurrentSelection()) return;

                // The disposable from DeferRestoreSaves is held until the function returns,
                // including the early return for zero widgets.
                using var _ = WidgetHelper.DeferRestoreSaves();
                var restoredWidgets = configs.Where(config => !config.IsDeleted).ToList();
                // Rebuild timeline + widgets for the selected gallery item
                var canvas = App.ViewModel.MainCanvas;
                var layer = AdornerLayer.GetAdornerLayer(canvas);
                // Both cut points are cleared before PlaybackEndTime is read. That end time then
                // becomes the item's duration in seconds, and a null end gives 0.
                mediaElement!.PlaybackEndTimeCut = TimeSpan.Zero;
                mediaElement.PlaybackStartdTimeCut = TimeSpan.Zero;
                App.ViewModel.PlaybackEndTime = (mediaElement.PlaybackEndTime ?? TimeSpan.Zero).TotalSeconds;
                ctx.DurationSeconds = App.ViewModel.PlaybackEndTime;
                App.ViewModel.SaveProjectAsync(ctx, true);
                App.ViewModel.Position = mediaElement.Position.TotalSeconds;
                (App.MainWindow as MainWindow)?.AttachResizeEvent();
                Panel? timelineHolder = App.MainWindow?.FindControl<Panel>("TimelineHolder");

                // The timeline is rebuilt only when the holder exists and the media reports an end
                // time. A fresh TimelineViewModel is made each time, while an existing Timeline
                // control is reused with the new Recording and DataContext.
                if (timelineHolder is not null && mediaElement.PlaybackEndTime is not null)
                {
                    var tl = timelineHolder.Children.OfType<Timeline>().FirstOrDefault();
                    var sourcePath = App.ViewModel.SelectedGalleryItem.VideoFilePath;
                    {
                        var vm = new TimelineViewModel
                        {
                            TimelineWidth = timelineHolder.Bounds.Width,
                            TotalDuration = mediaElement.PlaybackEndTime.Value,
                            VideoName = App.ViewModel.SelectedGalleryItem.Title,
                            SourcePath = sourcePath,
                            ProjectFilePath = timelinePath
                        };
                        vm.CreateItems();
                        // Saved state, when present, is applied after CreateItems and before
                        // thumbnails and highlights are loaded.
                        if (savedTimeline is not null) vm.LoadFromSaveModel(savedTimeline);
                        vm.LoadTimelineThumbnails(App.ViewModel.Timelines);
                        vm.LoadSmartHighlights(Telemetry.Instance.TelemetryData);
                        if (tl is null)
                        {
                            var newTl = new Timeline()
                            {
                                Name = "timeline",
                                Recording = ctx,
                                DataContext = vm,
                                Width = timelineHolder.Bounds.Width,
                            };
                            // The one-way binding keeps the width in step with the holder's bounds
                            // after the initial value set above.
                            newTl.Bind(Layoutable.WidthProperty, new Avalonia.Data.Binding
                            {
                                Source = timelineHolder, Path = "Bounds.Width", Mode = Avalonia.Data.BindingMode.OneWay
                            });
                            // Clearing removes whatever the holder held, such as the ruler dock
                            // from AddRulerTemplate, so the new Timeline is its only child.
                            timelineHolder.Children.Clear();
                            timelineHolder.Children.Add(newTl);
                            App.ViewModel.TL = newTl;
                        }
                        else
                        {
                            tl.Recording = ctx;
                            tl.DataContext = vm;
                        }
                    }
                }

                // Clear old overlays before restoring configs for this item
                canvas!.Children.Clear();
                layer?.Children.Clear();
                (App.MainWindow as MainWindow)?.SelectOverlay(null);
                (App.MainWindow as MainWindow)?.AddStabilizeButton();

                // Telemetry box: only when this recording has GPX telemetry
                var telemetry = Telemetry.Instance;
                // HasTelemetry and the origin are copied from the Telemetry instance onto the
                // selected item.
                if (telemetry is not null && App.ViewModel.SelectedGalleryItem is not null)
                {
                    App.ViewModel.SelectedGalleryItem.HasTelemetry = telemetry.HasTelemetry;
                    App.ViewModel.SelectedGalleryItem.TelemetryOrigin = telemetry.Origin;
                }

                // Widgets are per-video (cached unique widget list, gallery / saved
                // project) — NOT reused across videos
                App.ViewModel.WidgetConfigs = restoredWidgets;
                // The configs are bound to the timeline and the frame is refreshed even when there
                // are no widgets; then the list is cleared and no widget is created.
                App.ViewModel.TL?.ViewModel?.BindOverlayConfigs(restoredWidgets);
                mediaElement.RefreshVideoFrame();
                if (restoredWidgets.Count == 0)
                {
                    App.ViewModel.WidgetConfigs.Clear();
                    return;
                }

                App.ViewModel.WidgetConfigs = restoredWidgets;

                // rescaling width and height
                double originalWidth = mediaElement.OriginalWidth > 0 ? mediaElement.OriginalWidth : mediaElement.NaturalVideoWidth;
                double originalHeight = mediaElement.OriginalHeight > 0 ? mediaElement.OriginalHeight : mediaElement.NaturalVideoHeight;

                for (int i = 0; i < restoredWidgets.Count; i++)
                {
                    // Each widget's reference frame is letterboxed into the element: scale is the
                    // smaller of the two ratios and the leftover space is split into offsets. E.g.
                    // a 1920x1080 reference in a 960x600 element gives scale 0.5, a picture 540
                    // high and a top offset of 30.
                    double referenceWidth = restoredWidgets[i].CanvasReferenceWidth ?? originalWidth;
                    double referenceHeight = restoredWidgets[i].CanvasReferenceHeight ?? originalHeight;
                    double scale = Math.Min(mediaElement.Bounds.Width / referenceWidth, mediaElement.Bounds.Height / referenceHeight);
                    double leftOffset = (mediaElement.Bounds.Width - (referenceWidth * scale)) / 2.0;
                    double topOffset = (mediaElement.Bounds.Height - (referenceHeight * scale)) / 2.0;
                    ObservableCollection<Property> props = new();
                    // reassigning values back to the widget
                    for (int j = 0; j < restoredWidgets[i].PropName.Count; j++)
                    {
                        string value = string.Empty;
                        // First two are size
                        if (j <= 1)
                        {
                            // Size values are divided by the saved Rate and multiplied by the new
                            // scale, e.g. 200 at rate 2 and scale 0.5 gives 50. Other values are
                            // copied as text, and Parse and ToString use the current culture.
                            value = (double.Parse(restoredWidgets[i].PropValue[j]) / restoredWidgets[i].Rate * scale).ToString();
                        }
                        else
                        {
                            value = restoredWidgets[i].PropValue[j];
                        }

                        props.Add(new Property { Name = restoredWidgets[i].PropName[j], Value = value });
                    }

                    // Recreate it
                    var widget = new WidgetView()
                    {
                        ID = i,
                        Type = restoredWidgets[i].Type,
                        Props = props,
                    };

                    // Positioning
                    var canvasBounds = canvas!.Bounds;
                    // X and Y are percentages of the scaled reference frame, e.g. X 50 with a 1920
                    // reference at scale 0.5 lands 480 pixels right of the left offset. Positions
                    // left of or above the canvas origin are clamped to it.
                    var widgetLeft = leftOffset + ((restoredWidgets[i].X * referenceWidth * scale) / 100d);
                    var widgetTop = topOffset + ((restoredWidgets[i].Y * referenceHeight * scale) / 100d);

                    if (widgetLeft < canvasBounds.X) widgetLeft = canvasBounds.X;
                    if (widgetTop < canvasBounds.Y) widgetTop = canvasBounds.Y;
                    Canvas.SetTop(widget, widgetTop);
                    Canvas.SetLeft(widget, widgetLeft);
                    widget.SetRotation(restoredWidgets[i].Rotation);

                    widget.IsVisible = !restoredWidgets[i].IsDeleted;
                    canvas.Children.Add(widget);
                    // Its frame and handles come once its widget is built, so that a click on it selects it.
                    widget.PanelCreated += (_, _) => (App.MainWindow as MainWindow)?.EnsureTimedWidgetAdorner(widget, true);

                }
            }

            void SelectRestoredMediaWidgets()
            {
                if (!IsCurrentSelection()) return;

                using var _ = WidgetHelper.DeferRestoreSaves();
                WidgetHelper.RefreshTimedWidgets();

                // Only the widget that is actually active right now is selectable - the
                // rest of the stack shells start hidden and become live as time passes.
                var playhead = App.ViewModel.TL?.ViewModel?.Playhead.TotalSeconds ?? 0;
                // Picks the last widget on the canvas whose config is visible at the playhead,
                // finding each config by the widget's ID (its index in the restored list). If none
                // qualifies, SelectOverlay gets null.
                var lastWidget = App.ViewModel.MainCanvas!.Children.OfType<WidgetView>()
                    .LastOrDefault(panel => panel.widget != null &&
                                            App.ViewModel.WidgetConfigs[panel.ID].IsVisibleAt(playhead));
                if (App.MainWindow is MainWindow restoredWindow)
                    restoredWindow.SelectOverlay(lastWidget);

                // The configs are saved, with false as second argument, only when the list is not
                // empty.
                if (App.ViewModel.WidgetConfigs.Count > 0)
                    WidgetHelper.ConfigSave(App.ViewModel.WidgetConfigs, false);
            }

            // Same three conditions as the predicate given to OpenMediaPausedAsync, checked again
            // before each UI step.
            bool IsCurrentSelection() => selectionVersion == _mediaSelectionVersion &&
                                          App.ViewModel.CurrentProject == workspace &&
                                          App.ViewModel.SelectedGalleryItem == ctx;
        }

        void InitializeVideoDrag()
        {
            // With handledEventsToo set to true, these handlers run even when the item Button has
            // already marked the pointer event handled.
            galleryItems.AddHandler(InputElement.PointerPressedEvent, OnVideoPointerPressed,
                Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
            galleryItems.AddHandler(InputElement.PointerMovedEvent, OnVideoPointerMoved,
                Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
            galleryItems.AddHandler(InputElement.PointerReleasedEvent, OnVideoPointerReleased,
                Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        }

        void OnVideoPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Each press starts clean, lifting any drag suppression left over from an earlier
            // gesture.
            _suppressVideoClick = false;
            _videoDragPress = e;
            // The item comes from the pressed element's ListBoxItem: over the thumbnail the source
            // is the Button's empty content presenter, whose DataContext is null.
            _videoDragItem = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext as GalleryItem;
            // Only a left-button press records an origin; with other buttons it stays null, so no
            // move can start a drag.
            _videoDragOrigin = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
                ? e.GetPosition(this)
                : null;
        }

        async void OnVideoPointerMoved(object? sender, PointerEventArgs e)
        {
            var position = e.GetPosition(this);
            // A drag needs the left button held, a move of at least 8 pixels summed over both
            // axes, and an item that is not importing or missing and whose file exists. E.g. 5
            // right and 3 down is enough, but 4 and 3 is not.
            if (_videoDragOrigin is not Point origin ||
                !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed ||
                Math.Abs(position.X - origin.X) + Math.Abs(position.Y - origin.Y) < 8 ||
                _videoDragPress is not { } pressEvent ||
                _videoDragItem is not { IsInProgress: false, IsMissing: false } item ||
                string.IsNullOrWhiteSpace(item.VideoFilePath) ||
                !File.Exists(item.VideoFilePath))
            {
                return;
            }

            // The origin is cleared before the await, so moves during the drag cannot start a
            // second one.
            _videoDragOrigin = null;
            _suppressVideoClick = true;
            e.Handled = true;
            var transfer = new DataTransfer();
            // The data carries only the item's ProjectId under VideoDragFormat, not the file.
            transfer.Add(DataTransferItem.Create(VideoDragFormat, item.ProjectId));
            try
            {
                await DragDrop.DoDragDropAsync(pressEvent, transfer, DragDropEffects.Copy);
            }
            catch (Exception ex)
            {
                App.Log.Error("Could not drag the gallery video: " + ex);
            }
            finally
            {
                // The flag is cleared at background priority, so the click raised by the same
                // gesture still sees it set.
                Dispatcher.UIThread.Post(() => _suppressVideoClick = false, DispatcherPriority.Background);
            }
        }

        void OnVideoPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Release ends the gesture: the stored press, origin and item are dropped, so no later
            // move can start a drag.
            _videoDragOrigin = null;
            _videoDragPress = null;
            _videoDragItem = null;
        }
    }
}
