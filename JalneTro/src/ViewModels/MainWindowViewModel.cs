/*
 * Backs the main window: the project library, the open workspace's media gallery, the overlay
 * catalog, the export list and timeline preview playback. The library and catalog loads each run
 * once on a background thread through a cached task and then fill observable collections.
 * Selecting a gallery item raises an event and starts a cancellable thumbnail load whose results
 * are applied only if that item is still selected. Timeline playback maps the timeline playhead to
 * source time. A context version counter and a marker for an in-flight move keep async seeks and
 * plays from acting after the media or timeline has changed. Saves go through ProjectRepository
 * under the user cache directory.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Alvilix.ME;
using Alvilix.ME.Common;
using JalneTro.Classes;
using JalneTro.Factories;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.Updates;
using JalneTro.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalneTro.ViewModels;

/// <summary>
/// Other code reaches the shared instance through App.ViewModel. Several bool properties here are
/// computed, and their setters ignore the value and only raise a change notification so bindings
/// read the value again.
/// </summary>
public class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The constructor hooks each added item's PropertyChanged so that IsExporting is re-announced
    /// as exports progress.
    /// </summary>
    public ObservableCollection<ExportModel> ExportingFiles = [];
    private GalleryItem selectedItem;
    private TimeSpan positionTime = TimeSpan.Zero;
    private MediaElement mediaElement;
    private double playbackProgress;
    private double position;
    private double positionStep;
    /// <summary>
    /// Seconds, as PlaybackEndTimeText passes this value to Backend.FormatTime when no timeline
    /// content end applies.
    /// </summary>
    private double playbackStartTime = 0.05;
    private double playbackEndTime = 0.1;
    private bool seekBarVisible;
    private bool isGalleryPlayVisible = true;
    private bool isPlaying;
    private ImportHelper _importHelper;
    private bool isGalleryPauseVisible;
    private TaskbarItemProgressState playbackProgressState;
    private string CacheDir => UserData.Cache;
    /// <summary>
    /// Holds the background load of the bundled widget and sticker catalog.
    /// </summary>
    private Task _catalogLoad;
    /// <summary>
    /// Raised once per thumbnail load; a load whose captured value no longer matches has been
    /// superseded by a later selection and discards its results.
    /// </summary>
    private int _timelineLoadGeneration;
    /// <summary>
    /// Source of the newest thumbnail load, swapped atomically so that starting a load cancels the
    /// one before it.
    /// </summary>
    private CancellationTokenSource _timelineLoadCancellation;
    /// <summary>
    /// Starts completed so code that awaits it before any selection does not block.
    /// </summary>
    internal Task TimelineThumbnailsReady { get; private set; } = Task.CompletedTask;
    private int _projectSortIndex;
    /// <summary>
    /// Makes repeated view requests share one library read and one shelf replacement.
    /// </summary>
    private Task _libraryLoad;
    /// <summary>
    /// While true, the Projects change handler skips its per-item refresh so a bulk add rebuilds
    /// VisibleProjects only once.
    /// </summary>
    private bool _loadingProjectList;
    private Timeline _tl;
    private bool _hasSelectedOverlay;

    /// <summary>
    /// Both time texts read from the timeline, so assigning a timeline re-announces them.
    /// </summary>
    public Timeline TL
    {
        get => _tl;
        set
        {
            _tl = value;
            RefreshPreviewTime();
        }
    }

    public event PropertyChangedEventHandler EndTimeChanged;

    protected virtual void OnPlaybackEndTimeChanged()
    {
        EndTimeChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlaybackEndTime)));
    }

    /// <summary>
    /// True while any export has the InProgress status.
    /// </summary>
    public bool IsExporting
    {
        get => ExportingFiles.Any(x => x.Status == ExportStatus.InProgress);
        set => NotifyPropertyChanged(nameof(IsExporting));
    }

    public Canvas MainCanvas { get; set; }

    public WidgetProperties WidgetProps { get; set; }

    public Grid OpacityGrid { get; set; }
    public string ResxDir => CacheDir;
    public string WidgetsDir => "./Widgets";

    public bool IsModalOpen { get; set; }

    /// <summary>
    /// Null clears the selection and disables play. A non-null item still being recorded is ignored
    /// entirely: the old selection stays and nothing is raised. Any other item is stored,
    /// announced, raised through GalleryItemSelected, and then its thumbnails start loading.
    /// </summary>
    public GalleryItem SelectedGalleryItem
    {
        get => selectedItem;

        set
        {
            if (value == null)
            {
                selectedItem = value;
                NotifyPropertyChanged(nameof(SelectedGalleryItem));
                IsPlayEnabled = value != null;
            }
            else
            {
                if (value.IsInProgress)
                    return;

                selectedItem = value;
                NotifyPropertyChanged(nameof(SelectedGalleryItem));
                OnGalleryItemSelected(selectedItem);
                IsPlayEnabled = value != null;
                // Kept so callers can await the thumbnails of this selection.
                TimelineThumbnailsReady = LoadTimelineThumbnailsAsync(
                    selectedItem.VideoFilePath);
            }
        }
    }

    /// <summary>
    /// Loads timeline thumbnails off the UI thread and hands them to Timelines and, if it shows the
    /// same recording, to the timeline view. Images that are not handed over are disposed.
    /// </summary>
    private async Task LoadTimelineThumbnailsAsync(string videoFilePath)
    {
        // Bumping the generation and cancelling the previous source happen on the calling thread
        // before any await, so the newest selection always wins.
        var generation = ++_timelineLoadGeneration;
        var cancellation = new CancellationTokenSource();
        Interlocked.Exchange(ref _timelineLoadCancellation,
            cancellation)?.Cancel();
        // Resolved before Task.Run so that the background work gets an absolute path.
        var resourceDirectory = Path.GetFullPath(ResxDir);
        List<TimelineItem> thumbnails = null;
        try
        {
            thumbnails = await Task.Run(
                () => Backend.LoadTimeline(videoFilePath,
                    resourceDirectory,
                    cancellation.Token),
                cancellation.Token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A newer load was started, or the selection moved to another file, while this
                // load ran, so its images belong to no one and are released here.
                if (generation != _timelineLoadGeneration ||
                    selectedItem?.VideoFilePath != videoFilePath)
                {
                    foreach (var item in thumbnails)
                        item.Img?.Dispose();
                    thumbnails = null;
                    return;
                }
                Timelines.Clear();
                foreach (var item in thumbnails)
                    Timelines.Add(item);
                // The timeline view gets the images only if it is showing this recording.
                if (TL?.Recording == selectedItem)
                    TL?.ViewModel?.LoadTimelineThumbnails(thumbnails);
                // From here on Timelines owns the images; clearing the local keeps the catch
                // blocks from disposing images that are now in use.
                thumbnails = null;
            });
        }
        catch (OperationCanceledException)
        {
            // Disposes images that were received but not yet handed over; if cancellation came
            // from Task.Run itself, nothing was received.
            if (thumbnails != null)
                foreach (var item in thumbnails)
                    item.Img?.Dispose();
        }
        catch (Exception exception)
        {
            if (thumbnails != null)
                foreach (var item in thumbnails)
                    item.Img?.Dispose();
            App.Log.Error("Unable to load timeline thumbnails.", exception);
        }
        finally
        {
            // Clears the shared field only if it still holds this load's source, so a newer load's
            // source is left in place.
            Interlocked.CompareExchange(ref _timelineLoadCancellation, null,
                cancellation);
            cancellation.Dispose();
        }
    }

    public event EventHandler<GalleryItemSelectedEventArgs> GalleryItemSelected;

    private void OnGalleryItemSelected(GalleryItem item)
    {
        GalleryItemSelected?.Invoke(this,
            new GalleryItemSelectedEventArgs(item));
    }

    private JalneTroWorkspace _currentProject;
    public JalneTroWorkspace CurrentProject
    {
        get => _currentProject;
        private set => SetProperty(ref _currentProject, value);
    }

    /// <summary>
    /// Counts Projects, not VisibleProjects, so a search that matches nothing still reports a
    /// non-empty list.
    /// </summary>
    public bool IsProjectListEmpty => Projects.Count == 0;

    /// <summary>
    /// Widget cards first, then sticker cards.
    /// </summary>
    internal IEnumerable<WidgetItem> Widgets => WidgetCards.Concat(StickerCards);

    public ObservableCollection<GalleryItem> GalleryItems { get; } = [];

    public ObservableCollection<JalneTroWorkspace> Projects { get; } = [];
    public ObservableCollection<JalneTroWorkspace> VisibleProjects { get; } = [];

    public ObservableCollection<WidgetItem> WidgetCards { get; } = [];

    public ObservableCollection<WidgetItem> StickerCards { get; } = [];

    public ObservableCollection<TimelineItem> Timelines { get; } = [];

    public AppCommands Commands { get; } = new();

    public List<Alvilix.Models.WidgetConfig> WidgetConfigs { get; set; } = [];

    private bool _isProjectHubVisible = true;
    public bool IsProjectHubVisible
    {
        get => _isProjectHubVisible;
        set => SetProperty(ref _isProjectHubVisible, value);
    }

    private string _projectSearchText = string.Empty;
    public string ProjectSearchText
    {
        get => _projectSearchText;
        set
        {
            if (SetProperty(ref _projectSearchText, value))
                RefreshVisibleProjects();
        }
    }

    /// <summary>
    /// 1 sorts by title, 2 by creation time newest first, and any other value by modification time
    /// newest first.
    /// </summary>
    public int ProjectSortIndex
    {
        get => _projectSortIndex;
        set
        {
            if (SetProperty(ref _projectSortIndex, value))
                RefreshVisibleProjects();
        }
    }

    public MainWindowViewModel()
    {
        // The designer previewer gets an instance with no handlers.
        if (!Avalonia.Controls.Design.IsDesignMode)
        {
            // Loading the project list adds many items at once;
            // the visible list is rebuilt once after that load.
            Projects.CollectionChanged += (_, _) =>
            {
                if (!_loadingProjectList)
                    RefreshVisibleProjects();
            };
            ExportingFiles.CollectionChanged += ExportingFiles_CollectionChanged;
        }
    }

    /// <summary>
    /// Moves the progress handler from removed export items to added ones, then re-announces
    /// IsExporting.
    /// </summary>
    private void ExportingFiles_CollectionChanged(object sender,
        NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (ExportModel item in e.OldItems)
                item.PropertyChanged -= ExportItem_PropertyChanged;

        if (e.NewItems is not null)
            foreach (ExportModel item in e.NewItems)
                item.PropertyChanged += ExportItem_PropertyChanged;

        NotifyPropertyChanged(nameof(IsExporting));
    }

    private void ExportItem_PropertyChanged(object sender,
        PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ExportModel.IsInProgress))
            NotifyPropertyChanged(nameof(IsExporting));
    }

    /// <summary>
    /// Pauses playback and shows the export dialog modally over the dimmed OpacityGrid; IsModalOpen
    /// is true while it is shown.
    /// </summary>
    public async void DisplayExportWindow()
    {
        // Exporting the media that is still being recorded is not allowed.
        if (App.ViewModel.SelectedGalleryItem.IsInProgress)
            return;
        if (App.ViewModel.MediaElement.IsPlaying)
            await App.ViewModel.MediaElement.Pause();
        var content = new ExportDialog();
        var window = new Window
        {
            Content = content,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowDecorations = WindowDecorations.BorderOnly,
            CanResize = false,
            ExtendClientAreaToDecorationsHint = true,
            ExtendClientAreaTitleBarHeightHint = 1,
            SizeToContent = SizeToContent.WidthAndHeight,
        };
        App.ViewModel.IsModalOpen = true;
        App.ViewModel.OpacityGrid.IsVisible = true;
        
        // The continuation may run off the UI thread, so the flag and the dimming grid are reset
        // through the dispatcher. A window the main window still owns (the export progress
        // window that Export opens) keeps the grid.
        await window.ShowDialog(App.MainWindow)
            .ContinueWith(x => Dispatcher.UIThread.InvokeAsync(() =>
                {
                    App.ViewModel.IsModalOpen = false;
                    if (App.MainWindow.OwnedWindows.Count == 0)
                        App.ViewModel.OpacityGrid.IsVisible = false;
                }));
            
    }

    /// <summary>
    /// Taken lazily from the main window's Media element. While the main window is not a
    /// MainWindow, the value stays null and each read tries again.
    /// </summary>
    public MediaElement MediaElement
    {
        get
        {
            if (mediaElement == null)
            {
                var mW = App.MainWindow as MainWindow;
                var me = mW?.Media;
                mediaElement = me;
            }
            return mediaElement;
        }
    }

    public bool IsPlayEnabled
    {
        get => SelectedGalleryItem != null;
        set => NotifyPropertyChanged(nameof(IsPlayEnabled));
    }

    public bool IsEmptyGallery
    {
        get => GalleryItems.Count == 0;
        set => NotifyPropertyChanged(nameof(IsEmptyGallery));
    }

    public bool HasSelectedOverlay
    {
        get => _hasSelectedOverlay;
        set
        {
            _hasSelectedOverlay = value;
            NotifyPropertyChanged(nameof(HasSelectedOverlay));
        }
    }

    public TimeSpan PositionTime
    {
        get => positionTime;
        set
        {
            positionTime = value;
            NotifyPropertyChanged(nameof(PositionTime));
        }
    }

    /// <summary>
    /// Shows the timeline playhead, unless there is no timeline, it is reviewing smart cuts, or it
    /// has no view model; in those cases the raw Position is shown.
    /// </summary>
    public string PositionText
    {
        get
        {
            var seconds = TL is { IsReviewingSmartCuts: false } timeline
                ? timeline.ViewModel?.Playhead.TotalSeconds ?? Position
                : Position;
            return Backend.FormatTime(seconds, false);
        }
    }

    /// <summary>
    /// Raised by PrepareForMediaSelection; async playback work captures it first and stops acting
    /// once it has changed.
    /// </summary>
    long playbackContextVersion;
    /// <summary>
    /// Timeline whose seek is in flight. While set, PlayTimelineAsync returns at once and
    /// FollowTimelinePlayback ignores position reports for that timeline.
    /// </summary>
    TimelineViewModel movingPreview;

    /// <summary>
    /// Called before switching media: it invalidates pending playback work, clears the in-flight
    /// marker and closes any smart-cuts review.
    /// </summary>
    public void PrepareForMediaSelection()
    {
        Interlocked.Increment(ref playbackContextVersion);
        movingPreview = null;
        TL?.CloseSmartCutsReview();
    }

    public double Position
    {
        get => position;
        set
        {
            position = value;
            NotifyPropertyChanged(nameof(Position));
            NotifyPropertyChanged(nameof(PositionText));
        }
    }

    internal void RefreshPreviewTime()
    {
        NotifyPropertyChanged(nameof(PositionText));
        NotifyPropertyChanged(nameof(PlaybackEndTimeText));
    }

    /// <summary>
    /// Starts preview playback at the playhead. Media that cannot seek, or a playhead with no clip
    /// under it, falls back to a plain Play.
    /// </summary>
    internal async Task PlayTimelineAsync(MediaElement media)
    {
        var timeline = TL?.ViewModel;
        if (!media.IsSeekable || timeline?.GetPreviewClip(timeline.Playhead) is null)
        {
            await media.Play();
            return;
        }

        // Captured before any await so the final check can tell whether the media or timeline
        // changed during the seek.
        var playbackContext = Volatile.Read(ref playbackContextVersion);
        if (movingPreview == timeline)
            return;
        var sourcePath = media.Source?.LocalPath;
        // A result that reaches the end has no following source
        // frame for the normal preemptive boundary transition.
        var startTimeline = timeline.Playhead >= timeline.ContentEnd
            ? TimeSpan.Zero
            : timeline.Playhead;
        var sourceTime = TimeSpan.FromSeconds(
            timeline.TimeLineToSource(startTimeline.TotalSeconds));
        // Writing the playhead back makes a playhead at or past the end restart visibly from zero.
        timeline.Playhead = startTimeline;
        timeline.SyncAudioPlaybackRanges();
        // Holding a boundary moves the existing source stream horizontally.
        // Starting playback only when that stream is at the end, or when the
        // main stream has drifted away, keeps the transition to one position
        // write. Large jumps and source-end replay still use a full seek.
        if (media.HasMediaEnded ||
            (media.Position - sourceTime).Duration() >
            TimeSpan.FromMilliseconds(50))
        {
            // Example: media at source 10.00 s with a target of 10.03 s differs by 30 ms, so there
            // is no seek and playback just resumes; a target of 10.20 s seeks first.
            movingPreview = timeline;
            try
            {
                // A full seek clears any pending cut lookahead so an earlier boundary is not
                // applied after the jump.
                media.SetPlaybackCutLookahead(null);
                if (!await media.Seek(sourceTime))
                    return;
            }
            finally
            {
                if (movingPreview == timeline)
                    movingPreview = null;
            }
        }

        // Plays only if the same media, timeline, source file and context version are still
        // current and no timeline seek has taken over.
        if (IsPlaybackContextCurrent(media, timeline, playbackContext,
            sourcePath) && !media.IsTimelineSeek)
            await media.Play();
    }

    /// <summary>
    /// Moves the playhead to follow a reported source position and decides whether to jump to the
    /// next cut, stop, or only arm the lookahead for the next boundary.
    /// </summary>
    internal void FollowTimelinePlayback(MediaElement media,
        TimeSpan sourceTime, bool sourceEnded = false)
    {
        var timeline = TL?.ViewModel;
        // Reports are ignored while the playhead is locked, while any seek is running, or while
        // this timeline's own move is in flight.
        if (timeline is not { CanMovePlayhead: true } ||
            media.IsTimelineSeek || media.IsSeeking ||
            movingPreview == timeline)
            return;

        var isPlaying = media.MediaState == MediaPlaybackState.Playing;
        // When paused, and not just at source end, reports at the end of the media or the content
        // are ignored so the playhead stays where it is.
        if (!isPlaying && !sourceEnded &&
            (media.HasMediaEnded || timeline.Playhead >= timeline.ContentEnd))
            return;

        var current = timeline.Playhead;
        var currentClip = timeline.GetPreviewClip(current);
        // The preparation window is scaled by SpeedRatio, so at 2x playback it covers twice as
        // much source time.
        var step = timeline.GetPreviewPlaybackStep(sourceTime,
            isPlaying || sourceEnded, sourceEnded,
            MediaElement.PlaybackCutPreparationWindow * media.SpeedRatio);
        timeline.Playhead = step.TimelineTime;
        var nextClip = timeline.GetPreviewClip(step.TimelineTime);
        // Audio ranges are synced again only when the playhead crosses into a different clip.
        if (!ReferenceEquals(currentClip, nextClip))
            timeline.SyncAudioPlaybackRanges();
        // With no clip or no audio settings, the gain falls back to 1.
        media.ClipVolume = nextClip?.Audio?.Gain ?? 1;
        // Reads as JumpTo.HasValue || (Stop && isPlaying): a stop step while paused only sets the
        // lookahead.
        if (step.JumpTo.HasValue || step.Stop && isPlaying)
            _ = MoveTimelinePlaybackAsync(media, timeline, step,
                current, sourceEnded);
        else
            media.SetPlaybackCutLookahead(step.PrepareAt);
    }

    /// <summary>
    /// Carries out a jump or stop step produced by FollowTimelinePlayback and marks the timeline as
    /// moving until it finishes.
    /// </summary>
    async Task MoveTimelinePlaybackAsync(MediaElement media,
        TimelineViewModel timeline, TimelineViewModel.PreviewPlaybackStep step,
        TimeSpan previousTime, bool sourceEnded)
    {
        movingPreview = timeline;
        var playbackContext = Volatile.Read(ref playbackContextVersion);
        var sourcePath = media.Source?.LocalPath;
        try
        {
            if (step.JumpTo is { } target)
            {
                // Read before seeking, because the seek itself changes the media state.
                var wasAtSourceEnd = sourceEnded || media.HasMediaEnded ||
                    media.MediaState != MediaPlaybackState.Playing;
                // Tries the cut-aware seek first. A full seek is the fallback, and only if the
                // step is still current.
                var sought = await media.SeekPlaybackCut(target);
                if (!sought && IsCurrentStep(media, timeline, step,
                        playbackContext, sourcePath))
                    sought = await media.Seek(target);
                // A newer step, media change or playhead move has taken over, so this step leaves
                // the media alone.
                if (!IsCurrentStep(media, timeline, step, playbackContext,
                        sourcePath))
                    return;
                // A failed jump puts the playhead back where it was before the step and pauses.
                if (!sought)
                {
                    timeline.Playhead = previousTime;
                    timeline.SyncAudioPlaybackRanges();
                    await media.Pause();
                }
                else if (wasAtSourceEnd ||
                    media.MediaState == MediaPlaybackState.Paused)
                    await media.Play();
            }
            else
            {
                // A stop step clears the lookahead and pauses.
                media.SetPlaybackCutLookahead(null);
                await media.Pause();
            }
        }
        catch (Exception exception)
        {
            App.Log.Error("Could not advance timeline playback.", exception);
        }
        finally
        {
            if (movingPreview == timeline)
                movingPreview = null;
        }
    }

    /// <summary>
    /// True only if the version, media element, timeline and source path (compared ignoring case)
    /// all still match what was captured.
    /// </summary>
    bool IsPlaybackContextCurrent(MediaElement mediaElement,
        TimelineViewModel timeline, long contextVersion, string sourcePath) =>
        contextVersion == Volatile.Read(ref playbackContextVersion) &&
        MediaElement == mediaElement &&
        TL?.ViewModel == timeline &&
        string.Equals(mediaElement.Source?.LocalPath, sourcePath,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Also requires that the playhead still sits at the step's time, so a user drag during the
    /// seek cancels the step.
    /// </summary>
    bool IsCurrentStep(MediaElement media, TimelineViewModel timeline,
        TimelineViewModel.PreviewPlaybackStep step, long contextVersion,
        string sourcePath) =>
        IsPlaybackContextCurrent(media, timeline, contextVersion, sourcePath) &&
        timeline.CanMovePlayhead && !media.IsTimelineSeek &&
        timeline.Playhead == step.TimelineTime;

    public double PositionStep
    {
        get => positionStep;
        set
        {
            positionStep = value;
            NotifyPropertyChanged(nameof(PositionStep));
        }
    }

    public double PlaybackStartTime
    {
        get => playbackStartTime;
        set
        {
            playbackStartTime = value;
            NotifyPropertyChanged(nameof(PlaybackStartTime));
        }
    }

    public double PlaybackEndTime
    {
        get => playbackEndTime;
        set
        {
            playbackEndTime = value;
            NotifyPropertyChanged(nameof(PlaybackEndTime));
            NotifyPropertyChanged(nameof(PlaybackEndTimeText));
            OnPlaybackEndTimeChanged();
        }
    }

    public string PlaybackEndTimeText
    {
        get
        {
            var seconds = TL is { IsReviewingSmartCuts: false } timeline &&
                timeline.ViewModel is { } contentTimeline && contentTimeline.ContentEnd > TimeSpan.Zero
                ? contentTimeline.ContentEnd.TotalSeconds
                : PlaybackEndTime;
            return Backend.FormatTime(seconds, false);
        }
    }

    public MediaOptions CurrentMediaOptions { get; set; }

    public double PlaybackProgress
    {
        get => playbackProgress;
        set
        {
            playbackProgress = value;
            NotifyPropertyChanged(nameof(PlaybackProgress));
        }
    }

    public TaskbarItemProgressState PlaybackProgressState
    {
        get => playbackProgressState;
        set
        {
            playbackProgressState = value;
            NotifyPropertyChanged(nameof(PlaybackProgressState));
        }
    }

    public bool SeekBarVisible
    {
        get => seekBarVisible;
        set => SetProperty(ref seekBarVisible, value);
    }


    /// <summary>
    /// Created on first use and reused after that.
    /// </summary>
    internal ImportHelper _ImportHelper
    {
        get
        {
            if (_importHelper == null)
                _importHelper = new();
            return _importHelper;
        }
    }

    /// <summary>
    /// Every later call returns the same task, whatever its outcome, so callers share one read.
    /// </summary>
    internal Task InitializeLibraryAsync() =>
        _libraryLoad ??= LoadCachedItemsAsync();

    async Task LoadCachedItemsAsync()
    {
        // Offload the initial read so the window is visible immediately.
        var workspaces = await Task.Run(async () =>
        {
            // Migrates older project data first, then loads the workspaces together with the
            // migrated projects.
            var oldProjects = await ProjectRepository.LoadAndMigrateAsync(CacheDir);
            return await ProjectRepository.LoadWorkspacesAsync(CacheDir,
                oldProjects.ToList());
        });
        // In Mac App Store builds, file access is restored for each distinct media path, including
        // each item's source videos.
        if (DesktopDistribution.IsMacAppStore &&
            (TopLevel.GetTopLevel(App.MainWindow)?.StorageProvider is
                { } storageProvider))
        {
            var mediaPaths = workspaces
                .SelectMany(project => project.MediaItems)
                .SelectMany(item => item.SourceVideoFilePaths
                    .Prepend(item.VideoFilePath))
                .Distinct();
            await MacAppStoreFileAccess.RestoreAsync(storageProvider, mediaPaths);
        }
        // The flag is reset in finally, so a failing Add does not leave later changes unrefreshed.
        _loadingProjectList = true;
        try
        {
            foreach (var project in workspaces)
                Projects.Add(project);
        }
        finally
        {
            _loadingProjectList = false;
        }
        // The setter ignores the value and only re-announces the property, which is read again
        // from GalleryItems.
        IsEmptyGallery = true;
        RefreshVisibleProjects();
    }

    /// <summary>
    /// Start-up: waits for the shared project-list load, then shows the project hub unless a
    /// project was opened meanwhile.
    /// </summary>
    internal async Task RestoreSessionAsync()
    {
        await InitializeLibraryAsync();
        IsProjectHubVisible = CurrentProject is null;
    }

    /// <summary>
    /// Cached the same way as the library load, so the catalog is read once.
    /// </summary>
    internal Task LoadOverlayCatalogAsync() =>
        _catalogLoad ??= LoadOverlayCatalogCoreAsync();

    async Task LoadOverlayCatalogCoreAsync()
    {
        IEnumerable<WidgetItem> widget;
        try
        {
            // A failure is logged and leaves both card lists as they were.
            widget = await Task.Run(Backend.LoadWidgets);
        }
        catch (Exception exception)
        {
            App.Log.Error("Unable to load the overlay catalog.", exception);
            return;
        }
        if (widget != null)
        {
            foreach (var registryItem in widget)
            {
                // An Image widget counts as a sticker when one of its Image properties holds a
                // value that DesktopStickers.IsSticker accepts; every other item becomes a widget
                // card.
                bool isSticker = registryItem.Type == "Image" &&
                    registryItem.Props.Any(property =>
                        property.Name == "Image" &&
                        DesktopStickers.IsSticker(property.Value));
                (isSticker ? StickerCards : WidgetCards).Add(registryItem);
            }
        }
        else
        {
            App.Log.Error("Error loading widgets");
        }
    }

    public Task SaveProjectAsync(GalleryItem item, bool touch = true) =>
        ProjectRepository.SaveAsync(CacheDir, item, touch);

    /// <summary>
    /// A touching save syncs media ids; otherwise only metadata is refreshed. Either way the whole
    /// Projects list is written, then the visible list is rebuilt.
    /// </summary>
    public async Task SaveWorkspaceAsync(JalneTroWorkspace workspace,
        bool touch = true)
    {
        if (touch)
            workspace.SynchronizeMediaIds();
        else
            workspace.RefreshMetadata();
        await ProjectRepository.SaveWorkspacesAsync(CacheDir, Projects);
        RefreshVisibleProjects();
    }

    /// <summary>
    /// The selection is cleared before the gallery is replaced, which takes the null path in the
    /// setter and starts no thumbnail load.
    /// </summary>
    public void OpenWorkspace(JalneTroWorkspace workspace)
    {
        CurrentProject = workspace;
        SelectedGalleryItem = null;
        GalleryItems.Clear();
        foreach (var item in workspace.MediaItems)
            GalleryItems.Add(item);
        IsEmptyGallery = GalleryItems.Count == 0;
        IsProjectHubVisible = false;
    }

    /// <summary>
    /// A blank or whitespace title becomes "Untitled project" and "  Trip  " becomes "Trip". The
    /// new project goes to the top of Projects, becomes current, and the list is saved. The hub is
    /// left as it was.
    /// </summary>
    public async Task<JalneTroWorkspace> CreateWorkspaceAsync(string title = null)
    {
        var workspace = new JalneTroWorkspace
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Untitled project" : title.Trim()
        };
        Projects.Insert(0, workspace);
        CurrentProject = workspace;
        GalleryItems.Clear();
        IsEmptyGallery = true;
        await ProjectRepository.SaveWorkspacesAsync(CacheDir, Projects);
        return workspace;
    }

    /// <summary>
    /// Creates a project if none is open. Adds the item only if no media with the same ProjectId is
    /// already there, then saves.
    /// </summary>
    public async Task RegisterMediaWithCurrentProjectAsync(GalleryItem item)
    {
        if (CurrentProject is null)
            await CreateWorkspaceAsync();

        if (!CurrentProject.MediaItems.Any(media => media.ProjectId == item.ProjectId))
            CurrentProject.MediaItems.Add(item);
        await SaveWorkspaceAsync(CurrentProject);
    }

    /// <summary>
    /// Touches the selected item on disk. Then it stamps and saves the current project without
    /// awaiting the write.
    /// </summary>
    public void TouchCurrentProject()
    {
        ProjectRepository.Touch(CacheDir, SelectedGalleryItem);
        if (CurrentProject != null)
        {
            CurrentProject.ModifiedUtc = DateTime.UtcNow;
            CurrentProject.RefreshMetadata();
            _ = ProjectRepository.SaveWorkspacesAsync(CacheDir, Projects);
        }
    }

    /// <summary>
    /// Rebuilds VisibleProjects from Projects. Entries sharing a ProjectId (ignoring case) collapse
    /// to the most recently modified one; for example "abc" modified earlier and "ABC" modified
    /// later leave only "ABC". Then the trimmed search text is matched against titles ignoring
    /// case, with null titles excluded, and the ProjectSortIndex order is applied.
    /// </summary>
    private void RefreshVisibleProjects()
    {
        if (Avalonia.Controls.Design.IsDesignMode)
            return;
        NotifyPropertyChanged(nameof(IsProjectListEmpty));
        IEnumerable<JalneTroWorkspace> projects = Projects.GroupBy(
                project => project.ProjectId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(project => project.ModifiedUtc).First());

        if (!string.IsNullOrWhiteSpace(ProjectSearchText))
            projects = projects.Where(item =>
                item.Title?.Contains(ProjectSearchText.Trim(),
                    StringComparison.OrdinalIgnoreCase) == true);

        projects = ProjectSortIndex switch
        {
            1 => projects.OrderBy(item => item.Title, StringComparer.OrdinalIgnoreCase),
            2 => projects.OrderByDescending(item => item.CreatedUtc),
            _ => projects.OrderByDescending(item => item.ModifiedUtc),
        };
        VisibleProjects.Clear();
        foreach (var project in projects)
            VisibleProjects.Add(project);
    }

}
