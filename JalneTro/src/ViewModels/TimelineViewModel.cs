/*
 * Holds the state of the editing timeline: tracks of clips, where the first base-video track maps
 * timeline positions onto ranges of a source video and the other tracks carry overlays, stickers
 * and video effects. Each edit (split, trim, delete, move, story or speed plan, reset) pushes a
 * full snapshot onto the undo stack, changes the clips, recalculates durations and ends with
 * AutoSave. AutoSave pushes clip timing back into widget configs, cut transitions, effects and
 * audio ranges, then schedules a debounced JSON write. Helpers convert between timeline and source
 * time using each base clip's Start, Duration and SourceStart. Telemetry passed to
 * LoadSmartHighlights feeds highlight markers, speed plans and story plans. _isRestoring
 * suppresses undo pushes while state is rebuilt, and _saveGate lets only one file write run at a
 * time.
 */
using System.Collections.ObjectModel;
using Alvilix.ME;
using Alvilix.Metrics;
using Alvilix.Models;
using JalneTro.Accounts;
using JalneTro.Classes;
using JalneTro.Helpers;
using JalneTro.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;

namespace JalneTro.ViewModels
{
    /// <summary>
    /// ReactiveObject supplies RaiseAndSetIfChanged and RaisePropertyChanged, which the properties
    /// below use to notify bound views.
    /// </summary>
    public class TimelineViewModel : ReactiveObject
    {
        #region --- Properties ---

        /// <summary>
        /// Length of the whole timeline. Setting TotalDuration recomputes PixelsPerSecond, so the
        /// zoom follows every change of length.
        /// </summary>
        private TimeSpan _totalDuration = TimeSpan.FromSeconds(0);
        /// <summary>
        /// Track order matters. Most methods treat the first IsBaseVideo track as the base video,
        /// and NormalizeTrackPresentation moves base tracks to the front.
        /// </summary>
        public ObservableCollection<TrackViewModel> Tracks { get; } = new ObservableCollection<TrackViewModel>();

        /// <summary>
        /// Rebuilt from telemetry by RefreshSmartHighlights. RefreshHighlightPositions moves the
        /// markers after zoom changes or edits.
        /// </summary>
        public ObservableCollection<HighlightMarkerViewModel> HighlightMarkers { get; } = new();

        // Current timeline‐playhead time
        private TimeSpan _playhead;

        // How many screen‐pixels per second of video
        private double _pixelsPerSecond;


        // ===== Undo/Redo infrastructure =====
        private readonly Stack<TimelineSnapshot> _undoStack = new Stack<TimelineSnapshot>();
        /// <summary>
        /// Each entry is a complete TimelineSnapshot, not a diff. Undo and Redo move the current
        /// state between the two stacks, and PushUndoState empties the redo stack.
        /// </summary>
        private readonly Stack<TimelineSnapshot> _redoStack = new Stack<TimelineSnapshot>();
        /// <summary>
        /// True while RestoreSnapshot or LoadFromSaveModel rebuild the tracks, so PushUndoState
        /// calls triggered by that rebuild add nothing to the undo stack.
        /// </summary>
        private bool _isRestoring = false;
        /// <summary>
        /// While false, the next RecalculateTotalDuration sets TotalDuration to the content end,
        /// even if that is shorter. Once true, that method only raises it.
        /// </summary>
        private bool _initialTotalDurationSet = false;
        private string _projectFilePath;
        private StoryPlan _activeStoryPlan;
        private TelemetrySpeedPlan _activeSpeedPlan;
        /// <summary>
        /// Receives a position in the source video, not on the timeline. RequestSeekAsync does the
        /// conversion before calling it.
        /// </summary>
        private readonly Func<TimeSpan, Task> _seekAsync;
        /// <summary>
        /// The cap applies only to the history written into the save model.
        /// </summary>
        public const int MaxPersistentUndo = 100;
        /// <summary>
        /// A single-slot gate, so the delayed autosave and FlushSaveAsync write the project file
        /// one at a time.
        /// </summary>
        private readonly SemaphoreSlim _saveGate = new(1, 1);
        /// <summary>
        /// Overlay clips whose PropertyChanged is subscribed. SyncOverlayTiming unsubscribes clips
        /// that are no longer on any track.
        /// </summary>
        private readonly HashSet<ClipViewModel> observedOverlays = new();
        /// <summary>
        /// Transitions are keyed by the source time where the outgoing clip ends and the source
        /// time where the incoming clip starts. They therefore survive the rebuilding of clip
        /// objects as long as the cut falls at the same source times.
        /// </summary>
        private List<CutTransition> cutTransitions = new List<CutTransition>();
        /// <summary>
        /// Reentrancy guard for the config write-back part of SyncOverlayTiming.
        /// </summary>
        private bool syncingOverlays;
        /// <summary>
        /// Each AutoSave cancels the previous source, so a burst of edits within the delay ends in
        /// a single write.
        /// </summary>
        private CancellationTokenSource _autoSaveCancellation;
        /// <summary>
        /// Null until LoadSmartHighlights is called.
        /// </summary>
        private IReadOnlyList<Alvilix.MP4Reader.KLV> _highlightTelemetry;
        private JalneTro.Models.MeasurementSystem _measurementSystem;
        private bool _showHighlightMarkers;
        /// <summary>
        /// The Smart Cuts review open on this timeline (set by the Timeline view); null when none.
        /// </summary>
        internal JalneTro.Helpers.SmartCutsReview SmartCutsReview { get; set; }

        /// <summary>
        /// The setter is private. It is changed by ApplyStoryPlan, reset, undo/redo restore and
        /// loading.
        /// </summary>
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

        public string ProjectFilePath
        {
            get => _projectFilePath;
            set => this.RaiseAndSetIfChanged(ref _projectFilePath, value);
        }

        // Public so you can bind UI or call from code
        public bool CanUndo => _undoStack.Count > 0;  // view can watch this
        public bool CanRedo => _redoStack.Count > 0;  // for redo


        /// <summary>
        /// The base-video rule keeps at least one clip on the base track. For example, a selected
        /// overlay clip gives true, and a base track of two clips with one selected gives true. A
        /// base track of one selected clip gives false.
        /// </summary>
        public bool CanDelete
        {
            get
            {
                if (Tracks.Any(track =>
                        !track.IsBaseVideo
                        && track.Clips.Any(clip => clip.IsSelected)))
                    return true;

                foreach (var baseTrack in Tracks.Where(t => t.IsBaseVideo))
                {
                    // The loop returns as soon as it meets a base track with one clip or fewer,
                    // even when later base tracks have selections.
                    if (baseTrack.Clips.Count <= 1)
                        return false;

                    if (baseTrack.Clips.Any(c => c.IsSelected))
                        return true;
                }

                return false;
            }
            // The assigned value is ignored. Assigning anything only raises the change, so
            // bindings re-read the computed getter.
            set
            {
                this.RaisePropertyChanged("CanDelete");
            }
        }

        public MeasurementSystem MeasurementSystem
        {
            get => _measurementSystem;
            // Changing the unit system persists the preference and reruns highlight analysis,
            // because the analyzer takes the unit system as input.
            set
            {
                // Returning early on an unchanged value skips the preference write and the
                // re-analysis.
                if (_measurementSystem == value)
                    return;

                this.RaiseAndSetIfChanged(ref _measurementSystem, value);
                UserPreferences.PreferredMeasurementSystem = value;
                RefreshSmartHighlights();
            }
        }

        public bool ShowHighlightMarkers
        {
            // The getter also requires the "highlights.auto" grant. After setting true it can
            // still read false, while the setter compares against the stored field only.
            get => _showHighlightMarkers &&
                   PlanAccess.Has(
                       CloudAccountClient.Current.CurrentGrant,
                       "highlights.auto");
            set
            {
                if (_showHighlightMarkers == value)
                    return;

                this.RaiseAndSetIfChanged(ref _showHighlightMarkers, value);
                UserPreferences.ShowSmartEventMarkers = value;
            }
        }

        // Zoom In and Out
        public double PixelsPerSecond
        {
            get => _pixelsPerSecond;
            // Marker positions are in pixels, so each zoom change repositions them.
            set
            {
                this.RaiseAndSetIfChanged(ref _pixelsPerSecond, value);
                RefreshHighlightPositions();
            }
        }

        public bool CanMovePlayhead = true;

        // Timeline width
        public double TimelineWidth;
        /// <summary>
        /// The setter also raises a change for TimelineWidth, so views re-read the width together
        /// with the new scale.
        /// </summary>
        public TimeSpan TotalDuration
        {
            get => _totalDuration;
            set
            {
                this.RaiseAndSetIfChanged(ref _totalDuration, value);
                RecalculatePixelsPerSecond();
                this.RaisePropertyChanged(nameof(TimelineWidth));
            }
        }

        /// <summary>
        /// Measures only base-video clips. It can be shorter than TotalDuration, because
        /// RecalculateTotalDuration never lowers TotalDuration once it has been set.
        /// </summary>
        public TimeSpan ContentEnd => GetContentEnd();

        /// <summary>
        /// Text to show in base‐video clip
        /// </summary>
        public string? VideoName { get; set; }
        public string? SourcePath { get; set; }
        /// <summary>
        /// Setting the playhead refreshes time-dependent widgets but does not move the player.
        /// RequestSeekAsync both sets it and seeks.
        /// </summary>
        public TimeSpan Playhead
        {
            get => _playhead;
            set
            {
                if (_playhead == value)
                    return;
                this.RaiseAndSetIfChanged(ref _playhead, value);
                WidgetHelper.RefreshTimedWidgets();
            }
        }
        public List<TimelineItem> Timelines { get; set; }
        /// <summary>
        /// Source-time ranges in seconds for the cuts chosen by a story plan, kept in source order.
        /// </summary>
        public List<Segment> VideoCutSegments { get; set; }

        #endregion

        #region --- Constructors ---

        /// <summary>
        /// The default path seeks through the application media element's Scrub.
        /// </summary>
        public TimelineViewModel() : this(async target => await App.ViewModel.MediaElement.Scrub(target)) { }

        /// <summary>
        /// The preferences are assigned to the fields, not the properties, because the setters
        /// would write the preferences back and rerun highlight analysis.
        /// </summary>
        internal TimelineViewModel(Func<TimeSpan, Task> seekAsync)
        {
            _seekAsync = seekAsync ?? throw new ArgumentNullException(nameof(seekAsync));
            _measurementSystem = UserPreferences.PreferredMeasurementSystem;
            _showHighlightMarkers = UserPreferences.ShowSmartEventMarkers;
            // Initialize playhead to zero.
            Playhead = TimeSpan.Zero;
        }

        /// <summary>
        /// Example: base clips A (Start 0, Duration 5, SourceStart 10) and B (Start 5, Duration 3,
        /// SourceStart 30). A timeline time of 6 s lies 1 s into B, so the seek goes to source 31
        /// s.
        /// </summary>
        public Task RequestSeekAsync(TimeSpan timelineTime)
        {
            Playhead = timelineTime;
            SyncAudioPlaybackRanges();
            double source = TimeLineToSource(timelineTime.TotalSeconds);
            return RequestSourceSeekAsync(TimeSpan.FromSeconds(source));
        }

        internal Task RequestSourceSeekAsync(TimeSpan sourceTime) => _seekAsync(sourceTime);

        /// <summary>
        /// Builds the initial two-track layout from VideoName, SourcePath and TotalDuration, so
        /// those must be set first. Each call appends another pair of tracks.
        /// </summary>
        public void CreateItems()
        {
            // 1) Create the Effects track (empty)
            var effectsTrack = new TrackViewModel("Effects") { IsBaseVideo = false, Height = 25 };
            Tracks.Add(effectsTrack);

            // 2) Create the Video track and add one full-length means originalVideoDuration single clip.
            var videoTrack = new TrackViewModel("Video") { IsBaseVideo = true, Height = 60 };

            var clip = new ClipViewModel(VideoName, TimeSpan.Zero, TotalDuration, "#006e63")
            {
                SourcePath = SourcePath,
                SourceDuration = TotalDuration,
                SourceStart = TimeSpan.Zero,
                OriginalDuration = TotalDuration,
                MaxDuration = TotalDuration
            };
            videoTrack.Clips.Add(clip);
            Tracks.Add(videoTrack);

            // 3) Recalculate TimelineModel‐wide TotalDuration (in case base‐video was empty before).
            RecalculateTotalDuration();
        }

        public void LoadTimelineThumbnails(IEnumerable<TimelineItem> thumbnails)
        {
            // Sorted once here so each base clip receives the thumbnails in time order.
            var orderedThumbnails = thumbnails.OrderBy(item => item.TimeStamp).ToList();

            foreach (var track in Tracks.Where(track => track.IsBaseVideo))
            {
                foreach (var clip in track.Clips)
                    clip.LoadTimelineThumbnails(orderedThumbnails);
            }
        }

        /// <summary>
        /// The null-conditional comparison is false when no telemetry is loaded. At least two
        /// samples are required.
        /// </summary>
        internal bool HasStoryTelemetry => _highlightTelemetry?.Count >= 2;

        public void LoadSmartHighlights(IReadOnlyList<Alvilix.MP4Reader.KLV> telemetry)
        {
            _highlightTelemetry = telemetry;
            RefreshSmartHighlights();
        }

        /// <summary>
        /// Runs the telemetry through the highlight analyzer and shifts each highlight by the
        /// telemetry sync offset. It keeps only the kinds that were enabled, braking for slow
        /// motion and acceleration for ramps. Highlights that fall inside no base clip are dropped.
        /// The rest are turned into non-overlapping speed zones on the current timeline.
        /// </summary>
        public TelemetrySpeedPlan CreateSpeedPlan(bool slowMotionEnabled, bool accelerationRampsEnabled, TelemetrySpeedIntensity intensity)
        {
            var highlights = Storytelling.TelemetryHighlightAnalyzer.Analyze(TelemetryStoryAdapter.Convert(_highlightTelemetry), MeasurementSystem)
                .Select(item => item with { SourceTime = item.SourceTime - Telemetry.Instance.EffectiveSyncOffset })
                .Where(item => (slowMotionEnabled && item.Kind == TelemetryHighlightKind.Braking) ||
                               (accelerationRampsEnabled && item.Kind == TelemetryHighlightKind.Acceleration))
                .Select(item => TryMapSourceToTimeline(item.SourceTime, out var timelineTime)
                    ? (item, timelineTime)
                    : default(Nullable<(TelemetryHighlight Item, TimeSpan Time)>))
                .Where(item => item.HasValue)
                .Select(item => item.Value)
                .ToList();

            if (highlights.Count == 0)
            {
                return new TelemetrySpeedPlan(slowMotionEnabled, accelerationRampsEnabled, intensity,
                    TotalDuration, Array.Empty<TelemetrySpeedZone>());
            }

            // Gaps between consecutive highlights in timeline order. Zero gaps from coinciding
            // highlights are removed, so they do not pull the median down.
            var neighborDistances = highlights
                .OrderBy(item => item.Time)
                .Zip(highlights.OrderBy(item => item.Time).Skip(1),
                    (left, right) => Math.Abs((right.Time - left.Time).TotalSeconds))
                .Where(seconds => seconds > 0)
                .OrderBy(seconds => seconds)
                .ToList();
            // Index Count/2 takes the upper middle for even counts. Example: gaps 2, 4 and 10 s
            // give a median of 4 s and a zone of 1.8 s. A single highlight has no gaps and falls
            // back to TotalDuration/8: 40 s gives 5 s, and 5 × 0.45 gives 2.25 s.
            double medianSeconds = neighborDistances.Count > 0
                ? neighborDistances[neighborDistances.Count / 2]
                : TotalDuration.TotalSeconds / 8;
            // Zones stay between 1.5 and 5 seconds, whatever the spacing of the highlights.
            var zoneSeconds = Math.Clamp(medianSeconds * 0.45, 1.5, 5);
            // The target speed multiplier for the strongest highlight of each kind. Lower values
            // mean a stronger effect. Any intensity other than Gentle or Dramatic gets 0.58.
            double targetMultiplier = intensity switch
            {
                TelemetrySpeedIntensity.Gentle => 0.75,
                TelemetrySpeedIntensity.Dramatic => 0.42,
                _ => 0.58
            };
            // Strength is normalised per kind, so braking and acceleration each have their own
            // maximum. The 0.0001 floor prevents division by zero when every strength is zero.
            var maxStrength = highlights
                .GroupBy(item => item.Item.Kind)
                .ToDictionary(
                    group => group.Key,
                    group => Math.Max(0.0001, group.Max(item => item.Item.Strength)));
            var zones = new List<TelemetrySpeedZone>();
            // The strongest highlights are placed first, so when two zones would overlap the
            // stronger one keeps its place and the weaker one is skipped.
            foreach (var item in highlights.OrderByDescending(item => item.Item.Strength))
            {
                var half = TimeSpan.FromSeconds(zoneSeconds / 2);
                // The window is centred on the highlight and clipped to [0, TotalDuration]. A
                // window clipped to zero length is skipped below.
                var start = item.Time > half ? item.Time - half : TimeSpan.Zero;
                var end = item.Time + half < TotalDuration ? item.Time + half : TotalDuration;
                if (end <= start || zones.Any(existing => start < existing.End && end > existing.Start))
                    continue;

                var normalized = Math.Clamp(
                    item.Item.Strength / maxStrength[item.Item.Kind], 0, 1);
                // With target t, the strongest highlight gets exactly t, and one of strength zero
                // gets 1 − (1 − t) × 0.65. Example for t = 0.58: strength 1 gives 0.58, and
                // strength 0 gives 1 − 0.42 × 0.65 = 0.727.
                var multiplier = 1 - ((1 - targetMultiplier) * (0.65 + (normalized * 0.35)));
                var effect = item.Item.Kind == TelemetryHighlightKind.Acceleration
                    ? TelemetrySpeedEffectKind.Acceleration
                    : TelemetrySpeedEffectKind.SlowMotion;
                zones.Add(new TelemetrySpeedZone(effect, start, end, multiplier,
                    item.Item.Label, item.Item.Description));
            }

            // Zones are created in strength order but returned in start order.
            return new TelemetrySpeedPlan(slowMotionEnabled, accelerationRampsEnabled, intensity,
                TotalDuration, zones.OrderBy(item => item.Start).ToList());
        }

        public void ApplySpeedPlan(TelemetrySpeedPlan plan)
        {
            // The undo snapshot includes ActiveSpeedPlan, so the previous plan comes back on undo.
            PushUndoState();
            ActiveSpeedPlan = plan;
            this.RaisePropertyChanged("CanUndo");
            AutoSave();
        }

        /// <summary>
        /// Converts the active plan's zones from positions on the current base track to positions
        /// on the output of a story plan. Segments are laid out end to end in source order from
        /// zero, the same layout ApplyStoryPlan gives its new clips. Returns null when there is no
        /// active plan or no base track.
        /// </summary>
        internal TelemetrySpeedPlan RemapSpeedPlan(StoryPlan story)
        {
            var plan = ActiveSpeedPlan;
            var baseTrack = Tracks.FirstOrDefault(track => track.IsBaseVideo);
            if (plan is null || baseTrack is null)
                return null;

            var clips = baseTrack.Clips.OrderBy(clip => clip.SourceStart).ToArray();
            var remapped = new List<TelemetrySpeedZone>();
            var outputStart = TimeSpan.Zero;
            foreach (var segment in story.Segments.OrderBy(segment => segment.SourceStart))
            {
                foreach (var zone in plan.Zones)
                {
                    TelemetrySpeedZone previous = null;
                    foreach (var clip in clips)
                    {
                        // A clip's timeline-to-source offset. Example: a clip with Start 5 and
                        // SourceStart 30 has an offset of 25, so a zone at 6–7 s covers source
                        // 31–32 s.
                        var sourceOffset = clip.SourceStart - clip.Start;
                        var zoneStart = zone.Start + sourceOffset;
                        var zoneEnd = zone.End + sourceOffset;
                        var clipSourceEnd = clip.SourceStart + clip.Duration;
                        // The source piece is the intersection of the zone, the clip's source span
                        // and the segment's source span. An empty intersection is skipped.
                        var sourceStart = TimeSpan.FromTicks(
                            Math.Max(zoneStart.Ticks,
                                Math.Max(clip.SourceStart.Ticks, segment.SourceStart.Ticks)));
                        var sourceEnd = TimeSpan.FromTicks(
                            Math.Min(zoneEnd.Ticks, Math.Min(clipSourceEnd.Ticks, segment.SourceEnd.Ticks)));
                        if (sourceEnd <= sourceStart)
                            continue;

                        // Output time is the segment's running start plus the distance from the
                        // segment's source start.
                        var start = outputStart + (sourceStart - segment.SourceStart);
                        var end = outputStart + (sourceEnd - segment.SourceStart);
                        // Consecutive pieces of the same zone that touch exactly are joined into
                        // one zone instead of being split at clip edges.
                        if (previous is not null && previous.End == start)
                        {
                            previous = previous with { End = end };
                            remapped[^1] = previous;
                            continue;
                        }
                        previous = zone with { Start = start, End = end };
                        remapped.Add(previous);
                    }
                }
                // The running output position moves by the segment's length, so TimelineDuration
                // below is the sum of all segment durations.
                outputStart += segment.Duration;
            }

            return plan with
            {
                TimelineDuration = outputStart,
                Zones = remapped.OrderBy(zone => zone.Start).ToArray()
            };
        }

        private void RefreshSmartHighlights()
        {
            // Markers are rebuilt from scratch on each call rather than updated in place.
            HighlightMarkers.Clear();
            foreach (var highlight in Storytelling.TelemetryHighlightAnalyzer.Analyze(TelemetryStoryAdapter.Convert(_highlightTelemetry), MeasurementSystem)
                         .Select(item => item with
                         {
                             SourceTime = item.SourceTime - Telemetry.Instance.EffectiveSyncOffset
                         }))
            {
                HighlightMarkers.Add(new HighlightMarkerViewModel(highlight));
            }

            RefreshHighlightPositions();
        }

        internal ClipTitleGps CreateClipTitleGps() =>
            new ClipTitleGps(_highlightTelemetry, Telemetry.Instance.EffectiveSyncOffset);

        internal StoryTravelSample[] GetSmartCutsTravel()
        {
            // Only timestamped samples are used, in time order.
            var telemetryPath = _highlightTelemetry
                ?.Where(point => point.Time.HasValue)
                .OrderBy(point => point.Time)
                .ToArray();
            // Fewer than two samples produce no travel data.
            if (telemetryPath is null || telemetryPath.Length < 2)
                return Array.Empty<StoryTravelSample>();

            // The origin is taken from the first timestamped sample before the fix-quality filter,
            // so every output time is measured from the same point even if that first sample is
            // later dropped.
            var origin = telemetryPath[0].Time.Value + Telemetry.Instance.EffectiveSyncOffset;
            // A sample is kept only if it is a usable fix with HDOP from 0 to 500 and a finite,
            // non-negative ground speed. Its time is expressed in seconds from the origin.
            return telemetryPath
                .Where(point => VideoTravelEvidence.IsUsableFix(point) &&
                                point.HDOP is >= 0 and <= 500 &&
                                double.IsFinite(point.GroundSpeed) && point.GroundSpeed >= 0)
                .Select(point => new StoryTravelSample(
                    (point.Time.Value - origin).TotalSeconds,
                    point.GroundSpeed))
                .ToArray();
        }

        /// <summary>
        /// Estimates the full source length as the largest value among each base clip's
        /// SourceDuration, OriginalDuration and source end. It falls back to TotalDuration when
        /// there are no base clips; the pattern "is not &gt; 0" is also true when the track is
        /// null.
        /// </summary>
        internal TimeSpan StorySourceDuration
        {
            get
            {
                var track = Tracks.FirstOrDefault(track => track.IsBaseVideo);
                if (track?.Clips.Count is not > 0)
                    return TotalDuration;

                return track.Clips.Max(clip => new[]
                {
                    clip.SourceDuration,
                    clip.OriginalDuration,
                    clip.SourceStart + clip.Duration
                }.Max());
            }
        }

        public StoryPlan CreateStoryPlan(
            StoryTemplateKind templateKind,
            TimeSpan targetDuration,
            JalneTro.Models.StoryTreatment treatment = null)
        {
            return AdaptiveStoryPlanner.CreatePlan(
                _highlightTelemetry,
                StorySourceDuration,
                templateKind,
                targetDuration,
                MeasurementSystem,
                treatment,
                Telemetry.Instance.EffectiveSyncOffset);
        }

        /// <summary>
        /// Returns a user-facing reason why smart cuts cannot run, or null when they can. In that
        /// case sourcePath is the one source file. A clip without a path uses the timeline
        /// SourcePath, then the selected gallery item's path. Take(2) is enough to tell one source
        /// from several.
        /// </summary>
        internal string GetSmartCutsUnavailableReason(out string sourcePath)
        {
            sourcePath = string.Empty;
            var clips = Tracks.FirstOrDefault(track => track.IsBaseVideo)?.Clips;
            if (clips is null || clips.Count == 0)
                return "Open a video to suggest cuts.";

            var item = App.ViewModel?.SelectedGalleryItem;
            var fallbackPath = string.IsNullOrWhiteSpace(SourcePath)
                ? item?.VideoFilePath ?? string.Empty
                : SourcePath;
            // Windows paths compare case-insensitively, so on Windows "C:\a.mp4" and "c:\A.MP4"
            // count as one source. Elsewhere case matters.
            var pathComparer = OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal;
            var sourcePaths = clips.Select(clip => string.IsNullOrWhiteSpace(clip.SourcePath)
                    ? fallbackPath
                    : clip.SourcePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(pathComparer)
                .Take(2)
                .ToArray();
            if (item?.SourceVideoFilePaths.Count > 1 || sourcePaths.Length > 1)
                return "Smart cuts are available for projects with one source video.";

            sourcePath = sourcePaths.FirstOrDefault() ?? string.Empty;
            return null;
        }

        /// <summary>
        /// Applies a story plan in one of two ways. Without smart cuts only the plan is stored,
        /// with each segment's TimelineStart mapped onto the existing clips. With smart cuts the
        /// base track is rebuilt as one clip per segment. Returns false when nothing is applied.
        /// </summary>
        public bool ApplyStoryPlan(StoryPlan plan)
        {
            if (plan.Segments.Count == 0)
                return false;

            var baseTrack = Tracks.FirstOrDefault(track => track.IsBaseVideo);
            if (baseTrack is null)
                return false;

            if (!plan.Treatment.UseSmartCuts)
            {
                // Segments whose source start lies inside no base clip are dropped from the stored
                // plan.
                var mappedSegments = plan.Segments
                    .Select(segment =>
                        TryMapSourceToTimeline(segment.SourceStart, out var sourceTimelineStart)
                            ? segment with { TimelineStart = sourceTimelineStart }
                            : null)
                    .Where(segment => segment is not null)
                    .Cast<StorySegment>()
                    .ToList();
                if (mappedSegments.Count == 0)
                    return false;

                PushUndoState();
                ActiveStoryPlan = plan with { Segments = mappedSegments };
                this.RaisePropertyChanged("CanUndo");
                AutoSave();
                return mappedSegments.Count > 0;
            }

            // Smart cuts need a base clip and a single source file.
            if (GetSmartCutsUnavailableReason(out var sourcePath) is not null)
                return false;

            var firstClip = baseTrack.Clips[0];
            var baseLabel = firstClip.Name ?? VideoName ?? "Video";
            var sourceDuration = plan.SourceDuration;
            var color = firstClip.ColorHex;
            // Must run before the base clips are cleared, because RemapSpeedPlan reads the
            // existing clips to convert zone positions.
            var remappedSpeedPlan = RemapSpeedPlan(plan);

            PushUndoState();
            ActiveStoryPlan = plan;
            baseTrack.Clips.Clear();
            var start = TimeSpan.Zero;
            // Thumbnails come from the application's timeline list for the new clips.
            var timelineItems = App.ViewModel?.Timelines.AsEnumerable() ?? Enumerable.Empty<TimelineItem>();
            // Each segment becomes one clip placed right after the previous one, named "label ·
            // segment label" when the segment has a label. MaxDuration is set to the segment's own
            // length.
            foreach (var segment in plan.Segments.OrderBy(item => item.SourceStart))
            {
                var clip = new ClipViewModel(
                    string.IsNullOrWhiteSpace(segment.Label) ? baseLabel : $"{baseLabel} · {segment.Label}",
                    start,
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
                clip.LoadTimelineThumbnails(timelineItems);
                baseTrack.Clips.Add(clip);
                start += segment.Duration;
            }
            VideoCutSegments = plan.Segments.Select(segment => new Segment
            {
                SourceStart = segment.SourceStart.TotalSeconds,
                SourceEnd = segment.SourceEnd.TotalSeconds
            }).ToList();
            // The flag is set and TotalDuration is assigned directly, so the shorter story length
            // replaces the old one. RecalculateTotalDuration would not shrink it.
            _initialTotalDurationSet = true;
            TotalDuration = start;
            // The remapped plan was computed before the rebuild and now matches the new clip
            // layout.
            ActiveSpeedPlan = remappedSpeedPlan;
            Playhead = TimeSpan.Zero;
            CanDelete = false;
            RefreshHighlightPositions();
            this.RaisePropertyChanged(nameof(ContentEnd));
            this.RaisePropertyChanged(nameof(CanUndo));
            AutoSave();
            return true;
        }

        /// <summary>
        /// Markers whose source time lies inside no base clip get timeline position 0 with mapped =
        /// false, so the marker view receives both values.
        /// </summary>
        private void RefreshHighlightPositions()
        {
            foreach (var marker in HighlightMarkers)
            {
                var mapped = TryMapSourceToTimeline(marker.SourceTime, out var timelineTime);
                marker.UpdatePosition(timelineTime.TotalSeconds, PixelsPerSecond, mapped);
            }
        }

        /// <summary>
        /// With no base clips, source and timeline time are the same, valid within [0,
        /// TotalDuration]. Otherwise the first clip by Start whose source span holds the time wins,
        /// with both ends included. Example: a clip with Start 5, SourceStart 30 and Duration 3
        /// maps source 32 to 7 and source 33 to 8. Source 20 gives false with timeline 0.
        /// </summary>
        internal bool TryMapSourceToTimeline(TimeSpan sourceTime, out TimeSpan timelineTime)
        {
            var clips = Tracks.FirstOrDefault(track => track.IsBaseVideo)?.Clips
                ?.OrderBy(clip => clip.Start)
                .ToList();
            if (clips is null || clips.Count == 0)
            {
                timelineTime = sourceTime;
                return sourceTime >= TimeSpan.Zero && sourceTime <= TotalDuration;
            }

            foreach (var clip in clips)
            {
                var sourceEnd = clip.SourceStart + clip.Duration;
                if (sourceTime < clip.SourceStart || sourceTime > sourceEnd)
                    continue;

                timelineTime = clip.Start + (sourceTime - clip.SourceStart);
                return true;
            }

            timelineTime = TimeSpan.Zero;
            return false;
        }

        public void ClipEdit()
        {
            // Pushes the edited clip timing out to overlays, effects, cuts and audio before the
            // trimming and reset flags are re-read.
            SyncOverlayTiming();
            this.RaisePropertyChanged("IsTrimming");
            this.RaisePropertyChanged(nameof(CanResetTimeline));
        }

        /// <summary>
        /// The sync and the CanResetTimeline notification run even when no project file is set.
        /// Only the file write needs a path.
        /// </summary>
        public void AutoSave()
        {
            SyncOverlayTiming();
            this.RaisePropertyChanged(nameof(CanResetTimeline));
            if (string.IsNullOrWhiteSpace(ProjectFilePath))
                return;

            // Cancelling the previous source leaves only the newest save waiting on its delay.
            _autoSaveCancellation?.Cancel();
            _autoSaveCancellation?.Dispose();
            _autoSaveCancellation = new CancellationTokenSource();
            // The save model is built here, before the delay, from the tracks as they are at this
            // call.
            var snapshot = CreateSaveModel();
            _ = SaveSnapshotAfterDelayAsync(ProjectFilePath, snapshot, _autoSaveCancellation.Token);
        }

        /// <summary>
        /// Waits 500 ms, then the save gate, then writes on a worker thread. The call is
        /// fire-and-forget, so failures are logged rather than thrown.
        /// </summary>
        private async Task SaveSnapshotAfterDelayAsync(
            string filePath,
            TimelineSaveModel model,
            CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(500, cancellationToken);
                await _saveGate.WaitAsync(cancellationToken);
                try
                {
                    // The token passed to Task.Run only prevents the work from starting. Once
                    // SaveModelAtomically runs, it finishes.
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
            }
            catch (Exception exception)
            {
                App.Log.Error($"Timeline autosave failed: {exception.Message}");
            }
        }

        /// <summary>
        /// True when the base track differs from a single clip that starts at zero in both timeline
        /// and source and covers the whole source, or when any plan or cut segment list exists.
        /// Example: one clip of 60 s from source 0 in a 60 s source with no plans gives false.
        /// Trimming it to 50 s gives true.
        /// </summary>
        public bool CanResetTimeline
        {
            get
            {
                var clips = Tracks.FirstOrDefault(t => t.IsBaseVideo)?.Clips;
                if (clips is null || clips.Count == 0)
                    return false;

                var originalDuration = clips.Max(clip => new[]
                {
                    clip.SourceDuration,
                    clip.OriginalDuration,
                    clip.SourceStart + clip.Duration
                }.Max());
                if (originalDuration <= TimeSpan.Zero)
                    return false;

                // Any one difference is enough.
                return clips.Count != 1 ||
                       clips[0].Start != TimeSpan.Zero ||
                       clips[0].SourceStart != TimeSpan.Zero ||
                       clips[0].Duration != originalDuration ||
                       ActiveStoryPlan is not null ||
                       ActiveSpeedPlan is not null ||
                       VideoCutSegments?.Count > 0;
            }
        }

        /// <summary>
        /// Replaces the base clips with one clip covering the derived source length from zero. It
        /// takes its name from VideoName or the first clip, and its path and colour from the first
        /// clip by source order. It clears both plans and the cut segments.
        /// </summary>
        public void ResetBaseVideoToOriginal()
        {
            var baseTrack = Tracks.FirstOrDefault(t => t.IsBaseVideo);
            if (baseTrack is null || baseTrack.Clips.Count == 0)
                return;

            var clips = baseTrack.Clips.OrderBy(clip => clip.SourceStart).ToList();
            var firstClip = clips[0];
            var originalDuration = clips.Max(clip => new[]
            {
                clip.SourceDuration,
                clip.OriginalDuration,
                clip.SourceStart + clip.Duration
            }.Max());
            if (originalDuration <= TimeSpan.Zero)
                return;

            // Returning here when nothing differs avoids pushing an undo entry for a reset with no
            // effect.
            if (!CanResetTimeline)
                return;

            PushUndoState();
            baseTrack.Clips.Clear();
            var resetClip = new ClipViewModel(
                string.IsNullOrWhiteSpace(VideoName) ? firstClip.Name : VideoName,
                TimeSpan.Zero,
                originalDuration,
                firstClip.ColorHex)
            {
                SourcePath = firstClip.SourcePath,
                SourceStart = TimeSpan.Zero,
                SourceEnd = originalDuration,
                SourceDuration = originalDuration,
                OriginalDuration = originalDuration,
                MaxDuration = originalDuration,
                IsSelected = false
            };
            // The timeline's own thumbnail list is used first, then the application's, then none.
            var sourceThumbnails = Timelines?.AsEnumerable()
                                   ?? App.ViewModel?.Timelines.AsEnumerable()
                                   ?? Enumerable.Empty<TimelineItem>();
            resetClip.LoadTimelineThumbnails(sourceThumbnails);
            baseTrack.Clips.Add(resetClip);

            ActiveStoryPlan = null;
            ActiveSpeedPlan = null;
            VideoCutSegments = new List<Segment>();
            Playhead = TimeSpan.Zero;
            CanDelete = false;
            // If TotalDuration was larger than the original length, it stays larger, because
            // RecalculateTotalDuration only raises it once set.
            RecalculateTotalDuration();
            RefreshHighlightPositions();
            this.RaisePropertyChanged(nameof(ContentEnd));
            AutoSave();
        }


        /// <summary>
        /// Normalises track order and visibility first, then takes the largest clip End across all
        /// tracks, overlays included. Example: base clips ending at 40 s and an overlay ending at
        /// 45 s give 45 s.
        /// </summary>
        public void RecalculateTotalDuration()
        {
            NormalizeTrackPresentation();
            this.RaisePropertyChanged(nameof(CanResetTimeline));
            // Find the max “End” among all clips across all tracks.
            var max = TimeSpan.Zero;
            foreach (var track in Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    if (clip.End > max)
                        max = clip.End;
                }
            }

            // The first calculation (or the first after the flag is reset on load) accepts any
            // value, even a shrink. After that, deleting or trimming clips does not lower
            // TotalDuration; ContentEnd shows the actual end.
            if (!_initialTotalDurationSet)
            {
                _initialTotalDurationSet = true;
                TotalDuration = max;
            }
            // Only update TotalDuration if max > current
            else if (max > TotalDuration)
            {
                TotalDuration = max;
            }
            RefreshHighlightPositions();
            this.RaisePropertyChanged(nameof(ContentEnd));
        }

        private void RecalculatePixelsPerSecond()
        {
            // Example: a width of 1200 and a 60 s duration give 20 pixels per second. A zero
            // duration gives 0 instead of dividing by zero.
            if (TotalDuration.TotalSeconds > 0)
                PixelsPerSecond = TimelineWidth / TotalDuration.TotalSeconds;
            else
                PixelsPerSecond = 0;
        }

        private TimeSpan GetContentEnd()
        {
            var baseTracks = Tracks.Where(t => t.IsBaseVideo).ToList();
            // With no base track, the last track is measured instead.
            if (baseTracks.Count == 0 && Tracks.Count > 0)
                baseTracks.Add(Tracks[Tracks.Count - 1]);

            var max = TimeSpan.Zero;
            foreach (var track in baseTracks)
            {
                foreach (var clip in track.Clips)
                {
                    if (clip.End > max)
                        max = clip.End;
                }
            }
            return max;
        }

        public void ClearSelection()
        {
            foreach (var track in Tracks)
            {
                foreach (var clip in track.Clips)
                    clip.IsSelected = false;
            }
            // Only raises the CanDelete change so bindings re-evaluate.
            CanDelete = false;
        }

        /// <summary>
        /// Lays clips end to end from zero in Start order, closing gaps and overlaps. Durations and
        /// source positions are unchanged. Example: starts 0, 6 and 10 with durations 4, 2 and 3
        /// become 0, 4 and 6.
        /// </summary>
        public void RepackClips(IList<ClipViewModel> clips)
        {
            if (clips == null || clips.Count == 0) return;

            var orderedClips = clips.OrderBy(c => c.Start).ToList();

            var currentStart = TimeSpan.Zero;

            foreach (var clip in orderedClips)
            {
                clip.Start = currentStart;
                currentStart += clip.Duration; // End = Start + Duration
            }

        }

        /// <summary>
        /// One boundary per pair of adjacent base clips that meet exactly on the timeline. Rebuilt
        /// by RefreshCutTransitions.
        /// </summary>
        internal IReadOnlyList<CutBoundary> CutBoundaries { get; private set; } = Array.Empty<CutBoundary>();

        /// <summary>
        /// The boundaries that carry a stored transition, with their playback length already worked
        /// out.
        /// </summary>
        internal TimedCutTransition[] ActiveCutTransitions { get; private set; } = [];

        /// <summary>
        /// Compares seconds exactly. The preview passes the clip's source end and the next clip's
        /// source start, the same values a boundary is built from.
        /// </summary>
        internal bool HasTransitionAtSkip(double outgoingEnd, double incomingStart) =>
            ActiveCutTransitions.Any(cut => cut.Settings.OutgoingEnd.TotalSeconds == outgoingEnd &&
                                           cut.Settings.IncomingStart.TotalSeconds == incomingStart);

        /// <summary>
        /// Sets or, with a null kind, removes the transition at a current boundary. It ignores
        /// unknown boundaries, non-positive or non-finite lengths, and values equal to the existing
        /// one. CutBoundaries is not rebuilt here: AutoSave reaches RefreshCutTransitions through
        /// SyncOverlayTiming.
        /// </summary>
        internal void SetCutTransition(
            CutBoundary cut,
            CutTransitionKind? kind,
            double seconds)
        {
            if (!CutBoundaries.Contains(cut) ||
                (kind.HasValue && (!double.IsFinite(seconds) || seconds <= 0)))
                return;

            CutTransition updated = kind is { } selectedKind
                ? new(cut.OutgoingEnd, cut.IncomingStart, selectedKind, seconds)
                : null;
            if (updated == cut.Transition)
                return;

            PushUndoState();
            // Any transition stored for the same source cut is replaced, so each cut holds at most
            // one.
            cutTransitions.RemoveAll(item =>
                item.OutgoingEnd == cut.OutgoingEnd &&
                item.IncomingStart == cut.IncomingStart);
            if (updated != null)
                cutTransitions.Add(updated);
            AutoSave();
        }

        /// <summary>
        /// Walks the base clips in collection order and pairs each clip with the one before it. The
        /// stored transition is looked up by source times, and entries with an unknown kind or a
        /// bad length are ignored. The boundary list is only replaced, and the change raised, when
        /// it actually differs.
        /// </summary>
        private void RefreshCutTransitions()
        {
            var clips = Tracks.FirstOrDefault(track => track.IsBaseVideo)?.Clips;
            var boundaries = new List<CutBoundary>();
            if (clips != null)
            {
                for (int index = 1; index < clips.Count; index++)
                {
                    var left = clips[index - 1];
                    var right = clips[index];
                    var smallerClipDuration = left.Duration < right.Duration ? left.Duration : right.Duration;
                    // Clips that leave a gap or overlap on the timeline get no boundary, and
                    // neither does a pair where either clip is shorter than 80 ms.
                    if (left.End != right.Start || smallerClipDuration < TimeSpan.FromMilliseconds(80))
                        continue;

                    var end = left.SourceStart + left.Duration;
                    var stored = cutTransitions.Find(item =>
                        item.OutgoingEnd == end &&
                        item.IncomingStart == right.SourceStart &&
                        Enum.IsDefined(item.Kind) &&
                        double.IsFinite(item.Seconds) && item.Seconds > 0);
                    boundaries.Add(new(
                        right.Start,
                        left.SourceStart,
                        end,
                        right.SourceStart,
                        right.SourceStart + right.Duration,
                        smallerClipDuration,
                        stored));
                }
            }
            if (CutBoundaries.SequenceEqual(boundaries))
                return;

            CutBoundaries = boundaries.ToArray();
            // Each side of a transition gets half of the smallest of the shorter clip's length,
            // 1.5 s and the chosen length. Example: 2 s chosen with a 1 s shorter clip gives
            // min(1, 1.5, 2) / 2 = 0.5 s.
            ActiveCutTransitions = CutBoundaries
                .Where(cut => cut.Transition != null)
                .Select(cut => new TimedCutTransition(
                    cut.Transition,
                    cut.Time,
                    TimeSpan.FromSeconds(Math.Min(
                        cut.MaximumLength.TotalSeconds,
                        Math.Min(
                            1.5,
                            cut.Transition.Seconds)) / 2),
                    cut.OutgoingStart,
                    cut.IncomingEnd))
                .ToArray();
            this.RaisePropertyChanged(nameof(CutBoundaries));
        }

        public void PushUndoState()
        {
            // During a restore the state being rebuilt is itself a snapshot, so recording it would
            // corrupt the history.
            if (_isRestoring) return;       // skip when loading a snapshot
            _undoStack.Push(CaptureSnapshot());
            _redoStack.Clear();                // any new change blows away redo stack
            this.RaisePropertyChanged(nameof(CanUndo));
            this.RaisePropertyChanged(nameof(CanRedo));
            this.RaisePropertyChanged(nameof(CanDelete));
        }

        // Capture current state as a snapshot
        private TimelineSnapshot CaptureSnapshot()
        {
            // Clip and segment values are copied into new snapshot objects, and the transition
            // list is copied, so later edits to the live clips do not reach the snapshot.
            var snap = new TimelineSnapshot
            {
                TotalDuration = this.TotalDuration,
                InitialTotalDurationSet = _initialTotalDurationSet,
                ActiveStoryPlan = ActiveStoryPlan,
                ActiveSpeedPlan = ActiveSpeedPlan,
                CutTransitions = cutTransitions.ToList()
            };
            VideoCutSegments?.ForEach(x =>
            {
                snap.VideoCutSegment.Add(new Segment() { SourceEnd = x.SourceEnd, SourceStart = x.SourceStart });
            });
            foreach (var track in Tracks)
            {
                var ts = new TrackSnapshot { Name = track.Name, IsBaseVideo = track.IsBaseVideo, Height = track.Height };
                foreach (var clip in track.Clips)
                {
                    ts.Clips.Add(new ClipSnapshot
                    {
                        Name = clip.Name,
                        ColorHex = clip.ColorHex,
                        Start = clip.Start,
                        Duration = clip.Duration,
                        MaxDuration = clip.MaxDuration,
                        SourcePath = clip.SourcePath,
                        SourceStart = clip.SourceStart,
                        SourceEnd = clip.SourceEnd,
                        SourceDuration = clip.SourceDuration,
                        OriginalDuration = clip.OriginalDuration,
                        WidgetId = clip.WidgetId,
                        VideoEffect = clip.VideoEffect,
                        Audio = clip.Audio,
                        IsSelected = clip.IsSelected
                    });
                }
                snap.Tracks.Add(ts);
            }
            return snap;
        }

        // Restore a snapshot, then re‐build collections
        private void RestoreSnapshot(TimelineSnapshot snap)
        {
            // Rebuilds every track and clip from the snapshot under the restoring flag. Missing
            // heights, source positions and source durations are filled with defaults, and audio
            // settings that are not valid are dropped. Base tracks are repacked end to end.
            _isRestoring = true;
            try
            {
                _initialTotalDurationSet = snap.InitialTotalDurationSet;
                ActiveStoryPlan = snap.ActiveStoryPlan;
                ActiveSpeedPlan = snap.ActiveSpeedPlan;
                cutTransitions = snap.CutTransitions?.ToList() ?? [];
                TotalDuration = snap.TotalDuration;
                VideoCutSegments = snap.VideoCutSegment;
                Tracks.Clear();
                foreach (var ts in snap.Tracks)
                {
                    var height = ts.Height > 0
                        ? ts.Height
                        : (ts.IsBaseVideo ? 60 : 25);
                    var tv = new TrackViewModel(ts.Name) { IsBaseVideo = ts.IsBaseVideo, Height = height };
                    foreach (var cs in ts.Clips)
                    {
                        // SourceStart and SourceEnd may be absent in a snapshot. They fall back to
                        // the timeline Start and to SourceStart plus Duration.
                        var sourceStart = cs.SourceStart ?? cs.Start;
                        var clip = new ClipViewModel(cs.Name, cs.Start, cs.Duration, cs.ColorHex)
                        {
                            WidgetId = cs.WidgetId,
                            VideoEffect = cs.VideoEffect,
                            Audio = cs.Audio is { IsValid: true } ? cs.Audio : null,
                            MaxDuration = cs.MaxDuration,
                            SourcePath = cs.SourcePath ?? string.Empty,
                            SourceStart = sourceStart,
                            SourceEnd = cs.SourceEnd ?? sourceStart + cs.Duration,
                            SourceDuration = cs.SourceDuration > TimeSpan.Zero
                                ? cs.SourceDuration
                                : cs.OriginalDuration,
                            OriginalDuration = cs.OriginalDuration > TimeSpan.Zero
                                ? cs.OriginalDuration
                                : cs.Duration,
                            IsSelected = cs.IsSelected
                        };
                        tv.Clips.Add(clip);
                    }
                    if (tv.IsBaseVideo)
                    {
                        RepackClips(tv.Clips);
                    }
                    Tracks.Add(tv);
                }
                // Replaces the snapshot's own list with a sorted copy, so the live list is not the
                // one stored in the snapshot.
                VideoCutSegments = VideoCutSegments.OrderBy(c => c.SourceStart).ToList();
                // Runs with the snapshot's initial-duration flag, so it follows the same grow-only
                // rule as when the snapshot was taken.
                RecalculateTotalDuration();
                this.RaisePropertyChanged(nameof(Tracks));
                this.RaisePropertyChanged(nameof(ContentEnd));
            }
            finally
            {
                _isRestoring = false;
            }
        }

        // Undo/Redo flow
        public void Undo()
        {
            if (_undoStack.Count == 0) return;
            // The current state goes onto the redo stack before the older state is restored, so
            // Redo can return to it.
            var current = CaptureSnapshot();
            _redoStack.Push(current);
            var prev = _undoStack.Pop();
            RestoreSnapshot(prev);
            this.RaisePropertyChanged(nameof(CanUndo));
            this.RaisePropertyChanged(nameof(CanRedo));
            this.RaisePropertyChanged(nameof(CanDelete));
            AutoSave();
        }

        public void Redo()
        {
            if (_redoStack.Count == 0) return;
            // The same exchange in the other direction: the current state goes back onto the undo
            // stack.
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
        /// Picks the clip to split. It tries a selected overlay clip under the playhead first, then
        /// a selected base clip under it, then the first base clip under it in collection order.
        /// With no base track, the last track is searched instead.
        /// </summary>
        private (TrackViewModel track, ClipViewModel clip)? FindClipToSplit()
        {
            // 1) Overlay tracks first
            foreach (var track in Tracks.Where(t => !t.IsBaseVideo))
            {
                var overlay = track.Clips.FirstOrDefault(c =>
                    c.IsSelected &&
                    Playhead > c.Start &&
                    Playhead < c.End);
                if (overlay != null) return (track, overlay);
            }

            // 2) Base track (selected → else first cut under playhead)
            var baseTracks = Tracks.Where(t => t.IsBaseVideo).ToList();
            if (baseTracks.Count == 0 && Tracks.Count > 0)
                baseTracks.Add(Tracks[Tracks.Count - 1]);

            TrackViewModel firstCutTrack = null;
            ClipViewModel firstCut = null;

            foreach (var track in baseTracks)
            {
                foreach (var clip in track.Clips)
                {
                    // Both comparisons are strict, so a playhead exactly on a clip edge never
                    // selects that clip, since a split there would leave a zero-length piece.
                    if (Playhead <= clip.Start || Playhead >= clip.End)
                        continue;

                    if (clip.IsSelected)
                        return (track, clip);

                    if (firstCut == null)
                    {
                        firstCutTrack = track;
                        firstCut = clip;
                    }
                }
            }

            if (firstCut != null && firstCutTrack != null)
                return (firstCutTrack, firstCut);

            return null;
        }

        /// <summary>
        /// Splits at the playhead and selects the right-hand piece. Example: a clip with Start 10,
        /// Duration 6 and SourceStart 40, split at 12, keeps 2 s. The new clip starts at 12, lasts
        /// 4 s and begins at source 42.
        /// </summary>
        public void SplitSelectedClipAtPlayhead()
        {
            var found = FindClipToSplit();
            if (!found.HasValue) return;

            PushUndoState();

            var (track, inputClip) = found.Value;
            var inputStart = inputClip.Start;
            var inputEnd = inputClip.End;


            if (Playhead <= inputStart || Playhead >= inputEnd) return;

            var firstDuration = Playhead - inputStart;
            var secondDuration = inputEnd - Playhead;
            if (firstDuration <= TimeSpan.Zero || secondDuration <= TimeSpan.Zero) return;

            inputClip.Duration = firstDuration;
            inputClip.MaxDuration = firstDuration;

            var inputSourceStart = inputClip.SourceStart;
            var inputSourceDuration = inputClip.SourceDuration;

            inputClip.Duration = firstDuration;
            inputClip.SourceDuration = inputSourceDuration;

            var newClip = new ClipViewModel(
               inputClip.Name,
               Playhead,
               secondDuration,
               inputClip.ColorHex)
            {
                WidgetId = inputClip.WidgetId,
                VideoEffect = inputClip.VideoEffect,
                Audio = inputClip.Audio,
                SourceStart = inputSourceStart + inputClip.Duration,
                SourceDuration = inputSourceDuration,
                MaxDuration = secondDuration,
                OriginalDuration = inputClip.OriginalDuration
            };
            var index = track.Clips.IndexOf(inputClip);
            track.Clips.Insert(index + 1, newClip);

            ClearSelection();
            // Chained assignment: the new clip is selected and CanDelete is notified.
            CanDelete = newClip.IsSelected = true;

            RecalculateTotalDuration();
            AutoSave();
        }

        /// <summary>
        /// Works on the first selected clip, on any track, that strictly contains the playhead.
        /// Example: Start 4, Duration 6, SourceStart 20 and playhead 7 give delta 3, so SourceStart
        /// 23, Start 7 and Duration 3. A base clip is then repacked against its neighbours.
        /// </summary>
        public void TrimStartToPlayhead()
        {
            var sel = FindSelectedClipCoveringPlayhead();
            if (sel == null) return;

            var start = sel.Start;
            var end = sel.End;
            if (Playhead <= start || Playhead >= end) return;

            PushUndoState();

            // 1) Compute how much we are trimming off the front:
            var delta = Playhead - start;

            // 2) Bump SourceStart by the same delta:
            sel.SourceStart += delta;

            // 3) Advance the clip’s logical start to Playhead
            //    so that “Start” now matches the base edge, then shorten Duration:
            sel.Start = Playhead;
            sel.Duration -= delta;


            // Only base tracks are repacked. An overlay keeps its new Start.
            NormalizeTrackForClip(sel);
            AutoSave();
        }

        public void TrimEndToPlayhead()
        {
            var sel = FindSelectedClipCoveringPlayhead();
            if (sel == null) return;

            var start = sel.Start;
            var end = sel.End;
            if (Playhead <= start || Playhead >= end) return;

            PushUndoState();

            // Only the duration changes. A base clip's following clips move up when the track is
            // repacked.
            sel.Duration = Playhead - start;

            NormalizeTrackForClip(sel);
            AutoSave();
        }


        /// <summary>
        /// Shifts the clips after the given one in collection order, on the first base track that
        /// contains it. A zero delta or a clip on no base track does nothing.
        /// </summary>
        public void ShiftFollowingClipsOnBaseVideo(ClipViewModel clip, TimeSpan delta)
        {
            if (delta == TimeSpan.Zero) return;

            foreach (var track in Tracks)
            {
                if (!track.IsBaseVideo) continue;

                int idx = track.Clips.IndexOf(clip);
                if (idx < 0) continue;

                for (int i = idx + 1; i < track.Clips.Count; i++)
                    track.Clips[i].Start += delta;

                return;
            }
        }

        public bool CanDeleteClip(ClipViewModel clip)
        {
            foreach (var track in Tracks)
            {
                if (track.IsBaseVideo && track.Clips.Contains(clip))
                    return track.Clips.Count > 1;
            }

            return true;
        }

        public bool IsClipOnBaseVideoTrack(ClipViewModel clip)
        {
            foreach (var track in Tracks)
                if (track.IsBaseVideo && track.Clips.Contains(clip))
                    return true;
            return false;
        }

        /// <summary>
        /// Deletes the selected clips of the first track that has any and then stops, so selections
        /// on later tracks stay in place. On the base track nothing is deleted if no clip would
        /// remain.
        /// </summary>
        public void DeleteSelectedClips()
        {
            foreach (var track in Tracks.ToList())
            {
                var toRemove = track.Clips.Where(c => c.IsSelected).ToList();
                if (toRemove.Count == 0)
                    continue;

                int remainingCount = track.Clips.Count - toRemove.Count;
                if (track.IsBaseVideo && remainingCount < 1)
                {
                    return;
                }
                PushUndoState();

                // These values are read before the removal, because the source mapping and the
                // neighbouring clips both depend on the clips being removed.
                var playheadWasInsideDeletion = track.IsBaseVideo &&
                    toRemove.Any(clip => Playhead >= clip.Start && Playhead < clip.End);
                var playheadSourceTime = track.IsBaseVideo
                    ? TimeLineToSource(Playhead.TotalSeconds)
                    : 0;
                // The remaining clip that ends last at or before the playhead. Its End is read
                // again after repacking, so the playhead lands where that clip now ends.
                var previousContiguousClip = track.IsBaseVideo
                    ? track.Clips
                        .Except(toRemove)
                        .Where(clip => clip.End <= Playhead)
                        .OrderBy(clip => clip.End)
                        .LastOrDefault()
                    : null;

                foreach (var clip in toRemove)
                    track.Clips.Remove(clip);

                if (track.IsBaseVideo)
                    RepackClips(track.Clips);
                RecalculateTotalDuration();
                var contentEnd = ContentEnd;
                // Base deletions keep the playhead on the same source frame when possible. A
                // playhead inside a deleted clip moves to the preceding clip's end, or to zero.
                // Overlay deletions only clamp it to the content end.
                if (playheadWasInsideDeletion)
                    Playhead = previousContiguousClip?.End ?? TimeSpan.Zero;
                else if (track.IsBaseVideo)
                {
                    Playhead = TimeSpan.FromSeconds(
                        SourceToVisualTimeLine(playheadSourceTime));
                }
                else if (contentEnd > TimeSpan.Zero && Playhead > contentEnd)
                    Playhead = contentEnd;
                AutoSave();

                CanDelete = false;
                break;
            }
        }
        /// <summary>
        /// Repacks every overlay clip into as few rows as possible. Clips are taken by Start, and
        /// each goes on the first row whose last clip ends at or before it. Example: clips 0–3, 1–4
        /// and 3–5 give row 0 = 0–3 then 3–5, and row 1 = 1–4. Existing overlay tracks are reused
        /// in order, extra rows get new tracks before the base track, and unused empty tracks are
        /// removed.
        /// </summary>
        public void AutoLayoutOverlayTracks()
        {
            var overlayTracks = Tracks.Where(t => !t.IsBaseVideo).ToList();
            if (overlayTracks.Count == 0) return;

            var allClips = overlayTracks.SelectMany(t => t.Clips).ToList();
            if (allClips.Count == 0) return;

            // Clear clips initially
            foreach (var t in overlayTracks)
            {
                t.Clips.Clear();
            }

            var packedTracks = new List<List<ClipViewModel>>();
            var endTimes = new List<TimeSpan>();

            foreach (var clip in allClips.OrderBy(c => c.Start))
            {
                int rowIdx = -1;
                for (int i = 0; i < endTimes.Count; i++)
                {
                    if (clip.Start >= endTimes[i])
                    {
                        rowIdx = i;
                        break;
                    }
                }

                if (rowIdx == -1)
                {
                    rowIdx = endTimes.Count;
                    endTimes.Add(clip.End);
                    packedTracks.Add(new List<ClipViewModel>());
                }
                else
                {
                    endTimes[rowIdx] = clip.End;
                }

                packedTracks[rowIdx].Add(clip);
            }

            var baseTrack = Tracks.FirstOrDefault(t => t.IsBaseVideo);
            var insertIndex = baseTrack != null ? Tracks.IndexOf(baseTrack) : Tracks.Count;
            var trackHeight = overlayTracks[0].Height;

            // New tracks take the first overlay track's height and go where the base track sat,
            // which pushes the base track down.
            while (overlayTracks.Count < packedTracks.Count)
            {
                var newTrack = new TrackViewModel("Overlay " + (overlayTracks.Count + 1))
                {
                    IsBaseVideo = false,
                    Height = trackHeight
                };
                Tracks.Insert(insertIndex, newTrack);
                overlayTracks.Add(newTrack);
                insertIndex++;
            }

            for (int i = 0; i < packedTracks.Count; i++)
            {
                var track = overlayTracks[i];
                foreach (var clip in packedTracks[i].OrderBy(c => c.Start).ToList())
                {
                    track.Clips.Add(clip);
                }
            }

            for (int i = overlayTracks.Count - 1; i >= packedTracks.Count; i--)
            {
                var track = overlayTracks[i];
                if (track.Clips.Count == 0)
                {
                    Tracks.Remove(track);
                    overlayTracks.RemoveAt(i);
                }
            }
        }

        #endregion

        /// <summary>
        /// Moves a base clip to a new position in Start order and lays the base track out again
        /// from zero. Overlays starting inside a base clip's old span move by the same amount as
        /// that clip, so they stay on their footage. Example: a clip moved from 5 to 0 takes an
        /// overlay at 6 to 1.
        /// </summary>
        public void MoveVideoClip(ClipViewModel clip, int targetIndex)
        {
            var baseTrack = Tracks.FirstOrDefault(item => item.IsBaseVideo);
            var orderedClips = baseTrack?.Clips.OrderBy(item => item.Start).ToArray();
            if (orderedClips is null || targetIndex < 0 || targetIndex >= orderedClips.Length)
                return;

            var sourceIndex = Array.IndexOf(orderedClips, clip);
            if (sourceIndex < 0 || sourceIndex == targetIndex)
                return;

            // Old starts are captured before the new layout overwrites them. The overlay pass
            // needs them.
            var oldPositions = orderedClips.ToDictionary(item => item, item => item.Start);
            var reordered = JalneTro.Rendering.ClipSequence.Move(
                orderedClips, sourceIndex, targetIndex);

            var start = TimeSpan.Zero;
            PushUndoState();
            baseTrack.Clips.Clear();
            foreach (var item in reordered)
            {
                item.Start = start;
                start += item.Duration;
                baseTrack.Clips.Add(item);
            }

            foreach (var overlay in Tracks.Where(item => !item.IsBaseVideo).SelectMany(item => item.Clips))
            {
                var previous = orderedClips.FirstOrDefault(item =>
                    overlay.Start >= oldPositions[item] &&
                    overlay.Start < oldPositions[item] + item.Duration);
                if (previous is not null)
                    overlay.Start += previous.Start - oldPositions[previous];
            }

            // The playhead jumps to the moved clip's new start.
            Playhead = clip.Start;
            RecalculateTotalDuration();
            RefreshHighlightPositions();
            ClipEdit();
            AutoSave();
        }

        /// <summary>
        /// Like RepackClips but follows the collection order rather than sorting by Start.
        /// </summary>
        public void NormalizeTrack(TrackViewModel track)
        {
            var currentStart = TimeSpan.Zero;
            foreach (var clip in track.Clips)
            {
                clip.Start = currentStart;
                currentStart += clip.Duration;
            }
        }


        /// <summary>
        /// Only a base track is repacked and re-measured. Overlay tracks keep the positions they
        /// have.
        /// </summary>
        public void NormalizeTrackForClip(ClipViewModel clip)
        {
            foreach (var track in Tracks)
            {
                if (track.Clips.Contains(clip))
                {
                    if (track.IsBaseVideo)
                    {
                        RepackClips(track.Clips);
                        RecalculateTotalDuration();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Searches every track in order, not only the base track, for the first selected clip that
        /// strictly contains the playhead.
        /// </summary>
        private ClipViewModel FindSelectedClipCoveringPlayhead()
        {
            var playhead = Playhead;
            foreach (var track in Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    if (!clip.IsSelected) continue;
                    var start = clip.Start;
                    var end = clip.End;
                    if (playhead > start && playhead < end)
                        return clip;
                }
            }

            return null;
        }

        #region --- Save & Load ---

        /// <summary>
        /// Converts the current timeline into a plain TimelineSaveModel, including every track & every clip's
        /// position/duration/video-info/sticker-info.
        /// </summary>
        public TimelineSaveModel CreateSaveModel()
        {
            // Runs first so widget configs and derived timing match the clips being saved.
            SyncOverlayTiming();
            var model = new TimelineSaveModel
            {
                TotalDuration = this.TotalDuration,
                InitialTotalDurationSet = _initialTotalDurationSet,
                ActiveStoryPlan = ActiveStoryPlan,
                ActiveSpeedPlan = ActiveSpeedPlan,
                CutTransitions = cutTransitions.ToList()
            };
            VideoCutSegments?.ForEach(x =>
            {
                model.VideoCutSegments.Add(new Segment() { SourceStart = x.SourceStart, SourceEnd = x.SourceEnd });
            });
            foreach (var track in Tracks)
            {
                var trackModel = new TrackSaveModel
                {
                    Name = track.Name,
                    IsBaseVideo = track.IsBaseVideo,
                    Height = track.Height
                };

                foreach (var clip in track.Clips)
                {
                    var clipModel = new ClipSaveModel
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
                        WidgetId = clip.WidgetId,
                        VideoEffect = clip.VideoEffect,
                        Audio = clip.Audio,
                        IsSelected = clip.IsSelected
                    };

                    trackModel.Clips.Add(clipModel);
                }

                model.Tracks.Add(trackModel);
            }
            // Stack enumeration runs newest first, so Reverse writes oldest first. Pushing the
            // list back in order on load rebuilds the same stack. Take keeps the newest
            // MaxPersistentUndo entries before that reversal. The in-memory stacks
            // themselves are not capped.
            model.UndoHistory = _undoStack.Take(MaxPersistentUndo).Reverse().ToList();
            model.RedoHistory = _redoStack.Take(MaxPersistentUndo).Reverse().ToList();
            return model;
        }

        /// <summary>
        /// Raised by RefreshVideoEffects only when the computed effect list differs from the
        /// previous one.
        /// </summary>
        internal event Action VideoEffectsChanged;

        /// <summary>
        /// Rebuilds this TimelineViewModel from a loaded TimelineSaveModel.
        /// All previous Tracks are cleared, then we reconstruct each track and clip.
        /// Also recalculates TotalDuration and PixelsPerSecond.
        /// </summary>
        public void LoadFromSaveModel(TimelineSaveModel model)
        {
            // Rebuilds the timeline from a saved model under the restoring flag, so nothing lands
            // on the undo stack. The saved undo and redo histories are then pushed back in file
            // order. Effects and cut transitions are refreshed after the flag clears.
            _isRestoring = true;
            try
            {
                _initialTotalDurationSet = model.InitialTotalDurationSet;
                ActiveStoryPlan = model.ActiveStoryPlan;
                ActiveSpeedPlan = model.ActiveSpeedPlan;
                cutTransitions = model.CutTransitions?.ToList() ?? [];
                TotalDuration = model.TotalDuration;
                Playhead = TimeSpan.Zero;
                VideoCutSegments = model.VideoCutSegments;
                var sourceDurationChanged = false;
                Tracks.Clear();
                foreach (var trackModel in model.Tracks)
                {
                    var height = trackModel.Height > 0
                        ? trackModel.Height
                        : (trackModel.IsBaseVideo ? 60 : 25);
                    var track = new TrackViewModel(trackModel.Name)
                    {
                        IsBaseVideo = trackModel.IsBaseVideo,
                        Height = height
                    };

                    foreach (var clipModel in trackModel.Clips)
                    {
                        var clip = new ClipViewModel(clipModel.Name, clipModel.Start, clipModel.Duration, clipModel.ColorHex)
                        {
                            WidgetId = clipModel.WidgetId,
                            VideoEffect = clipModel.VideoEffect,
                            Audio = clipModel.Audio is { IsValid: true } ? clipModel.Audio : null,
                            MaxDuration = clipModel.MaxDuration,
                            OriginalDuration = clipModel.OriginalDuration == TimeSpan.Zero
                                ? clipModel.Duration
                                : clipModel.OriginalDuration,
                            SourceStart = clipModel.SourceStart ?? clipModel.Start,
                            SourceDuration = clipModel.SourceDuration > TimeSpan.Zero
                                ? clipModel.SourceDuration
                                : clipModel.OriginalDuration > TimeSpan.Zero
                                    ? clipModel.OriginalDuration
                                    : clipModel.Duration,
                            IsSelected = false
                        };
                        // Uses the saved SourceDuration, not the fallback computed above, so a
                        // saved value of zero leaves the duration untouched. Example:
                        // SourceDuration 60, SourceStart 50 and Duration 15 give 10 s, or 8 s if
                        // MaxDuration is 8.
                        var available = clipModel.SourceDuration - clip.SourceStart;
                        if (track.IsBaseVideo && available > TimeSpan.Zero &&
                            clip.Duration > available)
                        {
                            // Base video clips are plain cuts, so old
                            // saves may have overstated their span.
                            clip.Duration = clip.MaxDuration > TimeSpan.Zero
                                ? clip.MaxDuration < available
                                    ? clip.MaxDuration
                                    : available
                                : available;
                            sourceDurationChanged = true;
                        }
                        track.Clips.Add(clip);
                    }

                    if (track.IsBaseVideo)
                        RepackClips(track.Clips);

                    Tracks.Add(track);
                }
                // When a duration was shortened, the grow-only rule is lifted for the next
                // recalculation, so TotalDuration can shrink to the corrected content.
                if (sourceDurationChanged)
                    _initialTotalDurationSet = false;
                RecalculateTotalDuration();
                this.RaisePropertyChanged(nameof(Tracks));
                this.RaisePropertyChanged(nameof(ContentEnd));
                _undoStack.Clear();
                _redoStack.Clear();
                if (model.UndoHistory != null)
                {
                    // Entries were written oldest first, so pushing them in order leaves the
                    // newest on top.
                    foreach (var s in model.UndoHistory)
                        _undoStack.Push(s);
                }
                if (model.RedoHistory != null)
                {
                    foreach (var s in model.RedoHistory)
                        _redoStack.Push(s);
                }

                this.RaisePropertyChanged(nameof(CanUndo));
                this.RaisePropertyChanged(nameof(CanRedo));
                this.RaisePropertyChanged(nameof(CanDelete));
            }
            finally
            {
                _isRestoring = false;
            }
            RefreshVideoEffects();
            RefreshCutTransitions();
        }

        /// <summary>
        /// Effect clips on non-base tracks, clipped to the base content end. Effects starting at or
        /// after the end are dropped.
        /// </summary>
        internal TimedVideoEffect[] GetVideoEffects()
        {
            var videoEnd = ContentEnd;
            return Tracks
                .Where(track => !track.IsBaseVideo)
                .SelectMany(track => track.Clips)
                .Where(clip => clip.VideoEffect != null &&
                               clip.Duration > TimeSpan.Zero &&
                               clip.Start < videoEnd)
                .Select(clip => new TimedVideoEffect(clip.Start,
                    clip.End < videoEnd ? clip.End : videoEnd,
                    clip.VideoEffect))
                .ToArray();
        }

        /// <summary>
        /// Adds a new effect track and clip at the playhead, negative values counting as zero, and
        /// selects the clip. Returns null when the playhead is at or past the end of the base
        /// video. Example: a video ending at 10 s with the playhead at 8.5 s gives a 1.5 s effect.
        /// </summary>
        internal ClipViewModel AddVideoEffect(VideoEffectKind kind)
        {
            var videoEnd = Tracks
                .Where(track => track.IsBaseVideo)
                .SelectMany(track => track.Clips)
                .DefaultIfEmpty()
                .Max(clip => clip?.End ?? TimeSpan.Zero);
            var start = Playhead < TimeSpan.Zero ? TimeSpan.Zero : Playhead;
            if (start >= videoEnd)
                return null;

            PushUndoState();
            ClearSelection();
            var settings = new VideoEffectSettings(kind, 0.5);
            var track = new TrackViewModel(settings.Name) { IsBaseVideo = false, Height = 22 };
            var duration = TimeSpan.FromSeconds(Math.Min(3, (videoEnd - start).TotalSeconds));
            var clip = new ClipViewModel(settings.Name, start, duration, "#6F5CA0")
            {
                VideoEffect = settings,
                MaxDuration = videoEnd,
                SourceDuration = videoEnd,
                OriginalDuration = videoEnd,
                IsSelected = true
            };
            track.Clips.Add(clip);
            Tracks.Add(track);
            CanDelete = true;
            AutoSave();
            return clip;
        }

        internal IReadOnlyList<TimedVideoEffect> CurrentVideoEffects => lastVideoEffects;

        private TimedVideoEffect[] lastVideoEffects = [];
        private void RefreshVideoEffects()
        {
            // Skips all work when there were no effects before and there are none now.
            if (lastVideoEffects.Length == 0 &&
                !Tracks.Any(track => track.Clips.Any(clip => clip.VideoEffect != null)))
            {
                return;
            }
            var current = GetVideoEffects();
            if (lastVideoEffects.SequenceEqual(current))
                return;
            lastVideoEffects = current;
            VideoEffectsChanged?.Invoke();
            // The frame is only redrawn when this instance is the timeline currently shown.
            if (App.ViewModel?.TL?.ViewModel == this)
                App.ViewModel?.MediaElement?.RefreshVideoFrame();
        }

        /// <summary>
        /// Blocks until a write to <see cref="ProjectFilePath"/> has completed.
        /// Use before the instance is discarded/reloaded so a save cleared
        /// or debounced away cannot leave the edit unsaved.
        /// </summary>
        public async Task FlushSaveAsync()
        {
            // Cancels the pending delayed save and writes a fresh model instead. If the delayed
            // save already holds the gate, WaitAsync waits for it to finish first.
            _autoSaveCancellation?.Cancel();
            if (string.IsNullOrWhiteSpace(ProjectFilePath))
                return;
            var path = ProjectFilePath;
            var model = CreateSaveModel();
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

        public void SaveToFile(string filePath)
        {
            SaveModelAtomically(filePath, CreateSaveModel());
        }

        /// <summary>
        /// The JSON is written to a ".tmp" file next to the target, then moved over it with
        /// overwrite. A write that fails part way leaves the previous project file in place.
        /// </summary>
        private static void SaveModelAtomically(string filePath, TimelineSaveModel model)
        {
            var json = JsonSerializer.Serialize(model);
            var temporaryPath = filePath + ".tmp";
            System.IO.File.WriteAllText(temporaryPath, json);
            System.IO.File.Move(temporaryPath, filePath, true);
        }

        public void LoadFromFile(string filePath)
        {
            var model = ReadSaveModel(filePath);
            if (model != null) LoadFromSaveModel(model);
        }

        /// <summary>
        /// Returns null when the file does not exist. Read and JSON errors reach the caller.
        /// </summary>
        internal static TimelineSaveModel ReadSaveModel(string filePath)
        {
            if (!System.IO.File.Exists(filePath)) return null;
            var json = System.IO.File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<TimelineSaveModel>(json);
        }

        #endregion

        /// <summary>
        /// The timeline length covered by base clips. Ranges that overlap or are separated by at
        /// most 2 ms are merged first. Example: 0–5, 5.001–8 and 10–12 merge to 0–8 and 10–12,
        /// giving 10 s.
        /// </summary>
        public TimeSpan GetBaseVideoEditedDuration()
        {
            var baseTrack = Tracks.FirstOrDefault(t => t.IsBaseVideo);
            if (baseTrack is null)
                return TimeSpan.Zero;

            var ordered = baseTrack.Clips.OrderBy(c => c.Start).ToList();
            if (ordered.Count == 0)
                return TimeSpan.Zero;

            var epsilon = TimeSpan.FromMilliseconds(2);

            var ranges = ordered
                .Select(c => new TimeRange(c.Start, c.Start + c.Duration))
                .OrderBy(r => r.Start)
                .ToList();

            var merged = new List<TimeRange>();
            var current = ranges[0];

            for (int i = 1; i < ranges.Count; i++)
            {
                var next = ranges[i];
                if (next.Start <= current.End + epsilon)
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

            long ticksTotal = 0;
            foreach (var r in merged)
            {
                var len = r.End - r.Start;
                if (len > TimeSpan.Zero)
                    ticksTotal += len.Ticks;
            }
            return TimeSpan.FromTicks(ticksTotal);
        }

        /// <summary>
        /// The same skips as GetBaseVideoSkips, in seconds and sorted by start.
        /// </summary>
        public IReadOnlyList<(double skipStartSec, double skipEndSec)> GetSkipIndexesSeconds()
        {
            var skips = GetBaseVideoSkips();
            return skips.Select(r => (r.Start.TotalSeconds, r.End.TotalSeconds)).OrderBy(x => x.Item1).ToList();
        }

        /// <summary>
        /// Source ranges that no base clip plays: before the first clip, between clips, and after
        /// the last up to the derived source length. Gaps of 2 ms or less are ignored. Example:
        /// clips at source 5–10 and 12–20 in a 30 s source skip 0–5, 10–12 and 20–30.
        /// </summary>
        public IReadOnlyList<TimeRange> GetBaseVideoSkips()
        {
            var baseTrack = Tracks.FirstOrDefault(t => t.IsBaseVideo);
            if (baseTrack is null)
                return Array.Empty<TimeRange>();

            var clips = baseTrack.Clips.OrderBy(c => c.Start).ToList();
            if (clips.Count == 0)
                return Array.Empty<TimeRange>();

            var sourceLength = clips.Max(c => new[]
            {
                c.SourceDuration,
                c.OriginalDuration,
                c.SourceStart + c.Duration
            }.Max());

            var included = clips.Select(c => new TimeRange(c.SourceStart, c.SourceStart + c.Duration))
                                .OrderBy(r => r.Start)
                                .ToList();

            if (included.Count == 0)
                return Array.Empty<TimeRange>();

            var eps = TimeSpan.FromMilliseconds(2);

            var skips = new List<TimeRange>();

            if (included[0].Start > TimeSpan.Zero + eps)
                skips.Add(new TimeRange(TimeSpan.Zero, included[0].Start));

            for (int i = 0; i < included.Count - 1; i++)
            {
                var a = included[i];
                var b = included[i + 1];
                if (b.Start > a.End + eps)
                    skips.Add(new TimeRange(a.End, b.Start));
            }

            var last = included[included.Count - 1];
            if (last.End < sourceLength - eps)
                skips.Add(new TimeRange(last.End, sourceLength));

            return skips;
        }

        /// <summary>
        /// Walks base clips in collection order. A time inside a clip maps by its offset, a time
        /// before a clip (in a gap) snaps to that clip's SourceStart, and a time past every clip
        /// gives the last clip's source end. Negative times count as zero.
        /// </summary>
        public double TimeLineToSource(double timelineTime)
        {
            var clips = Tracks.FirstOrDefault(t => t.IsBaseVideo)?.Clips;
            if (clips == null || clips.Count == 0) return timelineTime;

            var t = TimeSpan.FromSeconds(Math.Max(0, timelineTime));
            foreach (var c in clips)
            {
                if (t < c.Start) return c.SourceStart.TotalSeconds;
                if (t < c.End) return (c.SourceStart + (t - c.Start)).TotalSeconds;
            }

            var last = clips[clips.Count - 1];
            return (last.SourceStart + last.Duration).TotalSeconds;
        }

        public double SourceToVisualTimeLine(double sourceTime)
        {
            var clips = Tracks.FirstOrDefault(t => t.IsBaseVideo)?.Clips;
            if (clips == null || clips.Count == 0) return sourceTime;

            var source = TimeSpan.FromSeconds(Math.Max(0, sourceTime));
            // When the same source range appears in more than one clip, the clip under the
            // playhead is preferred, so the playhead does not jump to an earlier copy.
            var active = GetPreviewClip(Playhead);
            if (active != null && source >= active.SourceStart &&
                source <= active.SourceStart + active.Duration)
            {
                return MapWithinClip(active, source).TotalSeconds;
            }
            foreach (var clip in clips)
            {
                var sourceEnd = clip.SourceStart + clip.Duration;
                // Here the clip's source end is excluded. A source time matching no clip maps to
                // the last clip's timeline end.
                if (source < clip.SourceStart || source >= sourceEnd) continue;
                return (clip.Start + (source - clip.SourceStart)).TotalSeconds;
            }
            return clips[clips.Count - 1].End.TotalSeconds;
        }

        /// <summary>
        /// The widget configs bound to this timeline. While null, SyncOverlayTiming skips the
        /// write-back to configs.
        /// </summary>
        IList<Alvilix.Models.WidgetConfig> overlayConfigs;

        /// <summary>
        /// Makes visual timeline edits authoritative for live overlays. A legacy
        /// project without timeline IDs receives an editable stub and direct
        /// overlay timing once; after the first opaque save the timeline clip is
        /// the only timing editor.
        /// </summary>
        public void BindOverlayConfigs(IList<WidgetConfig> configs)
        {
            overlayConfigs = configs;
            var clips = Tracks.Where(track => !track.IsBaseVideo).SelectMany(track => track.Clips).ToList();
            foreach (var config in configs.Where(config => !config.IsDeleted))
            {
                config.TimelineId ??= Guid.NewGuid().ToString("N");
                if (clips.Any(clip => clip.WidgetId == config.TimelineId))
                    continue;
                var matching = clips.FirstOrDefault(clip =>
                    clip.WidgetId == null && (clip.Name == config.Type || clip.Name == StickerName(config)));
                if (matching is not null)
                {
                    matching.WidgetId = config.TimelineId;
                    continue;
                }

                var videoEnd = VideoEndSeconds();
                var ranges = config.VisibilityRanges
                             ?? [new WidgetTimeRange(config.VisibleFromSeconds ?? 0, config.VisibleUntilSeconds ?? videoEnd)];
                foreach (var range in ranges)
                    AddOverlayClip(config, StickerName(config) ?? config.Type, range.Start, range.End);
            }

            SyncOverlayTiming();
        }

        /// <summary>
        /// Adds a clip for a new overlay and selects it. A sticker starts at the playhead, clamped
        /// to leave at least 0.1 s, and lasts up to 3 s. Other overlays span from 0 to the video
        /// end. Example: a 20 s video with the playhead at 19 gives a sticker from 19 to 20.
        /// </summary>
        public void AddTimedOverlay(WidgetConfig config, string name, bool sticker)
        {
            var videoEnd = VideoEndSeconds();
            if (videoEnd <= 0)
                return;
            PushUndoState();
            config.TimelineId ??= Guid.NewGuid().ToString("N");
            double start = sticker
                ? Math.Clamp(Playhead.TotalSeconds, 0, Math.Max(0, videoEnd - 0.1))
                : 0;
            // Text is tied to the base clip under the playhead instead. Example: a base clip 5–12
            // with the playhead at 7 gives a text overlay from 7 to 12.
            if (config.Type == "Text")
            {
                var baseClip = Tracks
                    .Where(track => track.IsBaseVideo)
                    .SelectMany(track => track.Clips)
                    .OrderBy(clip => clip.Start)
                    .FirstOrDefault(clip => Playhead < clip.End);
                if (baseClip != null)
                {
                    videoEnd = baseClip.End.TotalSeconds;
                    start = Math.Clamp(
                        Playhead.TotalSeconds,
                        baseClip.Start.TotalSeconds,
                        Math.Max(baseClip.Start.TotalSeconds, videoEnd - 0.1));
                }
            }
            double end = sticker ? Math.Min(videoEnd, start + 3) : videoEnd;
            AddOverlayClip(config, StickerName(config) ?? name, start, end);
            ClearSelection();
            // Last picks the most recently added clip carrying this config's id.
            Tracks
                .Where(track => !track.IsBaseVideo)
                .SelectMany(track => track.Clips)
                .Last(clip => clip.WidgetId == config.TimelineId)
                .IsSelected = true;
            CanDelete = true;
            AutoSave();
        }

        /// <summary>
        /// Takes the property value at the same index as the "Image" property name. If
        /// StickerArtwork.IsSticker accepts it, the part after the length of the "sticker:" prefix
        /// is returned; otherwise null.
        /// </summary>
        private static string StickerName(WidgetConfig config)
        {
            int index = config.PropName?.IndexOf("Image") ?? -1;
            string value = index >= 0 ? config.PropValue?.ElementAtOrDefault(index) : null;
            return !JalneTro.Rendering.StickerArtwork.IsSticker(value)
                ? null
                : value["sticker:".Length..];
        }

        /// <summary>
        /// The largest base clip end, or TotalDuration when there are no base clips.
        /// </summary>
        private double VideoEndSeconds()
        {
            return Tracks
                .Where(track => track.IsBaseVideo)
                .SelectMany(track => track.Clips)
                .Select(clip => clip.End.TotalSeconds)
                .DefaultIfEmpty(TotalDuration.TotalSeconds)
                .Max();
        }

        /// <summary>
        /// Clamps the range into [0, video end] and drops it if empty. Each overlay clip gets its
        /// own track named after it, and NormalizeTrackPresentation then places and sizes that
        /// track.
        /// </summary>
        private void AddOverlayClip(WidgetConfig config, string name, double start, double end)
        {
            var videoEnd = VideoEndSeconds();
            start = Math.Clamp(start, 0, Math.Max(0, videoEnd));
            end = Math.Clamp(end, start, Math.Max(start, videoEnd));
            if (end <= start)
                return;
            var track = new TrackViewModel(name) { IsBaseVideo = false, Height = 22 };
            track.Clips.Add(new ClipViewModel(name,
                TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(end) - TimeSpan.FromSeconds(start), "#79AAFA")
            {
                WidgetId = config.TimelineId,
                MaxDuration = TimeSpan.FromSeconds(videoEnd),
                OriginalDuration = TimeSpan.FromSeconds(videoEnd),
                SourceDuration = TimeSpan.FromSeconds(videoEnd)
            });
            Tracks.Add(track);
            NormalizeTrackPresentation();
        }

        public void RemoveTimedOverlay(WidgetConfig config)
        {
            // A config never linked to the timeline has no clips to remove, so it is only flagged.
            if (config.TimelineId == null)
            {
                config.IsDeleted = true;
                return;
            }

            PushUndoState();
            foreach (var track in Tracks.Where(track => !track.IsBaseVideo))
            {
                foreach (var clip in track.Clips.Where(clip => clip.WidgetId == config.TimelineId).ToArray())
                    track.Clips.Remove(clip);
            }

            // Through SyncOverlayTiming the config is then marked deleted, because no clip carries
            // its id any more.
            AutoSave();
        }

        private void NormalizeTrackPresentation()
        {
            // OrderBy is stable, so base tracks come first and every group keeps its relative
            // order. Heights are overwritten here (48 for base, 22 otherwise), which replaces any
            // height set when a track was created. Empty tracks are hidden.
            var orderedTracks = Tracks.OrderBy(track => !track.IsBaseVideo).ToArray();
            for (int position = 0; position < orderedTracks.Length; position++)
            {
                var track = orderedTracks[position];
                track.Height = track.IsBaseVideo ? 48 : 22;
                track.IsVisible = track.Clips.Count > 0;
                var index = Tracks.IndexOf(track);
                if (index != position)
                    Tracks.Move(index, position);
            }
        }

        public void SyncOverlayTiming()
        {
            NormalizeTrackPresentation();
            foreach (var clip in Tracks.SelectMany(track => track.Clips).Where(clip => clip.VideoEffect != null))
                clip.OverlayColor = "#58477D";
            RefreshVideoEffects();
            RefreshCutTransitions();
            SyncAudioPlaybackRanges();
            // Everything above runs on every call; only the widget-config write-back is guarded.
            if (overlayConfigs == null || syncingOverlays)
                return;

            syncingOverlays = true;
            try
            {
                var clips = Tracks.Where(track => !track.IsBaseVideo).SelectMany(track => track.Clips).ToArray();
                // Clips no longer on any track are unsubscribed, so their timing changes stop
                // triggering syncs.
                foreach (var removed in observedOverlays.Where(clip => !clips.Contains(clip)).ToArray())
                {
                    removed.PropertyChanged -= OnOverlayTimingChanged;
                    observedOverlays.Remove(removed);
                }
                foreach (var clip in clips.Where(clip => clip.WidgetId != null))
                {
                    // Observe each overlay clip's own timing changes.
                    if (observedOverlays.Add(clip))
                        clip.PropertyChanged += OnOverlayTimingChanged;
                }

                // Each config gets one range per clip with its id, clamped to [0, video end], with
                // empty ranges dropped and the rest sorted. A config with no clips is marked
                // deleted. Example: clips 2–5 and 8–30 in a 25 s video give ranges 2–5 and 8–25,
                // from 2 until 25.
                var videoEnd = VideoEndSeconds();
                foreach (var config in overlayConfigs.Where(config => config.TimelineId != null))
                {
                    var editedClips = clips.Where(clip => clip.WidgetId == config.TimelineId).ToArray();
                    var sticker = StickerName(config);
                    if (sticker != null)
                    {
                        foreach (var clip in editedClips)
                        {
                            clip.Name = sticker;
                            clip.OverlayColor = "#42658A";
                        }
                    }
                    var ranges = editedClips.Select(clip => new Alvilix.Models.WidgetTimeRange(
                                     Math.Max(0, clip.Start.TotalSeconds),
                                     Math.Min(videoEnd, clip.End.TotalSeconds))).Where(range => range.End > range.Start).OrderBy(range => range.Start).ToList();
                    config.VisibilityRanges = ranges;
                    config.VisibleFromSeconds = ranges.Count > 0 ? ranges[0].Start : 0;
                    config.VisibleUntilSeconds = ranges.Count > 0 ? ranges.Max(range => range.End) : 0;
                    config.IsDeleted = editedClips.Length == 0;
                }

                WidgetHelper.ConfigSave(overlayConfigs, true);
                WidgetHelper.RefreshTimedWidgets();
            }
            finally
            {
                syncingOverlays = false;
            }
        }

        internal void SyncAudioPlaybackRanges()
        {
            // Only Windows and macOS get ranged audio.
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
                return;

            var timeline = App.ViewModel?.TL;
            // Nothing is sent while another timeline is shown or while a smart-cuts review is
            // open.
            if (timeline is null ||
                timeline.ViewModel != this ||
                timeline.IsReviewingSmartCuts)
                return;

            var clips = Tracks.FirstOrDefault(track => track.IsBaseVideo)?.Clips;
            var active = GetPreviewClip(Playhead);
            IEnumerable<ClipViewModel> ranges = clips?
                      .AsEnumerable();
            if (clips != null && active != null &&
                clips.Any(clip => clip != active &&
                    clip.SourceStart < active.SourceStart + active.Duration &&
                    active.SourceStart < clip.SourceStart + clip.Duration))
            {
                // Some editing operations now allow stacked base clips. The
                // media element supports one ranged audio entry, so expose the
                // current preview source without malformed overlapping ranges.
                ranges = clips.Where(clip => clip != active).Prepend(active);
            }
            // Each base clip becomes one source range, with gain 1 when the clip has no audio
            // settings.
            App.ViewModel.MediaElement?.SetAudioPlaybackRanges(
                ranges?.Select(clip => new Alvilix.ME.Common.AudioPlaybackRange(
                    clip.SourceStart,
                    clip.SourceStart + clip.Duration,
                    clip.Audio?.Gain ?? 1)));
        }

        private void OnOverlayTimingChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only timing changes trigger a sync. Other property changes, including renames made
            // by the sync itself, are ignored.
            if (e.PropertyName is nameof(ClipViewModel.Start) or nameof(ClipViewModel.Duration))
                SyncOverlayTiming();
        }

        internal ClipViewModel GetPreviewClip(TimeSpan timelineTime)
        {
            var clips = Tracks.FirstOrDefault(track => track.IsBaseVideo)?.Clips;
            // The first base clip in collection order that ends after the given time. Times past
            // every clip give the last clip, and an empty or missing track gives null. Example:
            // clips ending at 5 and 8 with time 5 give the second clip.
            return clips?.FirstOrDefault(clip => timelineTime < clip.End) ?? clips?.LastOrDefault();
        }

        /// <summary>
        /// Maps a decoder position to the next preview action. Cuts occur at
        /// the visual boundary; keep the incoming source frozen until it has
        /// prepared, resume immediately when it is ready, then play the
        /// outgoing remainder. Non-adjacent source ranges still jump normally.
        /// </summary>
        internal PreviewPlaybackStep GetPreviewPlaybackStep(
            TimeSpan sourceTime, bool advance, bool sourceEnded, TimeSpan lookaheadWindow)
        {
            var clips = Tracks.FirstOrDefault(track => track.IsBaseVideo)?.Clips;
            var clip = GetPreviewClip(Playhead);
            if (clips is null || clip is null)
                return new PreviewPlaybackStep(sourceTime);

            var index = clips.IndexOf(clip);
            var clipSourceEnd = clip.SourceStart + clip.Duration;
            // The decoder counts as having reached the clip's source end when it reports the end
            // of the file within 50 ms of that point.
            var atSourceEnd = sourceEnded &&
                              sourceTime >= clipSourceEnd - TimeSpan.FromMilliseconds(50);
            if (!advance || (sourceEnded && !atSourceEnd))
            {
                var mapped = MapWithinClip(clip, sourceTime);
                // When another clip follows, a position exactly at the clip end is held one tick
                // earlier. At End itself, GetPreviewClip would already resolve to the next clip.
                var frozen = index + 1 < clips.Count &&
                             mapped == clip.End &&
                             clip.Duration > TimeSpan.Zero
                    ? mapped - TimeSpan.FromTicks(1)
                    : mapped;
                return new PreviewPlaybackStep(frozen);
            }

            // Clips whose source continues within 2 ms of the current one are skipped over, so
            // back-to-back cuts of continuous footage play without a jump. Example: A at source
            // 10–15 and B at 15–20, decoder at 15.5 gives B.
            var contiguous = TimeSpan.FromMilliseconds(2);
            var next = index + 1 < clips.Count ? clips[index + 1] : null;
            while (next != null && sourceTime >= clipSourceEnd &&
                   Math.Abs((next.SourceStart - clipSourceEnd).Ticks) <= contiguous.Ticks)
            {
                clip = next;
                clipSourceEnd = clip.SourceStart + clip.Duration;
                index++;
                next = index + 1 < clips.Count ? clips[index + 1] : null;
            }
            // Past the clip's source end, playback jumps to the next clip's timeline and source
            // start, or stops at the last clip's end.
            if (atSourceEnd || sourceTime >= clipSourceEnd)
            {
                return next != null
                    ? new PreviewPlaybackStep(next.Start, next.SourceStart)
                    : new PreviewPlaybackStep(clip.End, Stop: true);
            }

            // Lookahead may exceed one fitted source slice, while the
            // short-gap rule covers post-jump synchronization. Normal loads
            // still preserve the preceding slice's exact frames.
            var prepareAt = next != null &&
                            clipSourceEnd - sourceTime <= lookaheadWindow &&
                            ((next.SourceStart - clipSourceEnd).Duration() >=
                             MediaElement.MinimumPreparedCutGap ||
                             HasTransitionAtSkip(
                                 clipSourceEnd.TotalSeconds,
                                 next.SourceStart.TotalSeconds))
                ? next.SourceStart
                : (TimeSpan?)null;
            return new PreviewPlaybackStep(MapWithinClip(clip, sourceTime),
                PrepareAt: prepareAt);
        }

        /// <summary>
        /// Maps a source time into the clip's timeline span, clamped to its edges. Example: a clip
        /// with Start 5, SourceStart 30 and Duration 3 maps source 29 to 5 and source 34 to 8.
        /// </summary>
        private static TimeSpan MapWithinClip(ClipViewModel clip, TimeSpan sourceTime) =>
            clip.Start + TimeSpan.FromTicks(Math.Clamp((sourceTime - clip.SourceStart).Ticks, 0, clip.Duration.Ticks));

        /// <summary>
        /// TimelineTime is the playhead to show. JumpTo asks for a seek to that source time,
        /// PrepareAt asks for that source time to be loaded ahead, and Stop ends playback.
        /// </summary>
        internal readonly record struct PreviewPlaybackStep(
            TimeSpan TimelineTime,
            TimeSpan? JumpTo = null,
            TimeSpan? PrepareAt = null,
            bool Stop = false);

        /// <summary>
        /// Time is the cut's timeline position. The four source times bound the outgoing and
        /// incoming clips, MaximumLength is the shorter clip's duration, and Transition is the
        /// stored transition or null.
        /// </summary>
        internal readonly record struct CutBoundary(
            TimeSpan Time,
            TimeSpan OutgoingStart,
            TimeSpan OutgoingEnd,
            TimeSpan IncomingStart,
            TimeSpan IncomingEnd,
            TimeSpan MaximumLength,
            CutTransition Transition);
    }
}
