/*
 * Implements the gallery panel's code-behind: it imports dropped or picked media, deletes gallery
 * items, and opens a selected item into the editor. Opening a media item loads it paused, then
 * rebuilds the timeline from its saved file. It then re-creates the item's saved widget overlays
 * on the main canvas, scaled to the displayed video. A version counter guards each opening, so a
 * slower earlier open stops applying its results once a later selection has started. Most state
 * lives on the shared App.ViewModel, which every handler reads and changes directly.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Alvilix.Metrics;
using Alvilix.ME;
using Alvilix.Models;
using MsBox.Avalonia.Enums;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Threading.Tasks;
using log4net;
using JalneTro.Classes;
using JalneTro.Controls;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.ViewModels;
using Avalonia.Threading;

namespace JalneTro.Views;

public partial class GalleryView : UserControl
{
    /// <summary>
    /// Incremented by each OpenProject call; an opening whose captured value no longer matches has
    /// been superseded by a later one.
    /// </summary>
    private long _mediaSelectionVersion;

    public GalleryView()
    {
        InitializeComponent();
        this.AddHandler(DragDrop.DragOverEvent, DragOver);
        this.AddHandler(DragDrop.DropEvent, Drop);
        this.AddHandler(DragDrop.DragLeaveEvent, DragLeave);
        // Whenever the item count changes and any item is still importing, the list scrolls to the
        // top; Take(1) makes each scroll subscription fire once and then end.
        galleryItems.GetPropertyChangedObservable(ItemsControl.ItemCountProperty).Subscribe((a) => {
            if (galleryItems.Items.Cast<GalleryItem>().Any(x => x != null && x.IsInProgress))
            {
                galleryItems.GetObservable(ListBox.ScrollProperty)
                .OfType<ScrollViewer>()
                .Take(1)
                .Subscribe(sv => sv.ScrollToHome());
            }
        });
        // Clicking the empty-gallery area or the media container acts as an import button, but
        // only while the gallery has no items.
        emptyGallery.PointerPressed += PointerPresse;
        MediaContainer.PointerPressed += PointerPresse;
    }
    private void PointerPresse(object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (App.ViewModel?.GalleryItems.Count == 0)
        {
            App.ViewModel?.Commands.ImportItemCommand.ExecuteAsync();
        }
    }
    private void DragOver(object sender, DragEventArgs e)
    {
        // Offers a copy and dims the whole view as drop feedback; Drop and DragLeave restore full
        // opacity.
        e.DragEffects = DragDropEffects.Copy;
        this.Opacity = 0.5;
    }

    private async Task Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        this.Opacity = 1;

        // Collects the local paths of every dropped entry that resolves to a file; entries that
        // are null or not files are skipped.
        if (e.DataTransfer.Items is { } items)
        {
            var paths = new List<string>();

            foreach (var item in items)
            {
                if (item == null) continue;

                // The storage item is disposed at the end of each iteration, after its path has
                // been read.
                using var storageItem = item.TryGetFile();

                if (storageItem != null)
                {
                    paths.Add(storageItem.Path.LocalPath);
                }
            }

            // The import helper is called only when at least one file path was found, once for the
            // whole batch.
            if (paths.Count > 0)
            {
                await App.ViewModel._ImportHelper.Import(paths);
            }
        }
    }

    private void DragLeave(object sender, DragEventArgs e)
    {
        e.DragEffects = DragDropEffects.None;
        this.Opacity = 1;
    }

    private void GalleryItems_DoubleTapped(object sender, RoutedEventArgs e)
    {
        // A double tap on the panel background, not on an item, is ignored.
        if (e.Source is WrapPanel)
        {
            return;
        }
        if (App.ViewModel?.SelectedGalleryItem is null)
        {
            return;
        }

        var filePath = App.ViewModel.SelectedGalleryItem.VideoFilePath;
        var mediaElement = App.ViewModel?.MediaElement;
    }

    public async void OnDeleteItem(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = App.ViewModel?.SelectedGalleryItem;
            // An item still importing is only removed from the list and its import cancelled;
            // nothing is deleted from disk.
            if (selected.IsInProgress)
            {
                App.ViewModel?.GalleryItems.Remove(selected);
                App.ViewModel._ImportHelper.Cancel();
                return;
            }

            // Finds the gallery entry whose video path matches the selection, ignoring case.
            var toDelete = App.ViewModel?.GalleryItems.Where(x => x.VideoFilePath.ToLower() == selected?.VideoFilePath?.ToLower()).FirstOrDefault();
            if (toDelete != null)
            {
                var fInfo = new FileInfo(selected.VideoFilePath);
                var title = fInfo.Name.Remove(fInfo.Name.LastIndexOf("."), fInfo.Extension.Length);

                // Deletes the stored project first, then removes it from the list and drops every
                // media entry in the current workspace that shares its ProjectId before saving the
                // workspace.
                ProjectRepository.Delete(App.ViewModel.ResxDir, toDelete);

                App.ViewModel?.GalleryItems.Remove(toDelete);
          
                if (App.ViewModel?.CurrentProject is not null)
                {
                    App.ViewModel.CurrentProject.MediaItems.RemoveAll(media => media.ProjectId == toDelete.ProjectId);
                    await App.ViewModel.SaveWorkspaceAsync(App.ViewModel.CurrentProject);
                }

                App.ViewModel.IsEmptyGallery = App.ViewModel?.GalleryItems.Count == 0;

                // The player position is rewound on the UI thread before the media is closed and
                // reset.
                await Dispatcher.UIThread.InvokeAsync(() =>{
                    App.ViewModel.MediaElement.Position = TimeSpan.Zero;
                });

                await App.ViewModel.Commands.CloseCommand.ExecuteAsync();
                App.ViewModel.MediaElement.Reset();
                var mainCanvas = App.ViewModel.MainCanvas;
                var adornerLayer = AdornerLayer.GetAdornerLayer(mainCanvas);
                // Clears the widgets and their adorners so no overlay from the deleted item stays
                // on the canvas.
                mainCanvas.Children.Clear();
                adornerLayer?.Children.Clear();

                App.ViewModel.IsPlayEnabled = false;
                App.ViewModel.SelectedGalleryItem = null;

                // Leaves an empty placeholder ruler in the timeline area in place of the deleted
                // item's timeline.
                AddRulerTemplate();
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged with its message only, and the user sees a generic error box.
            App.Log.Error(ex.Message);
            CxMessageBox.Show("Cannot delete the selected item", Icon.Error);
        }
    }

    public void OnExportItem(object sender, RoutedEventArgs e)
    {
        App.ViewModel?.DisplayExportWindow();
    }

    private void AddRulerTemplate()
    {
        // The placeholder ruler covers 120 seconds at 18 pixels per second, and the timeline
        // holder is replaced only when it can be found.
        var holder = App.MainWindow?.FindControl<Panel>("TimelineHolder");

        var stack = new DockPanel { VerticalAlignment = VerticalAlignment.Top };
        var ruler = new TimelineRulerControl { Height = 28, TotalDuration = TimeSpan.FromSeconds(120), PixelsPerSecond = 18 };
        stack.Children.Add(ruler);
        if (holder != null)
        {
            holder.Children.Clear();
            holder.Children.Add(stack);
        }
    }

    private void AddAddorner(Control control, Canvas canvas)
    {
        var adornerLayer = AdornerLayer.GetAdornerLayer(canvas);
        // Without an adorner layer on the canvas, the control gets no adorner and the method does
        // nothing.
        if (adornerLayer == null)
        {
            return;
        }

        var adorner = new Adorner
        {
            [AdornerLayer.AdornedElementProperty] = canvas,
            IsHitTestVisible = true,
            ClipToBounds = false,
            Control = control
        };
        ((ISetLogicalParent)adorner).SetParent(canvas);
        adornerLayer.Children.Add(adorner);
    }

    public void OnItemClick(object sender, RoutedEventArgs e)
    {
        // Resolves the clicked item from the enclosing list item's data context; a context that is
        // not a GalleryItem passes null, and OpenProject ignores null.
        var galItemDC = ((sender as Button)?.FindLogicalAncestorOfType<ListBoxItem>())?.DataContext;
        var item = galItemDC as GalleryItem;
        OpenProject(item);
    }

    public async void OpenProject(GalleryItem ctx)
    {
        var mediaElement = App.ViewModel?.MediaElement;
        if (mediaElement == null || ctx == null)
        {
            return;
        }

        // The version and workspace are captured before any await, so IsCurrentSelection can tell
        // whether another opening, a workspace change or a new selection has happened since.
        var selectionVersion = ++_mediaSelectionVersion;
        var workspace = App.ViewModel.CurrentProject;
        App.ViewModel.PrepareForMediaSelection();

        bool IsCurrentSelection() =>
            selectionVersion == _mediaSelectionVersion &&
            App.ViewModel.CurrentProject == workspace &&
            App.ViewModel.SelectedGalleryItem == ctx;

        // A missing file shows an error and returns, but the version is already bumped, so any
        // earlier opening still in flight becomes stale.
        if (System.IO.File.Exists(ctx?.VideoFilePath) == false)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                CxMessageBox.Show("Error loading the selected video.", Icon.Error);
            });

            return;
        }

        App.ViewModel.SelectedGalleryItem = ctx;
        App.ViewModel.IsProjectHubVisible = false;

        // The check is passed in so the open command can stop early, and it is checked again after
        // the await.
        bool opened = await App.ViewModel.Commands.OpenMediaPausedAsync(ctx.VideoFilePath, IsCurrentSelection);
        if (!IsCurrentSelection()) return;

        if (!opened)
        {
            // A failed open clears the selection that was set just above.
            App.ViewModel.SelectedGalleryItem = null;
            return;
        }

        try
        {
            // Loads the widget configs stored for the opened media's path, keeping only entries
            // not marked deleted.
            List<WidgetConfig> item_list = WidgetHelper.GetConfig(mediaElement.Source.LocalPath).Where(x => x.IsDeleted == false).ToList();
            var mainCanvas = App.ViewModel.MainCanvas;
            var adornerLayer = AdornerLayer.GetAdornerLayer(mainCanvas);

            // Start and end cut points are reset to zero for the newly opened media.
            mediaElement.PlaybackEndTimeCut = TimeSpan.Zero;
            mediaElement.PlaybackStartdTimeCut = TimeSpan.Zero;

            // The duration in seconds, or 0 when unknown, is stored both on the view model and on
            // the gallery item before the item is saved.
            App.ViewModel.PlaybackEndTime = mediaElement.PlaybackEndTime?.TotalSeconds ?? 0;
            ctx.DurationSeconds = App.ViewModel.PlaybackEndTime;

            App.ViewModel.SaveProjectAsync(ctx, true);

            App.ViewModel.Position = mediaElement.Position.TotalSeconds;

            (App.MainWindow as MainWindow)?.AttachResizeEvent();

            var holder = App.MainWindow?.FindControl<Panel>("TimelineHolder");
            if (holder != null)
            {
                // The timeline is rebuilt only when the holder exists and the media reports a
                // duration.
                if (mediaElement.PlaybackEndTime != null)
                {
                    holder.Children.Clear();

                    //timeline stuff
                    var tl = holder.Children.FirstOrDefault() as Timeline;
                    var localProject = App.ViewModel.SelectedGalleryItem.VideoFilePath;
                    var localProjectTimeline = ProjectRepository.GetTimelinePath(App.ViewModel.ResxDir, App.ViewModel.SelectedGalleryItem);

                    // The timeline file's folder is created first so the timeline view model can
                    // load from it and save to it.
                    Directory.CreateDirectory(Path.GetDirectoryName(localProjectTimeline));

                    var vm = new TimelineViewModel
                    {
                        TimelineWidth = holder.Bounds.Width,
                        TotalDuration = mediaElement.PlaybackEndTime.Value,
                        VideoName = App.ViewModel.SelectedGalleryItem.Title,
                        ProjectFilePath = localProjectTimeline
                    };

                    // Items are created before the saved timeline is loaded, then thumbnails and
                    // telemetry highlights are added on top.
                    vm.CreateItems();
                    vm.LoadFromFile(localProjectTimeline);

                    vm.LoadTimelineThumbnails(App.ViewModel.Timelines);
                    vm.LoadSmartHighlights(Telemetry.Instance.TelemetryData);

                    if (tl == null)
                    {
                        var timeline = new Timeline { Name = "timeline", DataContext = vm, Width = holder.Bounds.Width };
                        // The timeline's width follows the holder's width one way, so it tracks
                        // window resizes.
                        timeline.Bind(WidthProperty, new Avalonia.Data.Binding
                        {
                            Source = holder,
                            Path = "Bounds.Width",
                            Mode = Avalonia.Data.BindingMode.OneWay
                        });

                        holder.Children.Add(timeline);
                        App.ViewModel.TL = timeline;
                    }
                    else
                    {
                        tl.DataContext = vm;
                    }
                }
            }


            //clear all canvas guidelines
            //clear all widgets
            mainCanvas.Children.Clear();
            adornerLayer?.Children.Clear();

            App.ViewModel.WidgetProps.ResetWidgetProps();

            var tmetry = Telemetry.Instance;
            if (tmetry is not null && App.ViewModel.SelectedGalleryItem is not null)
            {
                App.ViewModel.SelectedGalleryItem.HasTelemetry = tmetry.HasTelemetry;
                App.ViewModel.SelectedGalleryItem.TelemetryOrigin = tmetry.Origin;
            }

            // With no saved widgets, the configs are cleared and the method ends with the canvas
            // already empty.
            if (item_list.Count == 0)
            {
                App.ViewModel.WidgetConfigs.Clear();
                return;
            }

            App.ViewModel.WidgetConfigs = item_list;

            // The recorded original size is preferred; the decoder's natural size is used when it
            // is zero or less.
            var vw = mediaElement.OriginalWidth > 0 ? mediaElement.OriginalWidth : mediaElement.NaturalVideoWidth;
            var vh = mediaElement.OriginalHeight > 0 ? mediaElement.OriginalHeight : mediaElement.NaturalVideoHeight;
            // Fits the video inside the player while keeping its aspect ratio: for a 1000x540
            // player and 1920x1080 video, scale is min(0.52, 0.5) = 0.5, so offsetX = (1000 - 960)
            // / 2 = 20 and offsetY = 0.
            var scale = Math.Min(mediaElement.Bounds.Width / vw, mediaElement.Bounds.Height / vh);
            var offsetX = (mediaElement.Bounds.Width - vw * scale) / 2; // Horizontal offset for centering
            var offsetY = (mediaElement.Bounds.Height - vh * scale) / 2; // Vertical offset for centering

            for (int i = 0; i < item_list.Count; i++)
            {
                ObservableCollection<Property> properties = new ObservableCollection<Property>();

                for (int z = 0; z < item_list[i].PropName.Count; z++)
                {
                    string value = string.Empty;
                    // Only the first two property values are rescaled, divided by the config's
                    // Rate and multiplied by the display scale: "200" with Rate 2 and scale 0.5
                    // becomes "50". The rest are copied as they are.
                    if (z <= 1)
                    {
                        value = ((double.Parse(item_list[i].PropValue[z]) / item_list[i].Rate) * scale).ToString();
                    }
                    else
                    {
                        value = item_list[i].PropValue[z];
                    }

                    properties.Add(new Property
                    {
                        Name = item_list[i].PropName[z],
                        Value = value
                    });
                }

                // Each widget's ID is its index in the filtered config list.
                WidgetView? panel = new WidgetView
                {
                    ID = i,
                    Type = item_list[i].Type,
                    Props = properties,
                };
                // The adorner is attached only once the panel raises PanelCreated, not when the
                // panel is added.
                panel.PanelCreated += (object? o, EventArgs e) =>  AddAddorner(panel, mainCanvas);

                //adjust location based on scaling
                panel.SetProps(App.ViewModel.WidgetProps);
                mainCanvas.Children.Add(panel);
                var canvasSize = mainCanvas.Bounds;
                // X and Y are percentages of the video frame: X = 25 with vw 1920, scale 0.5 and
                // offsetX 20 gives 20 + 240 = 260.
                var x = offsetX + item_list[i].X * vw * scale / 100;
                var y = offsetY + item_list[i].Y * vh * scale / 100;

                // The computed position is never placed before the canvas bounds' own origin.
                if (x < canvasSize.X)
                {
                    x = canvasSize.X;
                }
              
                if (y < canvasSize.Y)
                {
                    y = canvasSize.Y;
                }

                Canvas.SetTop(panel, y);
                Canvas.SetLeft(panel, x);
            }

            App.ViewModel.HasSelectedOverlay = item_list.Count > 0;
        }
        catch (Exception ex)
        {
            // Failures after the media has opened are logged with the full exception, and the
            // video stays loaded.
            App.Log.Error($"Could not restore the selected video's editor: {ex}");
            CxMessageBox.Show("The video loaded, but its editor settings could not be restored.", Icon.Error);
        }
    }
}
