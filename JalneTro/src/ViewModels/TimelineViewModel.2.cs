/*
 * Keeps an editable video timeline: a base video track whose clips map timeline time to
 * source-video time, plus overlay tracks, smart-highlight markers and optional story and speed
 * plans. Most edits follow one pattern: capture an undo snapshot, change the clips, repack the
 * base track, recalculate durations and call AutoSave. AutoSave takes a save model at once and
 * writes it after a short delay through a single-entry gate and a temp-file rename. The undo and
 * redo stacks hold whole snapshots and are stored in the project file. Conversions between
 * timeline and source time walk the base track's clips in order, and telemetry highlights, seeks
 * and playhead updates all use them.
 */
using Avalonia.Media;
using Alvilix.Controls;
using Alvilix.Metrics;
using ReactiveUI;
using JalneTro.Accounts;
using JalneTro.Classes;
using JalneTro.Helpers;
using JalneTro.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalneTro.ViewModels
{
    /// <summary>
    /// ReactiveUI change notifications drive the bindings. CanUndo, CanRedo, CanDelete,
    /// CanResetTimeline and ContentEnd have no backing field, so the methods that change their
    /// inputs raise those notifications by name.
    /// </summary>
    public class TimelineViewModel : ReactiveObject
    {
        /// <summary>
        /// The base video track is found with FirstOrDefault on IsBaseVideo, so only the first
        /// flagged track is used for time mapping, skips and story cuts.
        /// </summary>
        public ObservableCollection<TrackViewModel> Tracks { get; } = new();
        /// <summary>
        /// RefreshSmartHighlights clears and rebuilds this list in full. Markers are never updated
        /// one at a time.
        /// </summary>
        public ObservableCollection<HighlightMarkerViewModel> HighlightMarkers { get; } = new();

        private TimeSpan _totalDuration = TimeSpan.FromSeconds(0);
        private TimeSpan _playhead;
        private double _pixelsPerSecond;
        /// <summary>
        /// Changes how RecalculateTotalDuration behaves: while false, the next call sets
        /// TotalDuration exactly; once true, TotalDuration can only grow through that method.
        /// </summary>
        private bool _initialTotalDurationSet;
        private string _projectFilePath;

        /// <summary>
        /// Receives a source-video time. RequestSeekAsync converts from timeline time before
        /// calling it.
        /// </summary>
        private readonly Func<TimeSpan, Task> _seekAsync;
        /// <summary>
        /// Empty until LoadSmartHighlights runs, so analysis before then finds no moments.
        /// </summary>
        private IReadOnlyList<Alvilix.MP4Reader.KLV> _highlightTelemetry = Array.Empty<Alvilix.MP4Reader.KLV>();
        private MeasurementSystem _measurementSystem;
        private bool _showHighlightMarkers;
        private StoryPlan _activeStoryPlan;
        private TelemetrySpeedPlan _activeSpeedPlan;
        public StoryPlan ActiveStoryPlan
        {
            get => _activeStoryPlan;
            private set => this.RaiseAndSetIfChanged(ref _activeStoryPlan, value);
        }

        public TelemetrySpeedPlan ActiveSpeedPlan
        {
            get => _activeSpeedPlan;
            private set => this.RaiseAndSetIfChanged(ref _activeSpeedPlan, value);
        }

        /// <summary>
        /// Each entry is the complete timeline state taken before an edit. Undo moves the current
        /// state onto the redo stack and restores the top entry here.
        /// </summary>
        private readonly Stack<TimelineSnapshot> _undoStack = new();
        private readonly Stack<TimelineSnapshot> _redoStack = new();
        /// <summary>
        /// A single-entry gate shared by the delayed autosave and FlushSaveAsync, so two writes of
        /// the project file never run at once.
        /// </summary>
        private readonly SemaphoreSlim _saveGate = new(1, 1);
        /// <summary>
        /// Set while a snapshot or save model is applied, so property setters and helpers that call
        /// PushUndoState do not record the restore as a new edit.
        /// </summary>
        private bool _isRestoring;
        /// <summary>
        /// Belongs to the newest pending autosave. Replacing it cancels the older pending write, so
        /// a burst of edits ends in a single write.
        /// </summary>
        private CancellationTokenSource _autoSaveCancellation;
        /// <summary>
        /// Limits how many entries of each stack CreateSaveModel writes to disk. The in-memory
        /// stacks are not trimmed to this count.
        /// </summary>
        public const int MaxPersistentUndo = 100;

        public string ProjectFilePath
        {
            get => _projectFilePath;
            set => this.RaiseAndSetIfChanged(ref _projectFilePath, value);
        }
        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;
        /// <summary>
        /// Recomputed on every read from the clips. It is false as soon as a base track with one
        /// clip or none is reached, and true when a base track with two or more clips has a
        /// selected clip.
        /// </summary>
        public bool CanDelete
        {
            get
            {
                foreach (var track in Tracks.Where(t => t.IsBaseVideo))
                {
                    if (track.Clips.Count() <= 1)
                        return false;

                    foreach (var clip in track.Clips)
                    {
                        if (clip.IsSelected)
                            return true;
                    }
                }

                return false;
            }
            set
            {
                // Any assigned value is discarded. Assigning only raises the notification so
                // bindings read the computed getter again.
                this.RaisePropertyChanged(nameof(CanDelete));
            }
        }
        public MeasurementSystem MeasurementSystem
        {
            get => _measurementSystem;
            set
            {
                // The early return keeps the preference write and the full marker rebuild from
                // running when the value has not changed.
                if (_measurementSystem == value) return;
                this.RaiseAndSetIfChanged(ref _measurementSystem, value);
                UserPreferences.PreferredMeasurementSystem = value;
                // Highlight analysis takes the measurement system as input, so the markers are
                // rebuilt from the stored telemetry.
                RefreshSmartHighlights();
            }
        }
        public bool ShowHighlightMarkers
        {
            // The stored preference is kept even when the current account grant fails the
            // "highlights.auto" check. Only the reported value becomes false.
            get => _showHighlightMarkers && PlanAccess.Has(CloudAccountClient.Current.CurrentGrant, "highlights.auto");
            set
            {
                if (_showHighlightMarkers == value) return;
                this.RaiseAndSetIfChanged(ref _showHighlightMarkers, value);
                UserPreferences.ShowSmartEventMarkers = value;
            }
        }
        public Task RequestSeekAsync(TimeSpan timelineTime)
        {
            // For a base clip at timeline 0 with SourceStart 10s, a request for timeline 2s seeks
            // the source to 12s.
            var sourceTime = TimeSpan.FromSeconds(TimeLineToSource(timelineTime.TotalSeconds));
            return _seekAsync(sourceTime);
        }

        public bool CanMovePlayhead = true;
        /// <summary>
        /// The parameterless constructor seeks by scrubbing the application's shared media element.
        /// </summary>
        public TimelineViewModel() : this(static async target => { await App.ViewModel.MediaElement.Scrub(target); })
        {
        }

        /// <summary>Creates a timeline that seeks through the given delegate.</summary>
        internal TimelineViewModel(Func<TimeSpan, Task> seekAsync)
        {
            // The preferences are written straight into the fields, so the setters' side effects
            // do not run during construction: the preference is not written back and the markers
            // are not rebuilt.
            _seekAsync = seekAsync ?? throw new ArgumentNullException(nameof(seekAsync));
            _measurementSystem = UserPreferences.PreferredMeasurementSystem;
            _showHighlightMarkers = UserPreferences.ShowSmartEventMarkers;
            Playhead = TimeSpan.Zero;
        }

        public TimeSpan Playhead
        {
            get => _playhead;
            set
            {
                this.RaiseAndSetIfChanged(ref _playhead, value);
            }
        }

        public double PixelsPerSecond
        {
            get => _pixelsPerSecond;
            set
            {
                this.RaiseAndSetIfChanged(ref _pixelsPerSecond, value);
                // Marker positions are stored in pixels, so every zoom change moves them.
                RefreshHighlightPositions();
            }
        }

        public TimeSpan TotalDuration
        {
            get => _totalDuration;
            set
            {
                this.RaiseAndSetIfChanged(ref _totalDuration, value);
                // The scale is derived from TimelineWidth, so a width of 1200 with 60s of content
                // gives 20 px/s, and a zero duration gives 0.
                RecalculatePixelsPerSecond();
                this.RaisePropertyChanged(nameof(TimelineWidth));
            }
        }

        /// <summary>
        /// A plain field read by RecalculatePixelsPerSecond when TotalDuration is set. Assigning it
        /// does not raise a notification by itself.
        /// </summary>
        public double TimelineWidth;

        /// <summary>
        /// Builds the starting layout: a 25-pixel effects overlay track and a 60-pixel base video
        /// track holding one clip from source 0 that spans TotalDuration. VideoName, SourcePath and
        /// TotalDuration must be set before the call.
        /// </summary>
        public void CreateItems()
        {
            TrackViewModel Effects = new TrackViewModel("Effects")
            {
                IsBaseVideo = false,
                Height = 25,
            };
            Tracks.Add(Effects);


            TrackViewModel video = new TrackViewModel("Video")
            {
                IsBaseVideo = true,
                Height = 60
            };
            ClipViewModel clip = new ClipViewModel(VideoName, TimeSpan.Zero, TotalDuration, "#006e63")
            {
                SourcePath = SourcePath,
                SourceDuration = TotalDuration,
                SourceStart = TimeSpan.Zero,
                OriginalDuration = TotalDuration,
                MaxDuration = TotalDuration
            };
            video.Clips.Add(clip);
            Tracks.Add(video);
            // On a new timeline this is the first recalculation, so it fixes TotalDuration to the
            // clip's end and sets _initialTotalDurationSet.
            RecalculateTotalDuration();
        }

        public void LoadTimelineThumbnails(IEnumerable<TimelineItem> thumbnails)
        {
            // Sorted once by TimeStamp, and the same ordered list is passed to every base clip.
            var orderedThumbnails = thumbnails.OrderBy(item => item.TimeStamp).ToList();
            foreach (var track in Tracks.Where(track => track.IsBaseVideo))
            {
                foreach (var clip in track.Clips)
                {
                    clip.LoadTimelineThumbnails(orderedThumbnails);
                }
            }
        }

        public string VideoName { get; set; }
        public string SourcePath { get; set; }
        public List<TimelineItem> Timelines { get; set; }
        public List<Segment> VideoCutSegments { get; set; }
        /// <summary>
        /// Recomputed on each read. Unlike TotalDuration it can shrink after deletions.
        /// </summary>
        public TimeSpan ContentEnd => GetContentEnd();
        public void LoadSmartHighlights(IReadOnlyList<Alvilix.MP4Reader.KLV> telemetry)
        {
            // The raw telemetry is kept so that later changes to the measurement system can
            // analyse it again.
            _highlightTelemetry = telemetry;
            RefreshSmartHighlights();
        }

        /// <summary>
        /// Translates accepted telemetry moments into speed zones on the timeline.
        /// 1.0× is unchanged and 0.5× plays at half speed.
        /// </summary>
        public TelemetrySpeedPlan CreateSpeedPlan(bool slowMotionEnabled, bool accelerationRampsEnabled,
            TelemetrySpeedIntensity intensity)
        {
            // Analysed moments are shifted by the telemetry sync offset into source time. Because
            // && binds tighter than ||, a moment passes when slow motion is on and it is a speed,
            // g-force or altitude moment, or when ramps are on and it is an acceleration moment.
            // Moments whose source time lies in no base clip are dropped.
            var highlights = TelemetryHighlightAnalyzer.Analyze(_highlightTelemetry, MeasurementSystem)
                .Select(item => item with { SourceTime = item.SourceTime - Telemetry.Instance.EffectiveSyncOffset })
                .Where(item => slowMotionEnabled &&
                                   (item.Kind is TelemetryHighlightKind.Speed or TelemetryHighlightKind.GForce or TelemetryHighlightKind.Altitude) ||
                               accelerationRampsEnabled && item.Kind == TelemetryHighlightKind.Acceleration)
                .Select(item => TryMapSourceToTimeline(item.SourceTime, out var timeline) ? (item, timeline) : ((TelemetryHighlight item, TimeSpan timeline)?)null)
                .Where(item => item.HasValue)
                .Select(item => item!.Value)
                .ToList();

            // With no mappable moments the plan still records the chosen options and duration,
            // with an empty zone list.
            if (highlights.Count == 0)
                return new TelemetrySpeedPlan(slowMotionEnabled, accelerationRampsEnabled, intensity, TotalDuration, Array.Empty<TelemetrySpeedZone>());

            // Collects the positive gaps between neighbouring moments in timeline order and sorts
            // them. For moments at 10s, 14s and 30s the gaps are [4, 16].
            var spacing = highlights.OrderBy(item => item.timeline).Zip(highlights.OrderBy(item => item.timeline).Skip(1),
                    (left, right) => Math.Abs((right.timeline - left.timeline).TotalSeconds))
                .Where(seconds => seconds > 0)
                .OrderBy(seconds => seconds)
                .ToList();
            // Takes the element at Count/2, the upper median: [4, 16] gives 16. With a single
            // moment there are no gaps, and an eighth of the timeline is used.
            var median = spacing.Count > 0 ? spacing[spacing.Count / 2] : TotalDuration.TotalSeconds / 8;
            // Zone width is 45% of the median, kept between 1.5 and 5 seconds. A median of 16
            // gives 7.2, clamped to 5. A median of 4 gives 1.8.
            var seconds = Math.Clamp(median * .45, 1.5, 5.0);

            // The speed reached by the strongest moment of its kind: 0.75 for Gentle, 0.42 for
            // Dramatic and 0.58 for any other intensity.
            var depth = intensity switch { TelemetrySpeedIntensity.Gentle => .75, TelemetrySpeedIntensity.Dramatic => .42, _ => .58 };
            // Strength is scaled against the strongest moment of the same kind. The 0.0001 floor
            // keeps the later division from using zero or a negative maximum.
            var maximums = highlights.GroupBy(item => item.item.Kind)
                .ToDictionary(group => group.Key, group => Math.Max(.0001,
                    group.Max(item => item.item.Strength)));
            var zones = new List<TelemetrySpeedZone>();
            // Strongest moments are placed first, so when zones would collide the weaker moment is
            // skipped.
            foreach (var item in highlights.OrderByDescending(item => item.item.Strength))
            {
                var half = TimeSpan.FromSeconds(seconds / 2);
                // Each zone is centred on the moment and clipped to the range from 0 to
                // TotalDuration.
                var start = item.timeline > half ? item.timeline - half : TimeSpan.Zero;
                var end = item.timeline + half < TotalDuration ? item.timeline + half : TotalDuration;
                // Drops empty zones and any zone that overlaps one already placed. Zones that only
                // touch at an edge are allowed.
                if (end <= start || zones.Any(it => start < it.End && end > it.Start)) continue;
                var normalized = Math.Clamp(item.item.Strength / maximums[item.item.Kind], 0, 1);
                // Scales the slowdown from 65% of the full depth for the weakest moment to 100%
                // for the strongest. With depth 0.58, normalized 1 gives 0.58 and normalized 0
                // gives 1 − 0.42 × 0.65 = 0.727.
                var speed = 1 - ((1 - depth) * (.65 + normalized * .35));
                zones.Add(new TelemetrySpeedZone(
                    item.item.Kind == TelemetryHighlightKind.Acceleration ? TelemetrySpeedEffectKind.Acceleration : TelemetrySpeedEffectKind.Deceleration,
                    start, end, speed, item.item.Label, item.item.Description));
            }

            // Zones are returned in timeline order, though they were built in order of strength.
            return new TelemetrySpeedPlan(slowMotionEnabled, accelerationRampsEnabled, intensity, TotalDuration,
                zones.OrderBy(item => item.Start).ToList());
        }

        /// <summary>
        /// Records the plan only. Clips are unchanged, but the plan is part of the undo snapshot
        /// and of the saved file.
        /// </summary>
        public void ApplySpeedPlan(TelemetrySpeedPlan plan)
        {
            PushUndoState();
            ActiveSpeedPlan = plan;
            this.RaisePropertyChanged(nameof(CanUndo));
            AutoSave();
        }

        private void RefreshSmartHighlights()
        {
            HighlightMarkers.Clear();
            // Each marker keeps the sync-shifted source time. RefreshHighlightPositions converts
            // it to timeline pixels later.
            foreach (var moment in TelemetryHighlightAnalyzer.Analyze(_highlightTelemetry, MeasurementSystem)
                         .Select(item => item with { SourceTime = item.SourceTime - Telemetry.Instance.EffectiveSyncOffset }))
                HighlightMarkers.Add(new HighlightMarkerViewModel(moment));
            RefreshHighlightPositions();
        }

        public StoryPlan CreateStoryPlan(StoryTemplateKind templateKind, TimeSpan targetDuration,
            StoryTreatment treatment = null)
        {
            var baseTrack = Tracks.FirstOrDefault(track => track.IsBaseVideo);
            // Uses the largest source extent of any base clip: for a clip with SourceStart 40s,
            // Duration 20s and SourceDuration 50s, the extent is 60s. When there is no base track
            // or it has no clips, the null-conditional comparison is false and TotalDuration is
            // used.
            var sourceDuration = baseTrack?.Clips.Count > 0
                ? baseTrack.Clips.Max(clip => new[] { clip.SourceDuration, clip.OriginalDuration, clip.SourceStart + clip.Duration }.Max())
                : TotalDuration;

            return AdaptiveStoryPlanner.CreatePlan(
                _highlightTelemetry,
                sourceDuration,
                templateKind,
                targetDuration,
                MeasurementSystem,
                treatment,
                Telemetry.Instance.EffectiveSyncOffset);
        }

        public bool ApplyStoryPlan(StoryPlan plan)
        {
            // Returns false without touching history when the plan is empty or there is no base
            // track.
            if (plan.Segments.Count == 0) return false;
            var baseTrack = Tracks.FirstOrDefault(track => track.IsBaseVideo);
            if (baseTrack == null) return false;

            var originalClip = baseTrack.Clips.FirstOrDefault();
            // Name, path and colour come from the first base clip, with fallbacks for an empty
            // track.
            var name = originalClip?.Name ?? VideoName ?? "Video";
            var sourcePath = originalClip?.SourcePath ?? SourcePath ?? string.Empty;
            var sourceDuration = plan.SourceDuration;
            var color = originalClip?.ColorHex ?? "#006E63";

            // A non-Smart Cuts edit never changes which source frames are played, so it is recorded
            // as navigable chapters over the current cut timeline.
            if (!plan.Treatment.UseSmartCuts)
            {
                // Each segment is placed at the timeline position of its source start. Segments
                // whose start lies in no current base clip are dropped.
                var chapters = plan.Segments
                    .Select(segment =>
                        TryMapSourceToTimeline(segment.SourceStart, out var timelineStart)
                            ? segment with { TimelineStart = timelineStart }
                            : null)
                    .Where(segment => segment != null)
                    .Cast<StorySegment>()
                    .ToList();
                if (chapters.Count == 0) return false;

                PushUndoState();
                ActiveStoryPlan = plan with { Segments = chapters };
                this.RaisePropertyChanged(nameof(CanUndo));
                AutoSave();
                // Always true here, since an empty chapter list returned earlier.
                return chapters.Count > 0;
            }

            // Smart Cuts path: the base track is replaced by one clip per segment in source order,
            // placed end to end from timeline zero.
            PushUndoState();
            ActiveStoryPlan = plan;
            baseTrack.Clips.Clear();
            var timelineCursor = TimeSpan.Zero;
            // Thumbnails come from the application view model. Without one, clips are created with
            // none.
            var timelineThumbnails = App.ViewModel?.Timelines?.AsEnumerable() ?? Enumerable.Empty<TimelineItem>();
            foreach (var segment in plan.Segments.OrderBy(item => item.SourceStart))
            {
                var clip = new ClipViewModel(
                    $"{name} · {segment.Label}",
                    timelineCursor,
                    segment.Duration,
                    color)
                {
                    SourcePath = sourcePath,
                    SourceStart = segment.SourceStart,
                    SourceEnd = segment.SourceEnd,
                    SourceDuration = sourceDuration,
                    OriginalDuration = sourceDuration,
                    MaxDuration = segment.Duration,
                    IsSelected = false
                };
                clip.LoadTimelineThumbnails(timelineThumbnails);
                baseTrack.Clips.Add(clip);
                // Segments of 5s and 3s produce clips starting at 0 and 5, and the timeline ends
                // at 8.
                timelineCursor += segment.Duration;
            }

            // The cut list keeps the plan's segment order, in seconds of source time.
            VideoCutSegments = plan.Segments.Select(segment => new Segment
            {
                SourceStart = segment.SourceStart.TotalSeconds,
                SourceEnd = segment.SourceEnd.TotalSeconds
            }).ToList();
            // Setting the flag and then assigning TotalDuration directly lets the timeline shrink
            // to the cut length, which RecalculateTotalDuration would not allow.
            _initialTotalDurationSet = true;
            TotalDuration = timelineCursor;
            Playhead = TimeSpan.Zero;
            // Raises the notification only. With all new clips unselected the getter returns
            // false.
            CanDelete = false;
            RefreshHighlightPositions();
            this.RaisePropertyChanged(nameof(ContentEnd));
            this.RaisePropertyChanged(nameof(CanUndo));
            AutoSave();
            return true;
        }

        private void RefreshHighlightPositions()
        {
            foreach (var marker in HighlightMarkers)
            {
                var mapped = TryMapSourceToTimeline(marker.SourceTime, out var timelineTime);
                // Moments outside the current cut receive position 0 and a false mapped flag.
                marker.UpdatePosition(timelineTime.TotalSeconds, PixelsPerSecond, mapped);
            }
        }

        /// <summary>
        /// Finds the base clip whose source range contains the time and keeps the offset into it. A
        /// clip at timeline 5s with SourceStart 30s and Duration 10s maps source 33s to timeline
        /// 8s. Both range ends are inclusive, so a source time on a shared edge maps into the
        /// earlier clip by Start.
        /// </summary>
        private bool TryMapSourceToTimeline(TimeSpan sourceTime, out TimeSpan timelineTime)
        {
            var clips = Tracks.FirstOrDefault(track => track.IsBaseVideo)?.Clips
                .OrderBy(clip => clip.Start).ToList();
            if (clips == null || clips.Count == 0)
            {
                // With no base clips, source and timeline time are the same, and the time is
                // accepted only within the range from 0 to TotalDuration.
                timelineTime = sourceTime;
                return sourceTime >= TimeSpan.Zero && sourceTime <= TotalDuration;
            }

            foreach (var clip in clips)
            {
                var sourceEnd = clip.SourceStart + clip.Duration;
                if (sourceTime < clip.SourceStart || sourceTime > sourceEnd) continue;
                timelineTime = clip.Start + (sourceTime - clip.SourceStart);
                return true;
            }

            timelineTime = TimeSpan.Zero;
            return false;
        }

        public void ClipEdit()
        {
            // Raises notifications only, so bindings that depend on clip state read it again after
            // an edit done elsewhere.
            this.RaisePropertyChanged(nameof(IsTrimming));
            this.RaisePropertyChanged(nameof(CanResetTimeline));
        }

        /// <summary>
        /// Persists the latest timeline state asynchronously. Successive timeline changes
        /// wait briefly and only the newest in-memory snapshot is written.
        /// </summary>
        public void AutoSave()
        {
            // Raised before the path check, so the reset command updates even for unsaved
            // projects.
            this.RaisePropertyChanged(nameof(CanResetTimeline));
            if (string.IsNullOrWhiteSpace(ProjectFilePath))
                return;

            // Cancelling the previous source stops its pending write during its delay or while it
            // waits for the gate.
            _autoSaveCancellation?.Cancel();
            _autoSaveCancellation?.Dispose();
            _autoSaveCancellation = new CancellationTokenSource();
            // The model is built now, on the caller's thread, so the later background write saves
            // this moment's state even if edits follow.
            var model = CreateSaveModel();
            // Started without awaiting. Failures are handled inside the task.
            _ = SaveSnapshotAfterDelayAsync(ProjectFilePath, model, _autoSaveCancellation.Token);
        }

        private async Task SaveSnapshotAfterDelayAsync(string filePath, TimelineSaveModel model, CancellationToken cancellationToken)
        {
            try
            {
                // The 500 ms wait collects rapid edits. A newer AutoSave cancels this one before
                // it writes.
                await Task.Delay(500, cancellationToken);
                await _saveGate.WaitAsync(cancellationToken);
                try
                {
                    // Serialising and writing run on the thread pool. The token only stops the
                    // work if it has not started yet.
                    await Task.Run(() => SaveModelAtomically(filePath, model), cancellationToken);
                    App.ViewModel?.TouchCurrentProject();
                }
                finally
                {
                    _saveGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // A newer timeline edit superseded this snapshot.
            }
            catch (Exception exception)
            {
                // Failures are logged and not rethrown, so the editing session continues with the
                // file not updated.
                App.Log.Error("Timeline autosave failed: " + exception.Message);
            }
        }

        public bool CanResetTimeline
        {
            get
            {
                var baseTrack = Tracks.FirstOrDefault(t => t.IsBaseVideo);
                var clips = baseTrack?.Clips;
                if (clips == null || clips.Count == 0)
                    return false;

                // The original source length is the largest source extent of any base clip.
                var originalEnd = clips.Max(clip => new[] { clip.SourceDuration, clip.OriginalDuration, clip.SourceStart + clip.Duration }.Max());
                if (originalEnd <= TimeSpan.Zero)
                    return false;

                // The untouched state is one base clip at timeline 0 and source 0 covering the
                // whole source, for example Start 0, SourceStart 0, Duration 60 with an original
                // end of 60.
                var isOriginalSingleClip = clips.Count == 1 &&
                                           clips[0].Start == TimeSpan.Zero &&
                                           clips[0].SourceStart == TimeSpan.Zero &&
                                           clips[0].Duration == originalEnd;

                // Even an untouched layout can be reset when a story plan, speed plan or cut list
                // is still recorded.
                return !isOriginalSingleClip ||
                       ActiveStoryPlan != null ||
                       ActiveSpeedPlan != null ||
                       VideoCutSegments?.Count > 0;
            }
        }

        /// <summary>
        /// Restores the base video track to the full original video and clears story cuts/plans.
        /// Overlay tracks are preserved. No-op when the timeline is already at the original state.
        /// </summary>
        public void ResetBaseVideoToOriginal()
        {
            var baseTrack = Tracks.FirstOrDefault(t => t.IsBaseVideo);
            if (baseTrack == null || baseTrack.Clips.Count == 0)
                return;

            // Clips are sorted by source start, so the name, colour and path fallbacks come from
            // the clip earliest in the source.
            var clips = baseTrack.Clips.OrderBy(clip => clip.SourceStart).ToList();
            var firstClip = clips[0];
            var originalEnd = clips.Max(clip => new[] { clip.SourceDuration, clip.OriginalDuration, clip.SourceStart + clip.Duration }.Max());
            if (originalEnd <= TimeSpan.Zero)
                return;

            // Checked before PushUndoState, so a reset with nothing to change leaves the history
            // untouched.
            if (!CanResetTimeline)
                return;

            PushUndoState();

            baseTrack.Clips.Clear();
            var restored = new ClipViewModel(
                string.IsNullOrWhiteSpace(VideoName) ? firstClip.Name : VideoName,
                TimeSpan.Zero,
                originalEnd,
                firstClip.ColorHex)
            {
                SourcePath = firstClip.SourcePath,
                SourceStart = TimeSpan.Zero,
                SourceEnd = originalEnd,
                SourceDuration = originalEnd,
                OriginalDuration = originalEnd,
                MaxDuration = originalEnd,
                IsSelected = false
            };
            // The timeline's own thumbnail list is preferred, then the application's, then none.
            var timelineThumbnails = Timelines?.AsEnumerable() ?? App.ViewModel?.Timelines?.AsEnumerable() ?? Enumerable.Empty<TimelineItem>();
            restored.LoadTimelineThumbnails(timelineThumbnails);
            baseTrack.Clips.Add(restored);

            ActiveStoryPlan = null;
            ActiveSpeedPlan = null;
            // An empty list, not null, so CanResetTimeline sees no cuts.
            VideoCutSegments = new List<Segment>();
            Playhead = TimeSpan.Zero;
            CanDelete = false;

            // This only grows TotalDuration, so the restored full length is reflected when it is
            // longer than the current value.
            RecalculateTotalDuration();
            RefreshHighlightPositions();
            this.RaisePropertyChanged(nameof(ContentEnd));

            AutoSave();
        }

        /// <summary>
        /// Takes the latest clip end across every track, overlays included.
        /// </summary>
        public void RecalculateTotalDuration()
        {
            this.RaisePropertyChanged(nameof(CanResetTimeline));
            TimeSpan newDuration = TimeSpan.Zero;

            foreach (var track in Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    if (clip.End > newDuration)
                        newDuration = clip.End;
                }
            }

            // Only the first call may shrink the duration. Later calls keep the larger value: a
            // 60s timeline trimmed to 40s of clips stays at 60s.
            if (!_initialTotalDurationSet)
            {
                // First time: set it to whatever it is
                _initialTotalDurationSet = true;
                TotalDuration = newDuration;
            }
            else if (newDuration > TotalDuration)
            {
                TotalDuration = newDuration;
            }

            // Marker positions depend on the clip layout, so they are refreshed after each
            // recalculation.
            RefreshHighlightPositions();
        }



        private void RecalculatePixelsPerSecond()
        {
            if (TotalDuration.TotalSeconds > 0)
            {
                // Setting PixelsPerSecond also repositions the highlight markers.
                PixelsPerSecond = TimelineWidth / TotalDuration.TotalSeconds;
            }
            else
            {
                PixelsPerSecond = 0;
            }
        }

        private TimeSpan GetContentEnd()
        {
            var visualBaseTracks = Tracks.Where(t => t.IsBaseVideo).ToList();

            // With no track flagged as base video, the last track is used as the content track.
            if (visualBaseTracks.Count == 0 && Tracks.Count > 0)
            {
                visualBaseTracks.Add(Tracks[^1]);
            }

            TimeSpan contentEnd = TimeSpan.Zero;

            foreach (var track in visualBaseTracks)
            {
                foreach (var clip in track.Clips)
                {
                    if (clip.End > contentEnd)
                        contentEnd = clip.End;
                }
            }

            return contentEnd;
        }

        public void ClearSelection()
        {
            foreach (var track in Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    clip.IsSelected = false;
                }
            }
            // Raises CanDelete for bindings, since selection changed.
            CanDelete = false;
        }

        /// <summary>
        /// Repack clips edge-to-edge on the base video track after structural edits
        /// (split, trim start, clip deletion). Duration is canonical; gaps are removed.
        /// </summary>
        public void RepackClips(IList<ClipViewModel> clips)
        {
            if (clips == null || clips.Count == 0) return;

            var ordered = clips.OrderBy(c => c.Start).ToList();
            var cursor = TimeSpan.Zero;
            foreach (var clip in ordered)
            {
                clip.Start = cursor;
                cursor += clip.Duration;
            }
        }

        /// <summary>Repack clips so the first starts at zero and each ends adjacent to the next.</summary>
        public void NormalizeTrack(TrackViewModel track)
        {
            TimeSpan cursor = TimeSpan.Zero;
            foreach (var clip in track.Clips)
            {
                clip.Start = cursor;
                cursor += clip.Duration;
            }
        }

        /// <summary>
        /// Normalize only the track that owns the clip, preserving overlay alignment.
        /// </summary>
        public void NormalizeTrackForClip(ClipViewModel clip)
        {
            foreach (var track in Tracks)
            {
                if (!track.Clips.Contains(clip)) continue;
                if (track.IsBaseVideo)
                {
                    RepackClips(track.Clips);
                    RecalculateTotalDuration();
                }
                return;
            }
        }

        /// <summary>
        /// Any track is searched, overlays included. The playhead must lie strictly inside the
        /// clip, so a playhead on a clip edge finds nothing.
        /// </summary>
        private ClipViewModel FindSelectedClipCoveringPlayhead()
        {
            foreach (var track in Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    if (clip.IsSelected && Playhead > clip.Start && Playhead < clip.End)
                        return clip;
                }
            }
            return null;
        }

        /// <summary>
        /// Any new edit clears the redo stack, so redo is only possible straight after an undo.
        /// </summary>
        public void PushUndoState()
        {
            if (_isRestoring)
                return;

            _undoStack.Push(CaptureSnapshot());
            _redoStack.Clear();
            this.RaisePropertyChanged(nameof(CanUndo));
            this.RaisePropertyChanged(nameof(CanRedo));
            this.RaisePropertyChanged(nameof(CanDelete));
        }

        private TimelineSnapshot CaptureSnapshot()
        {
            var snap = new TimelineSnapshot
            {
                TotalDuration = TotalDuration,
                InitialTotalDurationSet = _initialTotalDurationSet,
                ActiveStoryPlan = ActiveStoryPlan,
                ActiveSpeedPlan = ActiveSpeedPlan
            };
            // Each cut segment is copied, so later edits to the live list do not change the
            // snapshot.
            VideoCutSegments?.ForEach(x => snap.VideoCutSegment.Add(new Segment
            {
                SourceEnd = x.SourceEnd,
                SourceStart = x.SourceStart
            }));
            foreach (var track in Tracks)
            {
                var tSnap = new TrackSnapshot
                {
                    Name = track.Name,
                    IsBaseVideo = track.IsBaseVideo,
                    Height = track.Height
                };
                foreach (var clip in track.Clips)
                {
                    tSnap.Clips.Add(new ClipSnapshot
                    {
                        Name = clip.Name,
                        ColorHex = clip.ColorHex,
                        Start = clip.Start,
                        Duration = clip.Duration,
                        MaxDuration = clip.MaxDuration,
                        SourceStart = clip.SourceStart,
                        SourceDuration = clip.SourceDuration,
                        OriginalDuration = clip.OriginalDuration,
                        IsSelected = clip.IsSelected
                    });
                }
                snap.Tracks.Add(tSnap);
            }
            return snap;
        }

        /// <summary>
        /// Rebuilds every track and clip from the snapshot. _isRestoring is cleared in finally even
        /// when rebuilding throws.
        /// </summary>
        private void RestoreSnapshot(TimelineSnapshot snap)
        {
            _isRestoring = true;
            try
            {
                _initialTotalDurationSet = snap.InitialTotalDurationSet;
                ActiveStoryPlan = snap.ActiveStoryPlan;
                ActiveSpeedPlan = snap.ActiveSpeedPlan;
                // The saved duration is set before the tracks are rebuilt, and
                // RecalculateTotalDuration may then grow it to the restored clips' end.
                TotalDuration = snap.TotalDuration;
                VideoCutSegments = snap.VideoCutSegment;
                Tracks.Clear();
                foreach (var tSnap in snap.Tracks)
                {
                    var height = tSnap.Height;
                    // A stored height of zero or less falls back to 60 for the base track and 25
                    // for overlays.
                    if (height <= 0)
                        height = tSnap.IsBaseVideo ? 60 : 25;
                    var track = new TrackViewModel(tSnap.Name)
                    {
                        IsBaseVideo = tSnap.IsBaseVideo,
                        Height = height
                    };
                    foreach (var cSnap in tSnap.Clips)
                    {
                        var clip = new ClipViewModel(
                            cSnap.Name,
                            cSnap.Start,
                            cSnap.Duration,
                            cSnap.ColorHex)
                        {
                            MaxDuration = cSnap.MaxDuration,
                            SourceStart = cSnap.SourceStart ?? cSnap.Start,
                            SourceDuration = cSnap.SourceDuration > TimeSpan.Zero
                                ? cSnap.SourceDuration
                                : cSnap.OriginalDuration,
                            OriginalDuration = cSnap.OriginalDuration > TimeSpan.Zero
                                ? cSnap.OriginalDuration
                                : cSnap.Duration,
                            IsSelected = cSnap.IsSelected
                        };
                        track.Clips.Add(clip);
                    }
                    if (track.IsBaseVideo)
                        RepackClips(track.Clips);
                    Tracks.Add(track);
                }
                VideoCutSegments = VideoCutSegments.OrderBy(c=>c.SourceStart).ToList();
                RecalculateTotalDuration();
                this.RaisePropertyChanged(nameof(Tracks));
                this.RaisePropertyChanged(nameof(ContentEnd));
            }
            finally
            {
                _isRestoring = false;
            }
        }

        public void Undo()
        {
            if (_undoStack.Count == 0)
                return;

            // The current state is moved to the redo stack before the older one is applied, so
            // Redo can return to it.
            var current = CaptureSnapshot();
            _redoStack.Push(current);
            var previous = _undoStack.Pop();
            RestoreSnapshot(previous);

            this.RaisePropertyChanged(nameof(CanUndo));
            this.RaisePropertyChanged(nameof(CanRedo));
            this.RaisePropertyChanged(nameof(CanDelete));
            // Undo and redo are saved like any other edit.
            AutoSave();
        }

        public void Redo()
        {
            if (_redoStack.Count == 0)
                return;

            var current = CaptureSnapshot();
            _undoStack.Push(current);
            var next = _redoStack.Pop();
            RestoreSnapshot(next);

            this.RaisePropertyChanged(nameof(CanUndo));
            this.RaisePropertyChanged(nameof(CanRedo));
            this.RaisePropertyChanged(nameof(CanDelete));
            AutoSave();
        }


        /// <summary>
        /// Finds the base video clip under the playhead, preferring a selected one.
        /// </summary>
        private (TrackViewModel track, ClipViewModel clip)? FindClipToSplit()
        {
            var visualBaseTracks = Tracks.Where(t => t.IsBaseVideo).ToList();
            if (visualBaseTracks.Count == 0 && Tracks.Count > 0)
            {
                visualBaseTracks.Add(Tracks[^1]);
            }

            if (visualBaseTracks.Count == 0)
                return null;

            TrackViewModel fallbackTrack = null;
            ClipViewModel fallbackClip = null;

            foreach (var track in visualBaseTracks)
            {
                foreach (var clip in track.Clips)
                {
                    if (Playhead <= clip.Start || Playhead >= clip.End)
                        continue;

                    if (clip.IsSelected)
                        return (track, clip);

                    if (fallbackClip == null)
                    {
                        fallbackTrack = track;
                        fallbackClip = clip;
                    }
                }
            }

            if (fallbackClip != null && fallbackTrack != null)
                return (fallbackTrack, fallbackClip);

            return null;
        }

        public void SplitSelectedClipAtPlayhead()
        {
            var target = FindClipToSplit();
            if (target == null)
                return;

            // The snapshot is taken before the bounds checks below, so a split that returns early
            // still leaves an undo entry.
            PushUndoState();

            var (track, clip) = target.Value;
            var clipStart = clip.Start;
            var clipEnd = clip.End;

            if (Playhead <= clipStart || Playhead >= clipEnd)
                return;

            // For a clip at timeline 10s with Duration 20s and SourceStart 100s, a playhead at 16s
            // gives a first part of 6s (source 100 to 106) and a second part of 14s.
            var firstDuration = Playhead - clipStart;
            var secondDuration = clipEnd - Playhead;

            if (firstDuration <= TimeSpan.Zero || secondDuration <= TimeSpan.Zero)
                return;

            clip.Duration = firstDuration;
            clip.MaxDuration = firstDuration;
            var sourceStart = clip.SourceStart;
            var fullSourceDuration = clip.SourceDuration;
            clip.Duration = firstDuration;
            clip.SourceDuration = fullSourceDuration;

            // The second part starts on the timeline at the playhead, and its source start moves
            // past the first part: in the example, 106s. It is inserted straight after the
            // original.
            var newClip = new ClipViewModel(clip.Name, Playhead, secondDuration, clip.ColorHex)
            {
                SourceStart = sourceStart + clip.Duration,
                SourceDuration = fullSourceDuration,
                MaxDuration = secondDuration,
                OriginalDuration = clip.OriginalDuration,
            };

            int index = track.Clips.IndexOf(clip);
            track.Clips.Insert(index + 1, newClip);

            ClearSelection();
            // The new second part becomes the only selected clip and enables delete.
            CanDelete = newClip.IsSelected = true;

            RecalculateTotalDuration();
            AutoSave();
        }



        public void TrimStartToPlayhead()
        {
            var clip = FindSelectedClipCoveringPlayhead();
            if (clip == null)
                return;
            if (Playhead <= clip.Start || Playhead >= clip.End)
                return;

            PushUndoState();

            // A clip at timeline 10s with Duration 20s and SourceStart 100s, trimmed at 14s,
            // becomes SourceStart 104s, Start 14s and Duration 16s. On the base track, repacking
            // then closes the 4s gap.
            var sourceAtPlayhead = Playhead - clip.Start;
            clip.SourceStart += sourceAtPlayhead;
            clip.Start = Playhead;
            clip.Duration -= sourceAtPlayhead;

            NormalizeTrackForClip(clip);
            AutoSave();
        }

        public void TrimEndToPlayhead()
        {
            var clip = FindSelectedClipCoveringPlayhead();
            if (clip == null)
                return;
            if (Playhead <= clip.Start || Playhead >= clip.End)
                return;

            PushUndoState();

            // The clip keeps its start and source start. Only its length ends at the playhead, and
            // a base-track repack pulls the following clips back.
            clip.Duration = Playhead - clip.Start;
            NormalizeTrackForClip(clip);
            AutoSave();
        }

        /// <summary>
        /// Shifts following clips only on the base video track so Start matches where the main clip now ends.
        /// </summary>
        public void ShiftFollowingClipsOnBaseVideo(ClipViewModel clip, TimeSpan delta)
        {
            if (delta == TimeSpan.Zero)
                return;

            foreach (var track in Tracks)
            {
                if (!track.IsBaseVideo)
                    continue;

                int index = track.Clips.IndexOf(clip);
                if (index < 0)
                    continue;

                for (int i = index + 1; i < track.Clips.Count; i++)
                {
                    track.Clips[i].Start += delta;
                }
                return;
            }
        }

        /// <summary>
        /// False only when the clip is the last one left on a base track. Clips on overlay tracks
        /// can always be deleted.
        /// </summary>
        public bool CanDeleteClip(ClipViewModel clip)
        {
            var tracks = Tracks.ToList();
            if (tracks.Count == 0 && Tracks.Count > 0)
                tracks.Add(Tracks[^1]);

            foreach (var track in tracks)
            {
                if (track.IsBaseVideo && track.Clips.Contains(clip))
                    return track.Clips.Count > 1;
            }

            return true;
        }

        public bool IsClipOnBaseVideoTrack(ClipViewModel clip)
        {
            foreach (var track in Tracks)
            {
                if (track.IsBaseVideo && track.Clips.Contains(clip))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only the first track in Tracks order that has selected clips is changed, then the method
        /// returns. A delete that would empty a base track is refused before any undo entry is
        /// made.
        /// </summary>
        public void DeleteSelectedClips()
        {
            var baseTracks = Tracks.ToList();
            if (baseTracks.Count == 0 && Tracks.Count > 0)
                baseTracks.Add(Tracks[^1]);

            foreach (var track in baseTracks)
            {
                var selected = track.Clips.Where(c => c.IsSelected).ToList();
                if (selected.Count == 0)
                    continue;

                int remaining = track.Clips.Count - selected.Count;
                if (track.IsBaseVideo && remaining < 1)
                    return;

                PushUndoState();

                // The source position and the nearest surviving clip before the playhead are taken
                // before removal, since repacking changes every later timeline position.
                bool playheadInsideRemoved = track.IsBaseVideo && selected.Any(c => Playhead >= c.Start && Playhead < c.End);
                double sourceBefore = track.IsBaseVideo ? TimeLineToSource(Playhead.TotalSeconds) : 0;
                var sourceAnchor = track.IsBaseVideo
                    ? track.Clips.Except(selected).Where(c => c.End <= Playhead).OrderBy(c => c.End).LastOrDefault()
                    : null;

                foreach (var clip in selected)
                    track.Clips.Remove(clip);

                if (track.IsBaseVideo)
                    RepackClips(track.Clips);

                // This cannot shrink TotalDuration, so the clamp below uses ContentEnd, which
                // reflects the shorter content.
                RecalculateTotalDuration();

                var timelineEndAfter = ContentEnd;
                if (playheadInsideRemoved)
                {
                    // Playhead was over deleted footage: show the same instant at the end of
                    // the preceding content (picture shows that preceding frame).
                    Playhead = sourceAnchor?.End ?? TimeSpan.Zero;
                }
                else if (track.IsBaseVideo)
                {
                    // Packing shortens the timeline. Keep the playhead on the same source frame
                    // so the preview does not jump to stale or blank footage.
                    Playhead = TimeSpan.FromSeconds(SourceToVisualTimeLine(sourceBefore));
                }
                else if (timelineEndAfter > TimeSpan.Zero && Playhead > timelineEndAfter)
                {
                    Playhead = timelineEndAfter;
                }

                AutoSave();
                CanDelete = false;
                return;
            }
        }

        /// <summary>
        /// Reassign overlay clips to dedicated tracks (one non-overlapping lane each).
        /// Base video track is untouched.
        /// </summary>
        public void AutoLayoutOverlayTracks()
        {
            // Clips are moved from the overlay tracks into lanes so that clips in the same lane
            // never overlap. Overlay tracks with no clips left are removed.
            var overlayTracks = Tracks.Where(t => !t.IsBaseVideo).ToList();
            if (overlayTracks.Count == 0)
                return;

            var overlayClips = overlayTracks.SelectMany(t => t.Clips).ToList();
            if (overlayClips.Count == 0)
                return;

            foreach (var track in overlayTracks)
                track.Clips.Clear();

            // Greedy interval partitioning: laneEnds[i] holds the end time of the last clip in lane i.
            var lanes = new List<List<ClipViewModel>>();
            var laneEnds = new List<TimeSpan>();

            // First fit in start order: each clip goes to the first lane whose last clip has
            // ended. Clips at 0–5, 3–8 and 6–9 give lane 0 = {0–5, 6–9} and lane 1 = {3–8}.
            foreach (var clip in overlayClips.OrderBy(c => c.Start))
            {
                int assigned = -1;
                for (int i = 0; i < laneEnds.Count; i++)
                {
                    // A clip may start exactly where the previous one in the lane ends.
                    if (clip.Start >= laneEnds[i])
                    {
                        assigned = i;
                        break;
                    }
                }

                if (assigned == -1)
                {
                    assigned = laneEnds.Count;
                    laneEnds.Add(clip.End);
                    lanes.Add(new List<ClipViewModel>());
                }
                else
                {
                    laneEnds[assigned] = clip.End;
                }

                lanes[assigned].Add(clip);
            }

            var baseTrack = Tracks.FirstOrDefault(t => t.IsBaseVideo);
            // New lanes are inserted just before the base track, or at the end when there is none.
            int insertAt = baseTrack != null ? Tracks.IndexOf(baseTrack) : Tracks.Count;
            // New overlay tracks copy the height of the first existing overlay track.
            double height = overlayTracks[0].Height;

            while (overlayTracks.Count < lanes.Count)
            {
                var newTrack = new TrackViewModel("Overlay " + (overlayTracks.Count + 1).ToString())
                {
                    IsBaseVideo = false,
                    Height = height,
                };
                Tracks.Insert(insertAt, newTrack);
                overlayTracks.Add(newTrack);
                insertAt++;
            }

            for (int i = 0; i < lanes.Count; i++)
            {
                var track = overlayTracks[i];
                foreach (var clip in lanes[i].OrderBy(c => c.Start).ToList())
                    track.Clips.Add(clip);
            }

            // Remove unused overlay tracks.
            for (int i = overlayTracks.Count - 1; i >= lanes.Count; i--)
            {
                var extra = overlayTracks[i];
                if (extra.Clips.Count == 0)
                {
                    Tracks.Remove(extra);
                    overlayTracks.RemoveAt(i);
                }
            }
        }

        public TimelineSaveModel CreateSaveModel()
        {
            var model = new TimelineSaveModel
            {
                TotalDuration = TotalDuration,
                InitialTotalDurationSet = _initialTotalDurationSet,
                ActiveStoryPlan = ActiveStoryPlan,
                ActiveSpeedPlan = ActiveSpeedPlan
            };

            // Each cut segment is copied into the model, so the model does not share the live
            // list.
            VideoCutSegments?.ForEach(x => model.VideoCutSegments.Add(new Segment
            {
                SourceStart = x.SourceStart,
                SourceEnd = x.SourceEnd
            }));

            foreach (var track in Tracks)
            {
                var tSave = new TrackSaveModel
                {
                    Name = track.Name,
                    IsBaseVideo = track.IsBaseVideo,
                    Height = track.Height
                };
                foreach (var clip in track.Clips)
                {
                    tSave.Clips.Add(new ClipSaveModel
                    {
                        Name = clip.Name,
                        ColorHex = clip.ColorHex,
                        Start = clip.Start,
                        End = clip.End,
                        Duration = clip.Duration,
                        MaxDuration = clip.MaxDuration,
                        OriginalDuration = clip.OriginalDuration,
                        SourceStart = clip.SourceStart,
                        SourceDuration = clip.SourceDuration,
                        IsSelected = clip.IsSelected
                    });
                }
                model.Tracks.Add(tSave);
            }

            // Persist the recent undo/redo history with the project.
            model.UndoHistory = _undoStack.Take(MaxPersistentUndo).Reverse().ToList();
            model.RedoHistory = _redoStack.Take(MaxPersistentUndo).Reverse().ToList();
            return model;
        }

        public void LoadFromSaveModel(TimelineSaveModel model)
        {
            _isRestoring = true;
            try
            {
            // Applied with _isRestoring set, so the property changes below do not record undo
            // entries.
            _initialTotalDurationSet = model.InitialTotalDurationSet;
            ActiveStoryPlan = model.ActiveStoryPlan;
            ActiveSpeedPlan = model.ActiveSpeedPlan;
            TotalDuration = model.TotalDuration;

            // Reset playhead
            Playhead = TimeSpan.Zero;
            VideoCutSegments = model.VideoCutSegments;
            Tracks.Clear();
            foreach (var tSave in model.Tracks)
            {
                var height = tSave.Height;
                if (height <= 0)
                    height = tSave.IsBaseVideo ? 60 : 25;
                var track = new TrackViewModel(tSave.Name)
                {
                    IsBaseVideo = tSave.IsBaseVideo,
                    Height = height
                };
                foreach (var cSave in tSave.Clips)
                {
                    var clip = new ClipViewModel(
                        cSave.Name,
                        cSave.Start,
                        cSave.Duration,
                        cSave.ColorHex)
                    {
                        MaxDuration = cSave.MaxDuration
                    };
                    // A zero stored original length falls back to the clip's duration, and an
                    // unset source start falls back to the timeline start.
                    clip.OriginalDuration = cSave.OriginalDuration != TimeSpan.Zero
                        ? cSave.OriginalDuration
                        : cSave.Duration;
                    clip.SourceStart = cSave.SourceStart ?? cSave.Start;
                    clip.SourceDuration = cSave.SourceDuration > TimeSpan.Zero
                        ? cSave.SourceDuration
                        : (cSave.OriginalDuration > TimeSpan.Zero
                            ? cSave.OriginalDuration
                            : cSave.Duration);
                    // Never restore selection from disk.
                    clip.IsSelected = false;
                    track.Clips.Add(clip);
                }
                if (track.IsBaseVideo)
                    RepackClips(track.Clips);
                Tracks.Add(track);
            }

            RecalculateTotalDuration();
            this.RaisePropertyChanged(nameof(Tracks));
            this.RaisePropertyChanged(nameof(ContentEnd));

            // The history from the file replaces any in-memory history. A file without history
            // leaves both stacks empty.
            _undoStack.Clear();
            _redoStack.Clear();
            if (model.UndoHistory != null)
            {
                foreach (var state in model.UndoHistory)
                    _undoStack.Push(state);
            }
            if (model.RedoHistory != null)
            {
                foreach (var state in model.RedoHistory)
                    _redoStack.Push(state);
            }
            this.RaisePropertyChanged(nameof(CanUndo));
            this.RaisePropertyChanged(nameof(CanRedo));
            this.RaisePropertyChanged(nameof(CanDelete));

            var skips = GetSkipIndexesSeconds();
            // When the kept source begins after a gap at zero, the playhead is set to that gap's
            // end in seconds, unless that equals the media element's natural duration, in which
            // case it stays at zero.
            if (skips.Count > 0 && skips.First().start == 0)
            {
                var timelineStart = TimeSpan.FromSeconds(skips.First().end);
                var naturalDuration = App.ViewModel?.MediaElement?.NaturalDuration;
                if (timelineStart != naturalDuration)
                {
                    Playhead = timelineStart;
                    return;
                }
                Playhead = TimeSpan.Zero;
            }
            }
            finally
            {
                _isRestoring = false;
            }
        }

        public async Task FlushSaveAsync()
        {
            // A pending delayed write is dropped, since the state is written directly below.
            _autoSaveCancellation?.Cancel();

            if (string.IsNullOrWhiteSpace(ProjectFilePath))
                return;

            var path = ProjectFilePath;
            var model = CreateSaveModel();
            // Waits without a token, so this write always runs once the gate is free, and its
            // exceptions reach the caller.
            await _saveGate.WaitAsync();
            try
            {
                await Task.Run(() => SaveModelAtomically(path, model));
            }
            finally
            {
                _saveGate.Release();
            }
        }

        // ------------------- PROJECT SAVE / LOAD (JSON) -------------------

        public void SaveToFile(string filePath)
        {
            // Writes on the caller's thread without waiting for _saveGate.
            SaveModelAtomically(filePath, CreateSaveModel());
        }

        private static void SaveModelAtomically(string filePath, TimelineSaveModel model)
        {
            // Serialised with the default JsonSerializer options, so the file layout follows the
            // save model's public properties.
            string json = JsonSerializer.Serialize(model);
            // The temp file is a sibling of the target, so the move stays in one directory.
            string tempPath = filePath + ".tmp";
            File.WriteAllText(tempPath, json);

            // The complete replacement file is committed with one filesystem operation, so an
            // interrupted write never leaves a half-written project file.
            File.Move(tempPath, filePath, overwrite: true);
        }

        public void LoadFromFile(string filePath)
        {
            // A missing file leaves the current timeline unchanged.
            if (!File.Exists(filePath))
                return;

            string json = File.ReadAllText(filePath);
            // A JSON null result is skipped. Malformed JSON makes the deserializer throw to the
            // caller.
            if (JsonSerializer.Deserialize<TimelineSaveModel>(json) is { } model)
                LoadFromSaveModel(model);
        }

        /// <summary>
        /// Total active editable video after removing empty ranges between clips on the base track.
        /// </summary>
        public TimeSpan GetBaseVideoEditedDuration()
        {
            var baseTrack = Tracks.FirstOrDefault(t => t.IsBaseVideo);
            if (baseTrack == null)
                return TimeSpan.Zero;

            var clips = baseTrack.Clips.OrderBy(c => c.Start).ToList();
            if (clips.Count == 0)
                return TimeSpan.Zero;

            // Clips within 2 ms of each other count as touching, so rounding in TimeSpan
            // arithmetic does not split one run of content into two.
            var mergeTolerance = TimeSpan.FromMilliseconds(2);
            var ranges = clips.Select(c => new TimeRange(c.Start, c.Start + c.Duration))
                .OrderBy(r => r.Start).ToList();

            var merged = new List<TimeRange>();
            var current = ranges[0];
            for (int i = 1; i < ranges.Count; i++)
            {
                var next = ranges[i];
                // Ranges 0–5, 5.001–8 and 10–12 merge into 0–8 and 10–12, giving 10 seconds in
                // total.
                if (next.Start <= current.End + mergeTolerance)
                {
                    var end = next.End > current.End ? next.End : current.End;
                    current = new TimeRange(current.Start, end);
                }
                else
                {
                    merged.Add(current);
                    current = next;
                }
            }
            merged.Add(current);

            long sumTicks = 0;
            foreach (var range in merged)
            {
                var duration = range.End - range.Start;
                if (duration > TimeSpan.Zero)
                    sumTicks += duration.Ticks;
            }

            return TimeSpan.FromTicks(sumTicks);
        }

        /// <summary>
        /// Returns the source-time gaps of the base video track in seconds, ordered by start.
        /// </summary>
        public IReadOnlyList<(double start, double end)> GetSkipIndexesSeconds()
        {
            // Converts GetBaseVideoSkips into seconds. That method already returns the skips in
            // ascending order.
            return GetBaseVideoSkips()
                .Select(r => (start: r.Start.TotalSeconds, end: r.End.TotalSeconds))
                .OrderBy(x => x.start)
                .ToList();
        }

        /// <summary>
        /// Returns merged source-time gaps on the base video track (from 0 to total duration).
        /// Empty if no clips.
        /// </summary>
        public IReadOnlyList<TimeRange> GetBaseVideoSkips()
        {
            var baseTrack = Tracks.FirstOrDefault(t => t.IsBaseVideo);
            if (baseTrack == null)
                return Array.Empty<TimeRange>();

            var clips = baseTrack.Clips.OrderBy(c => c.Start).ToList();
            if (clips.Count == 0)
                return Array.Empty<TimeRange>();

            // The source end is the largest source extent of any base clip, so an unused tail of
            // the source counts as a skip.
            var totalSourceEnd = clips.Max(c => new[] { c.SourceDuration, c.OriginalDuration, c.SourceStart + c.Duration }.Max());
            var sortedRanges = clips
                .Select(c => new TimeRange(c.SourceStart, c.SourceStart + c.Duration))
                .OrderBy(r => r.Start)
                .ToList();

            if (sortedRanges.Count == 0)
                return Array.Empty<TimeRange>();

            var mergeTolerance = TimeSpan.FromMilliseconds(2);
            var skips = new List<TimeRange>();

            // Gaps are ignored unless they are wider than 2 ms. Base clips covering source 5–15
            // and 20–30, with a source end of 40, give skips 0–5, 15–20 and 30–40.
            if (sortedRanges[0].Start > TimeSpan.Zero + mergeTolerance)
                skips.Add(new TimeRange(TimeSpan.Zero, sortedRanges[0].Start));

            for (int i = 0; i < sortedRanges.Count - 1; i++)
            {
                var prev = sortedRanges[i];
                var next = sortedRanges[i + 1];
                if (next.Start > prev.End + mergeTolerance)
                    skips.Add(new TimeRange(prev.End, next.Start));
            }

            var last = sortedRanges[^1];
            if (last.End < totalSourceEnd - mergeTolerance)
                skips.Add(new TimeRange(last.End, totalSourceEnd));

            return skips;
        }

        /// <summary>
        /// Moves the playhead to where a playback position in the source appears on the timeline.
        /// </summary>
        public void UpdateFromOriginalPts(double originalPts)
        {
            double tl = SourceToVisualTimeLine(originalPts);
            Playhead = TimeSpan.FromSeconds(tl);
        }
        /// <summary>
        /// Walks base clips in list order, which repacking keeps equal to timeline order. A time
        /// before a clip returns that clip's source start, and a time after the last clip returns
        /// the last clip's source end. Negative input is treated as 0.
        /// </summary>
        public double TimeLineToSource(double timelineTime)
        {
            var baseTrack = Tracks.FirstOrDefault(t => t.IsBaseVideo);
            var clips = baseTrack?.Clips;
            if (clips == null || clips.Count == 0)
                return timelineTime;

            var t = TimeSpan.FromSeconds(Math.Max(0, timelineTime));

            foreach (var c in clips)
            {
                if (t < c.Start)
                    return c.SourceStart.TotalSeconds;

                // For a clip at timeline 10–20 with SourceStart 30, timeline 14 gives source 34.
                if (t < c.End)
                    return (c.SourceStart + (t - c.Start)).TotalSeconds;
            }

            var last = clips[^1];
            return (last.SourceStart + last.Duration).TotalSeconds;
        }

        /// <summary>
        /// Source times in a skipped gap map to the end of the preceding clip on the timeline. With
        /// A at source 0–10 on timeline 0–10 and B at source 30–40 on timeline 10–20, source 20
        /// gives 10, source 35 gives 15 and source 50 gives 20.
        /// </summary>
        public double SourceToVisualTimeLine(double sourceTime)
        {
            var baseTrack = Tracks.FirstOrDefault(t => t.IsBaseVideo);
            var clips = baseTrack?.Clips;
            if (clips == null || clips.Count == 0)
                return sourceTime;

            var source = TimeSpan.FromSeconds(Math.Max(0, sourceTime));
            var cursor = TimeSpan.Zero;
            foreach (var clip in clips)
            {
                if (source < clip.SourceStart)
                    return cursor.TotalSeconds;

                var sourceEnd = clip.SourceStart + clip.Duration;
                // The clip's source end is inclusive, so a time on a shared edge lands at the end
                // of the earlier clip.
                if (source <= sourceEnd)
                    return (clip.Start + (source - clip.SourceStart)).TotalSeconds;

                cursor = clip.End;
            }

            return clips[^1].End.TotalSeconds;
        }
    }

}
