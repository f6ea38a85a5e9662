/*
 * Ties gallery selection, media playback and the timeline control together, and keeps the list of
 * saved projects (workspaces). Selecting a gallery item raises GalleryItemSelected, enables play
 * and starts a background thumbnail load; its results are applied on the UI thread only if that
 * load is still the latest. The Position setter steers playback along the timeline: it jumps over
 * trimmed skip ranges, pauses near the content end and restarts from the first kept point on the
 * next update, and a context version lets stale restarts give up. Playhead changes on the timeline
 * control flow back into the media element's position. Projects load once from the cache directory
 * after construction, and VisibleProjects is rebuilt (deduplicated, filtered, sorted) whenever the
 * list, search text or sort index changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Alvilix.ME;
using Alvilix.ME.AV;
using Alvilix.ME.Common;
using Alvilix.Models;
using JalneTro;
using JalneTro.Classes;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.Updates;
using JalneTro.Views;

namespace JalneTro.ViewModels;

public class MainWindowViewModel : ViewModelBase
{
    private GalleryItem selectedItem;

    private MediaElement mediaElement;

    private double playbackProgress;

    private double position;

    private double positionStep;

    private bool seekBarVisible;

    private bool isPlaying;

    private bool isGalleryPauseVisible;

    private TaskbarItemProgressState playbackProgressState;
    private int _timelineLoadGeneration;
    private CancellationTokenSource _timelineLoadCancellation;
    private int _projectSortIndex;
    private int _cacheLoadStarted;
    private ImportHelper _importHelper;
    private string CacheDir => UserData.Cache;
    public List<WidgetConfig> WidgetConfigs { get; set; } = new List<WidgetConfig>();
    public event PropertyChangedEventHandler EndTimeChanged;
    /// <summary>
    /// Compares two times in seconds within a tolerance: with the default 0.05, 10.00 and 10.04
    /// count as close but 10.00 and 10.06 do not.
    /// </summary>
    private bool AreCloseSeconds(double s1, double s2, double epsilon = 0.05)
    {
        return Math.Abs(s1 - s2) <= epsilon;
    }
    /// <summary>
    /// Returns the first range whose window [Start - epsilon, End - epsilon) contains the time, or
    /// null if none does or the list is null. Both bounds move earlier by epsilon, so for a skip
    /// (2.0, 5.0), 1.96 counts as inside and 4.96 already counts as past it.
    /// </summary>
    private static (double Start, double End)? FindSkipAt(IReadOnlyList<(double Start, double End)> skips,
                                               double sourceTimeSec,
                                               double epsilon = 0.05)
    {
        if (skips is null) return null;
        foreach (var r in skips)
        {
            if (sourceTimeSec >= (r.Start - epsilon) &&
                sourceTimeSec < (r.End - epsilon))
                return r;
        }
        return null;
    }
    private Timeline _tl;

    /// <summary>
    /// Binds the media player with the Timeline so that they are in sync
    /// Written to work with only the Timeline control thats wired to the
    /// main window at this time
    /// </summary>
    public Timeline TL
    {
        get => _tl;
        // Each assignment subscribes to the control's property changes (playhead sync) and, if
        // present, to its view model's changes (trim handling).
        set
        {
            _tl = value;
            if (_tl != null)
            {
                _tl.PropertyChanged += Timeline_PropertyChanged;
                if (_tl.ViewModel != null)
                {
                    _tl.ViewModel.PropertyChanged += async (o, p) =>
                    {
                        // When trimming state changes and at least one skip range exists, the
                        // position is clamped to the content end, or playback pauses if the
                        // position lies before the End (Item2) of the first skip range.
                        if (p.PropertyName == "IsTrimming")
                        {
                            var skips = _tl.ViewModel.GetSkipIndexesSeconds();
                            if (skips.Count > 0)
                            {
                                double end = _tl.ViewModel.ContentEnd.TotalSeconds;
                                double startOfFirstSkip = skips.First().Item2;
                                if (Position > end)
                                {
                                    // Goes through the Position setter, so the skip and
                                    // end-of-content rules there still apply.
                                    Position = end;
                                }
                                else if (Position < startOfFirstSkip)
                                {
                                    await App.ViewModel.MediaElement.Pause();
                                }
                            }
                        }
                    };
                }
            }
        }
    }

    /// <summary>
    /// Raised from the PlaybackEndTime setter in addition to the normal property notifications.
    /// </summary>
    protected virtual void OnPlaybackEndTimeChanged()
    {
        EndTimeChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlaybackEndTime)));
    }

    public bool IsExporting
    {
        // Derived from the export list; the setter ignores its value and only raises a change
        // notification so bindings re-read this getter.
        get
        {
            return ExportingFiles.Any((x) => x.Status == ExportStatus.InProgress);
        }
        set
        {
            NotifyPropertyChanged(new string[1] { "IsExporting" });
        }
    }

    /// <summary>
    /// The constructor subscribes to each added item's PropertyChanged so status changes refresh
    /// IsExporting.
    /// </summary>
    public ObservableCollection<ExportModel> ExportingFiles = new ObservableCollection<ExportModel>();

    public Canvas MainCanvas { get; set; }

    public WidgetProperties WidgetProps { get; set; }

    public Grid OpacityGrid { get; set; }

    public string ResxDir => CacheDir;

    public string WidgetsDir => "./Widgets";

    public bool IsModalOpen { get; set; }

    public GalleryItem SelectedGalleryItem
    {
        get
        {
            return selectedItem;
        }
        set
        {
            // Clearing the selection neither raises GalleryItemSelected nor loads thumbnails.
            if (value == null)
            {
                selectedItem = value;
                NotifyPropertyChanged("SelectedGalleryItem");
                IsPlayEnabled = value != null;
            }
            else
            {
                // An item still in progress is rejected silently and the previous selection stays.
                if (value.IsInProgress)
                {
                    return;
                }

                selectedItem = value;
                NotifyPropertyChanged("SelectedGalleryItem");
                OnGalleryItemSelected(selectedItem);
                IsPlayEnabled = value != null;
                // Not awaited; the load handles and logs its own failures.
                LoadTimelineThumbnailsAsync(selectedItem.VideoFilePath);
            }
        }
    }

    private async Task LoadTimelineThumbnailsAsync(string videoFilePath)
    {
        // Every call bumps the generation, so only the most recent load can pass the check on the
        // UI thread.
        var generation = ++_timelineLoadGeneration;
        var cancellation = new CancellationTokenSource();
        // Installs this load's token source and cancels whichever load was running before it.
        Interlocked.Exchange(ref _timelineLoadCancellation, cancellation)?.Cancel();
        var resourceDirectory = Path.GetFullPath(ResxDir);
        List<TimelineItem> thumbnails = null;

        try
        {
            // Thumbnail extraction runs on the thread pool with the same token, so a newer
            // selection can abort it.
            var loadedThumbnails = await Task.Run(() =>
                Backend.LoadTimeline(videoFilePath, resourceDirectory, cancellation.Token),
                cancellation.Token);
            thumbnails = loadedThumbnails;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A newer load started or the selection moved to another file: these images will
                // never be shown, so they are disposed here.
                if (generation != _timelineLoadGeneration || selectedItem?.VideoFilePath != videoFilePath)
                {
                    foreach (var thumbnail in thumbnails)
                    {
                        thumbnail.Img?.Dispose();
                    }
                    thumbnails = null;
                    return;
                }

                // Replaces the whole thumbnail strip and hands the same list to the timeline view
                // model.
                Timelines.Clear();
                foreach (var thumbnail in thumbnails)
                {
                    Timelines.Add(thumbnail);
                }
                TL?.ViewModel?.LoadTimelineThumbnails(thumbnails);
                // Ownership of the images has passed to Timelines; clearing the local stops the
                // catch blocks from disposing images now in use.
                thumbnails = null;
            });
        }
        catch (OperationCanceledException)
        {
            // If cancellation arrives after loading but before the UI step took the list, the
            // loaded images are disposed here.
            if (thumbnails != null)
            {
                foreach (var thumbnail in thumbnails)
                {
                    thumbnail.Img?.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            if (thumbnails != null)
            {
                foreach (var thumbnail in thumbnails)
                {
                    thumbnail.Img?.Dispose();
                }
            }
            App.Log.Error("Unable to load timeline thumbnails.", ex);
        }
        finally
        {
            // Clears the shared field only if it still holds this load's source, so a newer load's
            // source is not dropped.
            Interlocked.CompareExchange(ref _timelineLoadCancellation, null, cancellation);
            cancellation.Dispose();
        }
    }

    public event EventHandler<GalleryItemSelectedEventArgs> GalleryItemSelected;

    private void OnGalleryItemSelected(GalleryItem item)
    {
        GalleryItemSelected?.Invoke(this, new GalleryItemSelectedEventArgs(item));
    }

    public ObservableCollection<WidgetItem> Widgets { get; } = new ObservableCollection<WidgetItem>();

    public ObservableCollection<TimelineItem> Timelines { get; } = new ObservableCollection<TimelineItem>();

    public AppCommands Commands { get; } = new AppCommands();

    public ObservableCollection<GalleryItem> GalleryItems { get; } = new ObservableCollection<GalleryItem>();

    public ObservableCollection<JalneTroWorkspace> Projects { get; } = new ObservableCollection<JalneTroWorkspace>();

    public ObservableCollection<JalneTroWorkspace> VisibleProjects { get; } = new ObservableCollection<JalneTroWorkspace>();

    public JalneTroWorkspace CurrentProject { get; private set; }

    public bool IsProjectListEmpty => Projects.Count == 0;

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
            {
                RefreshVisibleProjects();
            }
        }
    }

    public int ProjectSortIndex
    {
        get => _projectSortIndex;
        set
        {
            if (SetProperty(ref _projectSortIndex, value))
            {
                RefreshVisibleProjects();
            }
        }
    }

    /// <summary>
    /// Fetched lazily from the main window's Media control and cached once found; while the main
    /// window is not available it stays null and is looked up again on the next access.
    /// </summary>
    public MediaElement MediaElement
    {
        get
        {
            if (mediaElement == null)
            {
                MediaElement mediaPlayer = (App.MainWindow as MainWindow)?.Media;
                mediaElement = mediaPlayer;
            }

            return mediaElement;
        }
    }

    public bool IsPlayEnabled
    {
        get
        {
            // Derived from the selection; the setter only raises a change notification.
            return SelectedGalleryItem != null;
        }
        set
        {
            NotifyPropertyChanged(new string[1] { "IsPlayEnabled" });
        }
    }

    public bool IsEmptyGallery
    {
        get
        {
            // Derived from the gallery count; the setter's value is ignored.
            return GalleryItems.Count == 0;
        }
        set
        {
            NotifyPropertyChanged(new string[1] { "IsEmptyGallery" });
        }
    }

    bool _hasSelectedOverlay;
    public bool HasSelectedOverlay
    {
        get => _hasSelectedOverlay;
        set
        {
            _hasSelectedOverlay = value;
            NotifyPropertyChanged(new string[1] { "HasSelectedOverlay" });
        }
    }

    private TimeSpan positionTime = TimeSpan.Zero;

    public TimeSpan PositionTime
    {
        get
        {
            return positionTime;
        }
        set
        {
            positionTime = value;
            NotifyPropertyChanged(new string[1] { "PositionTime" });
        }
    }

    public string PositionText => Backend.FormatTime(Position, full: false);

    /// <summary>
    /// Set when playback reaches the content end; the next Position update while playing then
    /// restarts playback instead of storing a value.
    /// </summary>
    private bool shouldResetPosition;
    /// <summary>
    /// Bumped by PrepareForMediaSelection; a pending restart compares it to the value it captured
    /// and gives up on mismatch.
    /// </summary>
    private long playbackContextVersion;

    /// <summary>
    /// Called before switching media so an outstanding restart for the old media aborts and no
    /// reset is pending.
    /// </summary>
    public void PrepareForMediaSelection()
    {
        Interlocked.Increment(ref playbackContextVersion);
        shouldResetPosition = false;
    }

    public double Position
    {
        get
        {
            return position;
        }
        set
        {
            var mediaElement = MediaElement;
            var timeline = TL?.ViewModel;
            // Without a timeline, while seeking or while paused, the value is stored as is with no
            // skip or end handling.
            if (timeline == null ||
                mediaElement.IsSeeking ||
                !mediaElement.IsPlaying)
            {
                position = value;
                NotifyPropertyChanged(new string[1] { "Position" });
                NotifyPropertyChanged(new string[1] { "PositionText" });
                return;
            }

            var skips = timeline.GetSkipIndexesSeconds();

            // This update's value is discarded; the restart runs in the background with the
            // captured version and source path.
            if (shouldResetPosition)
            {
                shouldResetPosition = false;
                var contextVersion = Volatile.Read(ref playbackContextVersion);
                var sourcePath = mediaElement.Source?.LocalPath;
                _ = RestartPlaybackAsync(mediaElement, timeline, skips, contextVersion, sourcePath);
            }
            else if ((value > 0 && AreCloseSeconds(timeline.Playhead.TotalSeconds, timeline.ContentEnd.TotalSeconds, 0.15)) ||
                timeline.Playhead.TotalSeconds > timeline.ContentEnd.TotalSeconds)
            {
                mediaElement.Pause();
                // Pausing first leaves the last frame on screen until the restart on the next
                // update.
                shouldResetPosition = true;
                // This forces the final essential video frame to remain as the last media image before reset
            }
            else if (FindSkipAt(skips, value) is { } skip)
            {
                double resumeAt = skip.End;
                mediaElement.Seek(TimeSpan.FromSeconds(resumeAt));
                timeline.UpdateFromOriginalPts(resumeAt);
            }
            else
            {
                timeline.UpdateFromOriginalPts(value);
                position = value;
                NotifyPropertyChanged(new string[1] { "Position" });
                NotifyPropertyChanged(new string[1] { "PositionText" });
            }
        }
    }

    /// <summary>
    /// Stops the player, moves the timeline to the End of the first skip range capped at the
    /// content end (first skip (0, 3.5), content end 20 gives 3.5, no skips gives zero), resets
    /// telemetry timing to match and plays again. The context is checked before and after each
    /// await so a media switch in between stops the restart; failures are only logged.
    /// </summary>
    private async Task RestartPlaybackAsync(
        MediaElement mediaElement,
        TimelineViewModel timeline,
        IReadOnlyList<(double Start, double End)> skips,
        long contextVersion,
        string sourcePath)
    {
        try
        {
            if (!IsPlaybackContextCurrent(mediaElement, timeline, contextVersion, sourcePath))
            {
                return;
            }

            await mediaElement.Stop();
            if (!IsPlaybackContextCurrent(mediaElement, timeline, contextVersion, sourcePath))
            {
                return;
            }

            if (skips.Count > 0)
            {
                double start = Math.Min(skips[0].End, timeline.ContentEnd.TotalSeconds);
                timeline.UpdateFromOriginalPts(start);
                Alvilix.Metrics.Telemetry.Instance.ResetTiming(TimeSpan.FromSeconds(start));
            }
            else
            {
                Alvilix.Metrics.Telemetry.Instance.ResetTiming(TimeSpan.Zero);
            }

            if (IsPlaybackContextCurrent(mediaElement, timeline, contextVersion, sourcePath))
            {
                await mediaElement.Play();
            }
        }
        catch (Exception ex)
        {
            App.Log.Error($"Could not restart playback: {ex.Message}");
        }
    }

    /// <summary>
    /// Current means the version is unchanged, the same media element and timeline view model are
    /// still attached, and the source path matches ignoring case.
    /// </summary>
    private bool IsPlaybackContextCurrent(
        MediaElement mediaElement,
        TimelineViewModel timeline,
        long contextVersion,
        string sourcePath) =>
        contextVersion == Volatile.Read(ref playbackContextVersion)
        && ReferenceEquals(MediaElement, mediaElement)
        && ReferenceEquals(TL?.ViewModel, timeline)
        && string.Equals(mediaElement.Source?.LocalPath, sourcePath, StringComparison.OrdinalIgnoreCase);

    public double PositionStep
    {
        get
        {
            return positionStep;
        }
        set
        {
            positionStep = value;
            NotifyPropertyChanged(new string[1] { "PositionStep" });
        }
    }

    /// <summary>
    /// Start and end times in seconds; setting the end also raises EndTimeChanged.
    /// </summary>
    private double playbackStartTime = 0.05;

    public double PlaybackStartTime
    {
        get
        {
            return playbackStartTime;
        }
        set
        {
            playbackStartTime = value;
            NotifyPropertyChanged(new string[1] { "PlaybackStartTime" });
        }
    }

    private double playbackEndTime = 0.1;

    public double PlaybackEndTime
    {
        get
        {
            return playbackEndTime;
        }
        set
        {
            playbackEndTime = value;
            NotifyPropertyChanged(new string[1] { "PlaybackEndTime" });
            NotifyPropertyChanged(new string[1] { "PlaybackEndTimeText" });
            OnPlaybackEndTimeChanged();
        }
    }

    public string PlaybackEndTimeText => Backend.FormatTime(PlaybackEndTime, full: false);

    public MediaOptions CurrentMediaOptions { get; set; }

    public double PlaybackProgress
    {
        get
        {
            return playbackProgress;
        }
        set
        {
            playbackProgress = value;
            NotifyPropertyChanged(new string[1] { "PlaybackProgress" });
        }
    }

    public TaskbarItemProgressState PlaybackProgressState
    {
        get
        {
            return playbackProgressState;
        }
        set
        {
            playbackProgressState = value;
            NotifyPropertyChanged(new string[1] { "PlaybackProgressState" });
        }
    }

    private bool isGalleryPlayVisible = true;

    public bool SeekBarVisible
    {
        get
        {
            return seekBarVisible;
        }
        set
        {
            SetProperty(ref seekBarVisible, value);
        }
    }

    internal ImportHelper _ImportHelper
    {
        get
        {
            // Created on first use and reused afterwards.
            _importHelper ??= new ImportHelper();
            return _importHelper;
        }
    }

    public MainWindowViewModel()
    {
        // In the designer no events are hooked and nothing is loaded.
        if (!Avalonia.Controls.Design.IsDesignMode)
        {
            // Any change to Projects rebuilds the visible list.
            Projects.CollectionChanged += (_, _) => RefreshVisibleProjects();
            // Posted so cached projects load on the UI thread after construction finishes.
            Dispatcher.UIThread.Post(LoadCachedItems);
            ExportingFiles.CollectionChanged += (object sender, NotifyCollectionChangedEventArgs e) =>
            {
                // Unhooks removed exports and hooks new ones, then refreshes IsExporting for the
                // changed list.
                if (e.OldItems is not null)
                {
                    foreach (object oldItems in e.OldItems)
                    {
                        ((ExportModel)oldItems).PropertyChanged -= ExportItem_PropertyChanged;
                    }
                }

                if (e.NewItems is not null)
                {
                    foreach (object newItems in e.NewItems)
                    {
                        ((ExportModel)newItems).PropertyChanged += ExportItem_PropertyChanged;
                    }
                }

                NotifyPropertyChanged(new string[1] { "IsExporting" });
            };
        }
    }

    private void ExportItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only an IsInProgress change refreshes IsExporting.
        if (e.PropertyName == "IsInProgress")
        {
            NotifyPropertyChanged(new string[1] { "IsExporting" });
        }
    }

    /// <summary>
    /// Skips while the selected item is still in progress, pauses playback, then shows the export
    /// dialog modally over the main window with the dimming grid visible. IsModalOpen is reset on
    /// the UI thread by a continuation after the dialog closes.
    /// </summary>
    public async void DisplayExportWindow()
    {
        if (App.ViewModel.SelectedGalleryItem.IsInProgress)
        {
            return;
        }

        if (App.ViewModel.MediaElement.IsPlaying)
        {
            await App.ViewModel.MediaElement.Pause();
        }

        ExportDialog exportDialog = new ExportDialog();
        var window = new Window
        {
            Content = exportDialog,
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
        await window.ShowDialog(App.MainWindow).ContinueWith(delegate(Task x)
        {
            Dispatcher.UIThread.InvokeAsync(delegate
            {
                App.ViewModel.IsModalOpen = false;
            });
        });
    }

    /// <summary>
    /// Pushes timeline playhead moves into the player when it is seekable and not already seeking,
    /// and only when the two positions differ, so player-driven updates do not echo back. Any
    /// exception is swallowed.
    /// </summary>
    private void Timeline_PropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property.Name == "PlayheadPosition")
        {
            try
            {
                TimeSpan? newTimeSpan = e.NewValue as TimeSpan?;
                if (App.ViewModel !=null
                    && App.ViewModel.MediaElement != null
                    && App.ViewModel.MediaElement.IsSeekable
                    && !App.ViewModel.MediaElement.IsSeeking)
                {
                    double mtPos = App.ViewModel.MediaElement.Position.TotalSeconds;
                    double? tlPos = newTimeSpan?.TotalSeconds;
                    if (mtPos != tlPos)
                    {
                        App.ViewModel.MediaElement.Position = TimeSpan.FromSeconds((double)newTimeSpan.Value.TotalSeconds);
                    }
                }
            }
            catch
            {
            }
        }
    }

    private async void LoadCachedItems()
    {
        // Interlocked flag makes the load run at most once even if posted again.
        if (Interlocked.Exchange(ref _cacheLoadStarted, 1) != 0)
        {
            return;
        }

        // Load and migration run on the thread pool; workspaces are then added one by one, each
        // Add rebuilding the visible list through CollectionChanged.
        var projects = await Task.Run(async () => await ProjectRepository.LoadAndMigrateAsync(CacheDir));
        (await ProjectRepository.LoadWorkspacesAsync(CacheDir, projects.ToList())).ToList().ForEach(project => Projects.Add(project));
        // Setter ignores the value; this only makes bindings re-read the gallery count.
        IsEmptyGallery = true;
        RefreshVisibleProjects();

        // A null widget result is logged and leaves Widgets empty.
        var widgets = Backend.LoadWidgets();
        if (widgets != null)
        {
            widgets.ToList().ForEach(x => Widgets.Add(x));
        }
        else
        {
            App.Log.Error("Error loading widgets");
        }
    }

    public Task SaveProjectAsync(GalleryItem item, bool touch = true) =>
        ProjectRepository.SaveAsync(CacheDir, item, touch);

    /// <summary>
    /// With touch the workspace syncs its media ids, otherwise it only refreshes metadata; either
    /// way every project in Projects is saved, then the visible list is rebuilt.
    /// </summary>
    public async Task SaveWorkspaceAsync(JalneTroWorkspace workspace, bool touch = true)
    {
        if (touch)
        {
            workspace.SynchronizeMediaIds();
        }
        else
        {
            workspace.RefreshMetadata();
        }
        await ProjectRepository.SaveWorkspacesAsync(CacheDir, Projects);
        RefreshVisibleProjects();
    }

    /// <summary>
    /// The selection is cleared before the gallery is refilled with the workspace's media, then the
    /// hub is hidden.
    /// </summary>
    public void OpenWorkspace(JalneTroWorkspace workspace)
    {
        CurrentProject = workspace;
        SelectedGalleryItem = null;
        GalleryItems.Clear();
        foreach (var media in workspace.MediaItems)
        {
            GalleryItems.Add(media);
        }
        IsEmptyGallery = GalleryItems.Count == 0;
        IsProjectHubVisible = false;
    }

    public async Task<JalneTroWorkspace> CreateWorkspaceAsync(string title = null)
    {
        // A blank or whitespace title becomes "Untitled project"; others are trimmed. The new
        // workspace goes to the front of Projects and becomes current, and all projects are saved.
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

    public async Task RegisterMediaWithCurrentProjectAsync(GalleryItem item)
    {
        // Creates a workspace when none is open, so CurrentProject is set below.
        if (CurrentProject == null)
        {
            await CreateWorkspaceAsync();
        }
        // Items with a ProjectId already in the workspace are not added twice, but the workspace
        // is still saved.
        if (!CurrentProject.MediaItems.Any(media => media.ProjectId == item.ProjectId))
        {
            CurrentProject.MediaItems.Add(item);
        }
        await SaveWorkspaceAsync(CurrentProject, touch: true);
    }

    /// <summary>
    /// Touches the selected item's record, then, when a project is open, stamps it modified and
    /// saves all projects without waiting.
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

    private void RefreshVisibleProjects()
    {
        if (Avalonia.Controls.Design.IsDesignMode)
        {
            return;
        }
        NotifyPropertyChanged(nameof(IsProjectListEmpty));
        // Projects sharing a ProjectId (case-insensitive, so "a" and "A" match) collapse to the
        // most recently modified one.
        IEnumerable<JalneTroWorkspace> projects = Projects
            .GroupBy(project => project.ProjectId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(project => project.ModifiedUtc).First());
        if (!string.IsNullOrWhiteSpace(ProjectSearchText))
        {
            // Keeps titles containing the trimmed search text, ignoring case; null titles are
            // dropped.
            projects = projects.Where(item => item.Title?.Contains(ProjectSearchText.Trim(), StringComparison.OrdinalIgnoreCase) == true);
        }
        // Sort index 1 orders by title, 2 by creation time newest first, any other value by
        // modification time newest first.
        projects = ProjectSortIndex switch
        {
            1 => projects.OrderBy(item => item.Title, StringComparer.OrdinalIgnoreCase),
            2 => projects.OrderByDescending(item => item.CreatedUtc),
            _ => projects.OrderByDescending(item => item.ModifiedUtc)
        };
        // The query is lazy and is evaluated only while refilling VisibleProjects here.
        VisibleProjects.Clear();
        foreach (var project in projects)
        {
            VisibleProjects.Add(project);
        }
    }
}
