/*
 * Wraps a MediaEngine in an Avalonia control. Commands such as Open, Play, Seek and Close are
 * forwarded to the current engine. Each is awaited through Settle, so the state the engine posted
 * back to the UI thread is applied by the time the caller resumes. The engine reports back through
 * the internal Raise and Post methods. These capture the engine at call time and drop their work
 * if a newer engine has replaced it before the UI thread runs it. Speed, gain, audio ranges,
 * rotation and framing are kept on the element and handed to every new engine. Pictures arrive
 * through the view model, and a new bitmap triggers a redraw that fits and centres it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Alvilix.ME.Common;
using Alvilix.ME.Container;
using Alvilix.ME.Engine;
using FFmpeg.AutoGen;

namespace Alvilix.ME
{
    /// <summary>
    /// The video player control: opens a media source, plays it on a clock and draws its pictures,
    /// scaled to fit and centred.
    /// </summary>
    public class MediaElement : Control
    {
        /// <summary>
        /// These direct properties have getters only, except Position, whose setter seeks. Their
        /// fields change through SetAndRaise or RaisePropertyChanged in the engine callbacks, so
        /// bindings see each change on the UI thread.
        /// </summary>
        public static readonly DirectProperty<MediaElement, bool> IsOpenProperty =
            AvaloniaProperty.RegisterDirect<MediaElement, bool>(nameof(IsOpen), o => o.isOpen);
        public static readonly DirectProperty<MediaElement, MediaPlaybackState> MediaStateProperty =
            AvaloniaProperty.RegisterDirect<MediaElement, MediaPlaybackState>(nameof(MediaState), o => o.mediaState);
        /// <summary>
        /// CanPause reads isOpen and has no field of its own, so PostOpenedInfo and PostClosed
        /// raise it by hand next to IsOpen.
        /// </summary>
        public static readonly DirectProperty<MediaElement, bool> CanPauseProperty =
            AvaloniaProperty.RegisterDirect<MediaElement, bool>(nameof(CanPause), o => o.isOpen);
        public static readonly DirectProperty<MediaElement, bool> HasMediaEndedProperty =
            AvaloniaProperty.RegisterDirect<MediaElement, bool>(nameof(HasMediaEnded), o => o.hasMediaEnded);
        public static readonly DirectProperty<MediaElement, bool> IsChangingProperty =
            AvaloniaProperty.RegisterDirect<MediaElement, bool>(nameof(IsChanging), o => o.isChanging);
        public static readonly DirectProperty<MediaElement, bool> IsSeekableProperty =
            AvaloniaProperty.RegisterDirect<MediaElement, bool>(nameof(IsSeekable), o => o.isSeekable);
        public static readonly DirectProperty<MediaElement, TimeSpan> PositionProperty =
            AvaloniaProperty.RegisterDirect<MediaElement, TimeSpan>(nameof(Position), o => o.Position, (o, v) => o.Position = v);

        /// <summary>How far ahead of a timeline cut its picture is prepared, in wall time.</summary>
        public static TimeSpan PlaybackCutPreparationWindow { get; } = TimeSpan.FromSeconds(2);
        /// <summary>Source gaps shorter than this are crossed by a seek instead of a prepared cut.</summary>
        public static TimeSpan MinimumPreparedCutGap { get; } = TimeSpan.FromSeconds(1);
        /// <summary>The longest source skip, in seconds, a timeline cut jump passes over unannounced.</summary>
        public static double PlaybackCutJumpBudget { get; } = 60;

        /// <summary>
        /// Pictures up to this width keep full size in preview; GetRateFromWidth scales wider ones
        /// down to it.
        /// </summary>
        private const int PreviewWidthLimit = 1920;

        /// <summary>
        /// The engine of the media now open, or null. Every Open makes a new one, and the callbacks
        /// compare against this field to ignore an engine that has since been replaced.
        /// </summary>
        private MediaEngine engine;
        /// <summary>
        /// The stream handed to Open(IMediaInputStream). Close disposes it once its engine is
        /// cleared.
        /// </summary>
        private IMediaInputStream inputStream;
        private bool isOpen;
        private MediaPlaybackState mediaState = MediaPlaybackState.Close;
        private bool hasMediaEnded;
        private bool isChanging;
        private bool isSeekable;
        /// <summary>
        /// Set by PostSeeking while the engine seeks. While it is true, setting Position only
        /// records and raises the value and starts no seek.
        /// </summary>
        private bool isSeeking;
        private TimeSpan position;
        /// <summary>
        /// Speed, gain and audio ranges live here as well as on the engine, so that Open can copy
        /// them onto each new engine.
        /// </summary>
        private double speedRatio = 1;
        private double clipVolume = 1;
        private AudioPlaybackRange[] audioRanges;
        private MediaElementViewModel viewModel;

        public MediaElement()
        {
            // The ViewModel setter subscribes to the view model, so each new bitmap redraws the
            // control.
            ViewModel = new MediaElementViewModel();
            ClipToBounds = true;
        }

        #region Events

        public event EventHandler DataFrameRendered;
        public event EventHandler<MediaOpeningEventArgs> MediaOpening;
        public event EventHandler<MediaOpenedEventArgs> MediaOpened;
        public event EventHandler<MediaFailedEventArgs> MediaFailed;
        public event EventHandler<MediaStateChangedEventArgs> MediaStateChanged;
        public event EventHandler<PositionChangedEventArgs> PositionChanged;
        public event EventHandler MediaEnded;
        public event EventHandler MediaClosed;
        public event EventHandler SeekingStarted;
        public event EventHandler SeekingEnded;
        /// <summary>Raised when a sound device that was playing stops; <see cref="ChangeMedia"/> reopens it.</summary>
        public event EventHandler AudioDeviceStopped;

        #endregion

        #region State

        public Uri Source { get; private set; }
        public bool IsOpen => isOpen;
        public MediaPlaybackState MediaState => mediaState;
        public bool CanPause => isOpen;
        public bool HasMediaEnded => hasMediaEnded;
        public bool IsChanging => isChanging;
        public bool IsSeekable => isSeekable;
        public bool IsSeeking => isSeeking;
        public bool IsPlaying => engine?.State.IsPlaying == true;
        /// <summary>
        /// Paused means open, not playing and not stopped, so a stopped player is neither playing
        /// nor paused.
        /// </summary>
        public bool IsPaused => isOpen && !IsPlaying && mediaState != MediaPlaybackState.Stop;
        public bool HasVideo => engine?.State.HasVideo == true;
        public bool HasAudio => engine?.State.HasAudio == true;
        /// <summary>Set by the timeline while it drives the player.</summary>
        public bool IsTimelineSeek { get; set; }

        /// <summary>The playback position; setting it seeks there.</summary>
        public TimeSpan Position
        {
            get => position;
            set
            {
                var old = position;
                // An equal value returns early, so no change event and no seek follow.
                if (value == old)
                    return;
                position = value;
                RaisePropertyChanged(PositionProperty, old, value);
                // Engine reports reach the field through PostPosition, which bypasses this setter,
                // so only outside callers start a seek here. During a seek the value is only
                // recorded.
                if (isOpen && !isSeeking)
                    _ = Seek(value);
            }
        }

        /// <summary>The clock position, null when nothing is open.</summary>
        public TimeSpan? ActualPosition => isOpen && engine != null ? engine.Timing.Position : null;
        /// <summary>The start time of the picture on screen.</summary>
        public TimeSpan FramePosition => engine?.State.FramePosition ?? TimeSpan.Zero;
        /// <summary>One frame (or 100 ms without video).</summary>
        public TimeSpan PositionStep => VideoFrameRate > 0 ? TimeSpan.FromSeconds(1 / VideoFrameRate) : TimeSpan.FromMilliseconds(100);
        public TimeSpan? NaturalDuration => MediaInfo?.Duration;
        public TimeSpan? PlaybackStartTime => MediaInfo?.StartTime;
        /// <summary>
        /// The end is the start time plus the duration: a source starting at 2 s that lasts 10 s
        /// ends at 12 s.
        /// </summary>
        public TimeSpan? PlaybackEndTime => MediaInfo == null ? null : MediaInfo.StartTime + MediaInfo.Duration;
        /// <summary>When positive, where a replay starts.</summary>
        public TimeSpan PlaybackStartdTimeCut { get; set; }
        /// <summary>When positive, where playback ends.</summary>
        public TimeSpan PlaybackEndTimeCut { get; set; }

        public double SpeedRatio
        {
            get => speedRatio;
            set
            {
                // Non-finite, zero or negative ratios are ignored, and the previous speed stays.
                if (!double.IsFinite(value) || value <= 0)
                    return;
                speedRatio = value;
                if (engine != null)
                    engine.State.SpeedRatio = value;
            }
        }

        /// <summary>The gain of the clip being played, used when no audio ranges are set.</summary>
        public double ClipVolume
        {
            get => clipVolume;
            set
            {
                clipVolume = value;
                if (engine != null)
                    engine.State.ClipVolume = value;
            }
        }

        public MediaInfo MediaInfo => isOpen ? engine?.MediaInfo : null;
        public int NaturalVideoWidth => engine?.State.NaturalVideoWidth ?? 0;
        public int NaturalVideoHeight => engine?.State.NaturalVideoHeight ?? 0;
        /// <summary>The source picture size given to <see cref="Scale"/> (0 when unscaled).</summary>
        public int OriginalWidth { get; private set; }
        public int OriginalHeight { get; private set; }
        internal double ScaleRate { get; private set; } = 1;
        public long MediaStreamSize { get; private set; }
        public int VideoStreamIndex { get; private set; } = -1;
        public string VideoCodec => VideoStream?.CodecName;
        public double VideoFrameRate => VideoStream?.FPS ?? 0;
        public long BitRate => MediaInfo?.BitRate ?? 0;
        /// <summary>
        /// This is the stream chosen in RaiseMediaOpening. It is null when nothing is open or the
        /// media has no video, which makes VideoCodec null and VideoFrameRate 0.
        /// </summary>
        private StreamInfo VideoStream =>
            MediaInfo != null && MediaInfo.Streams.TryGetValue(VideoStreamIndex, out var stream) ? stream : null;

        /// <summary>Clockwise rotation applied to the pictures from the next open or <see cref="RotateAsync"/>.</summary>
        public int PlaybackRotationDegrees { get; set; }
        /// <summary>Crop, ratio and transform applied to the pictures from the next open or <see cref="ApplyFramingAsync"/>.</summary>
        public VideoFraming PlaybackFraming { get; set; }

        public MediaElementViewModel ViewModel
        {
            get => viewModel;
            private set
            {
                // The old view model is unsubscribed, so a replaced one can no longer trigger
                // redraws.
                if (viewModel != null)
                    viewModel.PropertyChanged -= OnViewModelChanged;
                viewModel = value;
                viewModel.PropertyChanged += OnViewModelChanged;
            }
        }

        /// <summary>Runs on every picture before it is shown; may return another bitmap.</summary>
        public Func<WriteableBitmap, TimeSpan, WriteableBitmap> VideoFrameProcessor
        {
            get => ViewModel.FrameProcessor;
            set => ViewModel.FrameProcessor = value;
        }

        #endregion

        #region Commands

        public Task<bool> Open(Uri source)
        {
            // A file URI is opened by its local path and any other URI by its full text. Both
            // factories build the same reader: one for playback, one for cut preparation.
            var path = source.IsFile ? source.LocalPath : source.ToString();
            return Open(source, null, () => new MediaContainer(path), () => new MediaContainer(path));
        }

        public Task<bool> Open(IMediaInputStream stream)
        {
            // A second decoder for cut preparation needs its own reader: a local file is opened by path.
            string path = null;
            // A relative URI makes LocalPath throw, and a null StreamUri gives null. Either way
            // path stays null and no cut reader is made.
            try { path = stream.StreamUri?.LocalPath; } catch (InvalidOperationException) { }
            Func<MediaContainer> cut = path != null && File.Exists(path) ? () => new MediaContainer(path) : null;
            return Open(stream.StreamUri, stream, () => new MediaContainer(stream), cut);
        }

        private async Task<bool> Open(Uri source, IMediaInputStream stream, Func<MediaContainer> factory, Func<MediaContainer> cutFactory)
        {
            // Only one engine exists at a time, so an open one is closed first.
            if (engine != null)
                await Close();
            SetChanging(true);
            Source = source;
            inputStream = stream;
            engine = new MediaEngine(this);
            // The new engine starts from the speed, gain and audio ranges stored on the element.
            engine.State.SpeedRatio = speedRatio;
            engine.State.ClipVolume = clipVolume;
            engine.State.AudioPlaybackRanges = audioRanges;
            try
            {
                var opened = await Settle(engine.Open(factory, cutFactory));
                // A failed open is closed at once, which releases the engine and the input stream.
                if (!opened)
                    await Close();
                return opened;
            }
            finally
            {
                // IsChanging stays true through the whole open, including the close before it.
                SetChanging(false);
            }
        }

        public async Task<bool> Close()
        {
            // The engine is captured because an Open can replace the field while the close is
            // awaited.
            var closing = engine;
            if (closing == null)
                return true;
            SetChanging(true);
            try
            {
                await Settle(closing.Close());
            }
            finally
            {
                // The fields are cleared and the stream disposed only if no other engine has taken
                // this one's place meanwhile. A newer engine and its stream are left alone.
                if (engine == closing)
                {
                    engine = null;
                    inputStream?.Dispose();
                    inputStream = null;
                }
                SetChanging(false);
            }
            // Returns true even when nothing was open.
            return true;
        }

        /// <summary>
        /// Without an engine each command passes a null task to Settle, which returns false at
        /// once.
        /// </summary>
        public Task<bool> Play() => Settle(engine?.Play());

        public Task<bool> Pause() => Settle(engine?.Pause());

        public Task<bool> Stop() => Settle(engine?.Stop());

        public Task<bool> Seek(TimeSpan target) => Settle(engine?.Seek(target));

        /// <summary>Seeks while the user drags; a newer scrub supersedes one not yet run.</summary>
        public Task<bool> Scrub(TimeSpan target) => Seek(target);

        /// <summary>Jumps to a cut prepared by <see cref="SetPlaybackCutLookahead"/>; false when none is ready there.</summary>
        public Task<bool> SeekPlaybackCut(TimeSpan target) => Settle(engine?.SeekPlaybackCut(target));

        /// <summary>The source time of the next cut to prepare, or null for none.</summary>
        public void SetPlaybackCutLookahead(TimeSpan? target) => engine?.SetPlaybackCutLookahead(target);

        /// <summary>Plays audio only inside the ranges, each at its gain; null plays all of it.</summary>
        public void SetAudioPlaybackRanges(IEnumerable<AudioPlaybackRange> ranges)
        {
            // The ranges are copied into an array, so later changes to the caller's collection
            // have no effect. Null clears them.
            audioRanges = ranges?.ToArray();
            if (engine != null)
                engine.State.AudioPlaybackRanges = audioRanges;
        }

        /// <summary>Reopens the media where it is, with new decoders and a new sound device.</summary>
        public Task<bool> ChangeMedia() => Reconfigure(_ => { });

        public async Task<bool> RotateAsync(int rotation)
        {
            // The new rotation is set before the reopen because BuildVideoFilter reads it while
            // building the filter. If the reopen fails, the previous value is put back.
            var previous = PlaybackRotationDegrees;
            PlaybackRotationDegrees = VideoOrientation.Normalize(rotation);
            if (await Reconfigure(options => options.VideoFilter = BuildVideoFilter(MediaInfo)))
                return true;
            PlaybackRotationDegrees = previous;
            return false;
        }

        public async Task<bool> ApplyFramingAsync(VideoFraming framing, int rotation)
        {
            // Framing and rotation are saved together and restored together, so a failed reopen
            // leaves the element as it was.
            var previous = (PlaybackFraming, PlaybackRotationDegrees);
            PlaybackFraming = framing;
            PlaybackRotationDegrees = VideoOrientation.Normalize(rotation);
            if (await Reconfigure(options => options.VideoFilter = BuildVideoFilter(MediaInfo)))
                return true;
            (PlaybackFraming, PlaybackRotationDegrees) = previous;
            return false;
        }

        private async Task<bool> Reconfigure(Action<MediaOptions> configure)
        {
            // Returns false when nothing is open, which makes RotateAsync and ApplyFramingAsync
            // restore their previous values.
            if (engine == null || !isOpen)
                return false;
            SetChanging(true);
            try
            {
                return await Settle(engine.Reopen(configure));
            }
            finally
            {
                SetChanging(false);
            }
        }

        /// <summary>The preview scale for a source this wide: pictures wider than 1920 are scaled down.</summary>
        public double GetRateFromWidth(int width) => width > PreviewWidthLimit ? PreviewWidthLimit / (double)width : 1;

        /// <summary>Decodes pictures at <paramref name="rate"/> times the source size <paramref name="width"/> x <paramref name="height"/>.</summary>
        public void Scale(double rate, int width, int height)
        {
            // A non-finite, zero or negative rate falls back to 1, full size. For example,
            // GetRateFromWidth(3840) gives 1920 / 3840 = 0.5.
            ScaleRate = double.IsFinite(rate) && rate > 0 ? rate : 1;
            OriginalWidth = width;
            OriginalHeight = height;
        }

        /// <summary>Clears the picture and the per-media settings after a close.</summary>
        public void Reset()
        {
            // A fresh view model drops the last picture. The frame processor is carried over so it
            // survives the reset.
            ViewModel = new MediaElementViewModel { FrameProcessor = ViewModel.FrameProcessor };
            // A width and height of 0 mark the picture as unscaled.
            Scale(1, 0, 0);
            PlaybackRotationDegrees = 0;
            PlaybackFraming = null;
            PlaybackStartdTimeCut = PlaybackEndTimeCut = TimeSpan.Zero;
            // These setters also push the defaults to an engine if one is still present.
            SetAudioPlaybackRanges(null);
            ClipVolume = 1;
            IsTimelineSeek = false;
            InvalidateVisual();
        }

        /// <summary>Runs the frame processor again on the picture on screen.</summary>
        public void RefreshVideoFrame() => ViewModel.RefreshVideoFrame();

        #endregion

        #region Engine callbacks

        internal void RaiseDataFrameRenderedEvent() => DataFrameRendered?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Posted, so AudioDeviceStopped handlers always run on the UI thread, whichever thread
        /// reports the stop.
        /// </summary>
        internal void RaiseAudioDeviceStopped() => Post(() => AudioDeviceStopped?.Invoke(this, EventArgs.Empty));

        /// <summary>Runs the opening handlers on the UI thread and waits for them.</summary>
        internal void RaiseMediaOpening(MediaOptions options, MediaInfo info)
        {
            // The first video stream is chosen. VideoStreamIndex becomes -1 when the media has
            // none.
            var video = info.Streams.Values.FirstOrDefault(s => s.CodecType == AVMediaType.AVMEDIA_TYPE_VIDEO);
            void Raise()
            {
                VideoStreamIndex = video?.StreamIndex ?? -1;
                MediaOpening?.Invoke(this, new MediaOpeningEventArgs(options, info));
            }
            // Invoke blocks the calling thread until the handlers return, so options they change
            // are in place before this method returns. On the UI thread the handlers run directly.
            if (Dispatcher.UIThread.CheckAccess())
                Raise();
            else
                Dispatcher.UIThread.Invoke(Raise);
        }

        /// <summary>The picture filter for the rotation and framing, or null when there is none.</summary>
        internal string BuildVideoFilter(MediaInfo info)
        {
            // The value is normalized again because the public setter of PlaybackRotationDegrees
            // accepts any number.
            var rotation = VideoOrientation.Normalize(PlaybackRotationDegrees);
            var framing = PlaybackFraming;
            // Without framing only rotation matters. No rotation gives null; otherwise the
            // rotation is built on FFmpeg's pass-through filter named null.
            if (framing == null || framing == VideoFraming.Default)
                return rotation == 0 ? null : VideoOrientation.ApplyBeforeResize("null", rotation);
            var video = info?.Streams.Values.FirstOrDefault(s => s.CodecType == AVMediaType.AVMEDIA_TYPE_VIDEO);
            if (video == null)
                return null;
            // At 90 or 270 degrees width and height swap, so a 1920 x 1080 stream is framed as
            // 1080 x 1920.
            var (width, height) = rotation % 180 == 0 ? (video.PixelWidth, video.PixelHeight) : (video.PixelHeight, video.PixelWidth);
            var (canvasWidth, canvasHeight) = framing.Canvas(width, height);
            return framing.Filter(canvasWidth, canvasHeight, rotation);
        }

        internal void PostOpenedInfo(bool raiseOpened)
        {
            // The values are read on the calling thread. The posted part applies them only if this
            // engine is still current.
            var current = engine;
            var streamSize = current?.Container?.StreamSize ?? -1;
            // Seeking needs a seekable container and a positive duration, so a source reporting
            // zero duration is never seekable.
            var seekable = current?.Container != null && current.Container.IsSeekable && current.MediaInfo.Duration > TimeSpan.Zero;
            Post(() =>
            {
                if (current != engine)
                    return;
                MediaStreamSize = streamSize;
                SetAndRaise(IsOpenProperty, ref isOpen, true);
                SetAndRaise(IsSeekableProperty, ref isSeekable, seekable);
                // CanPause mirrors isOpen and has no field of its own, so its change from false to
                // true is raised by hand.
                RaisePropertyChanged(CanPauseProperty, false, true);
                SetState(current.State.MediaState);
                InvalidateMeasure();
                // When raiseOpened is false, the properties are refreshed without raising
                // MediaOpened.
                if (raiseOpened)
                    MediaOpened?.Invoke(this, new MediaOpenedEventArgs(current.MediaInfo));
            });
        }

        internal void PostFailed(Exception error) => Post(() => MediaFailed?.Invoke(this, new MediaFailedEventArgs(error)));

        internal void PostClosed()
        {
            var closing = engine;
            Post(() =>
            {
                // Unlike the other callbacks, this one also runs when the field is already null,
                // because Close may clear it before the posted work runs. It is skipped only when
                // a newer engine is open.
                if (closing != engine && engine != null)
                    return;
                var wasOpen = isOpen;
                SetAndRaise(IsOpenProperty, ref isOpen, false);
                SetAndRaise(IsSeekableProperty, ref isSeekable, false);
                SetAndRaise(HasMediaEndedProperty, ref hasMediaEnded, false);
                // CanPause is raised only if the player was open, pairing with the earlier change
                // to true.
                if (wasOpen)
                    RaisePropertyChanged(CanPauseProperty, true, false);
                SetState(MediaPlaybackState.Close);
                MediaClosed?.Invoke(this, EventArgs.Empty);
            });
        }

        internal void PostState(MediaPlaybackState state)
        {
            var current = engine;
            Post(() =>
            {
                if (current != engine)
                    return;
                // HasMediaEnded is read again from the engine with every state, so leaving the end
                // clears it.
                SetAndRaise(HasMediaEndedProperty, ref hasMediaEnded, current.State.HasMediaEnded);
                SetState(state);
            });
        }

        internal void PostEnded()
        {
            var current = engine;
            Post(() =>
            {
                if (current != engine)
                    return;
                SetAndRaise(HasMediaEndedProperty, ref hasMediaEnded, true);
                MediaEnded?.Invoke(this, EventArgs.Empty);
            });
        }

        internal void PostSeeking(bool started)
        {
            var current = engine;
            Post(() =>
            {
                if (current != engine)
                    return;
                isSeeking = started;
                // A seek can move away from the end, so HasMediaEnded is read again when the seek
                // finishes.
                if (!started)
                    SetAndRaise(HasMediaEndedProperty, ref hasMediaEnded, current.State.HasMediaEnded);
                (started ? SeekingStarted : SeekingEnded)?.Invoke(this, EventArgs.Empty);
            });
        }

        internal void PostPosition(TimeSpan oldPosition, TimeSpan newPosition)
        {
            var current = engine;
            Post(() =>
            {
                if (current != engine)
                    return;
                var old = position;
                // The field is written directly rather than through Position, so an engine report
                // never starts a seek.
                position = newPosition;
                RaisePropertyChanged(PositionProperty, old, newPosition);
                PositionChanged?.Invoke(this, new PositionChangedEventArgs(current.State, oldPosition, newPosition));
            });
        }

        private void SetState(MediaPlaybackState state)
        {
            var old = mediaState;
            // MediaStateChanged fires only on a real change.
            if (old == state)
                return;
            SetAndRaise(MediaStateProperty, ref mediaState, state);
            MediaStateChanged?.Invoke(this, new MediaStateChangedEventArgs(old, state));
        }

        private void SetChanging(bool value) => SetAndRaise(IsChangingProperty, ref isChanging, value);

        /// <summary>
        /// Every callback is posted at Default priority, the same priority Settle waits on.
        /// </summary>
        private static void Post(Action action) => Dispatcher.UIThread.Post(action, DispatcherPriority.Default);

        /// <summary>
        /// Completes after the command and after the state and events it posted to the UI thread
        /// have been applied, so a caller sees them once its await returns.
        /// </summary>
        private static async Task<bool> Settle(Task<bool> command)
        {
            // No engine means a null command, which gives false.
            if (command == null)
                return false;
            var result = await command;
            // An empty call at the same priority queues behind everything the engine posted before
            // its command completed. Awaiting it lets that work run first.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Default);
            return result;
        }

        #endregion

        #region Drawing

        private void OnViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a new bitmap needs a redraw; other view-model changes are ignored.
            if (e.PropertyName == nameof(MediaElementViewModel.BitmapImage))
                InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var natural = new Size(NaturalVideoWidth, NaturalVideoHeight);
            // Without a video size the control asks for no space.
            if (natural.Width <= 0 || natural.Height <= 0)
                return default;
            // The aspect ratio is kept: 1920 x 1080 in 960 x 1000 scales by min(0.5, 0.93) = 0.5
            // to 960 x 540. If both available dimensions are infinite, the scale is infinite and
            // the natural size is used.
            var scale = Math.Min(availableSize.Width / natural.Width, availableSize.Height / natural.Height);
            return double.IsFinite(scale) ? natural * scale : natural;
        }

        public override void Render(DrawingContext context)
        {
            var bitmap = ViewModel.BitmapImage;
            if (bitmap == null)
                return;
            var source = new Rect(bitmap.Size);
            var scale = Math.Min(Bounds.Width / source.Width, Bounds.Height / source.Height);
            // The negated test stops on zero and also on NaN, which 0 / 0 gives.
            if (!(scale > 0))
                return;
            var size = source.Size * scale;
            // The picture is centred. A 1920 x 1080 bitmap in 1000 x 1000 bounds scales to 1000 x
            // 562.5 and starts 218.75 down.
            var target = new Rect(new Point((Bounds.Width - size.Width) / 2, (Bounds.Height - size.Height) / 2), size);
            context.DrawImage(bitmap, source, target);
        }

        #endregion
    }
}
