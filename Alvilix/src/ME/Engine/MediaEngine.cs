/*
 * Plays one media with all commands and all decode and render work on a single background worker
 * thread. Callers queue commands through CommandManager, and the shared AutoResetEvent wakes the
 * worker. The worker runs queued commands first. Only when the queue is empty does it fill the
 * block buffers from the container, tick the clock to show video and feed audio, and build a cut
 * on a second container. TimingController is the clock every step reads, and MediaEngineState
 * holds the flags shared with the element and the renderers. Open must come first because it
 * starts the worker. A failed open, a close or a playback error ends the worker, and every command
 * still queued then completes with false.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Alvilix.ME.Common;
using Alvilix.ME.Container;
using Alvilix.ME.Diagnostics;
using Alvilix.ME.Rendering;

namespace Alvilix.ME.Engine
{
    /// <summary>
    /// Plays one opened media: a worker thread reads and decodes ahead of a clock, hands the
    /// picture the clock reached to the video renderer and feeds the audio renderer.
    /// </summary>
    public sealed class MediaEngine : IDisposable
    {
        /// <summary>
        /// Capacity of each MediaBlockBuffer: up to 12 pictures and 240 audio blocks. NeedsData
        /// stops asking for reads once a buffer is full and its oldest block has not yet ended.
        /// </summary>
        private const int VideoBlockCount = 12;
        private const int AudioBlockCount = 240;
        /// <summary>
        /// Audio counts as starving when less than 150 ms of buffered audio lies past the clock.
        /// That forces a read even when the video buffer needs nothing.
        /// </summary>
        private static readonly TimeSpan AudioReadAhead = TimeSpan.FromMilliseconds(150);
        /// <summary>
        /// Position notices to Parent are limited to one per 15 ms unless forced.
        /// </summary>
        private static readonly TimeSpan PositionNoticeInterval = TimeSpan.FromMilliseconds(15);

        /// <summary>
        /// Only stream types the container has get an entry, so ContainsKey also answers whether
        /// that stream exists. Entries are rebuilt by CreateRenderers and emptied by ReleaseMedia.
        /// </summary>
        private readonly Dictionary<MediaType, MediaBlockBuffer> blocks = new();
        /// <summary>
        /// Shared with CommandManager. Enqueue and SetPlaybackCutLookahead set it, which ends the
        /// worker's timed wait in Run early.
        /// </summary>
        private readonly AutoResetEvent wake = new(false);
        /// <summary>
        /// Restarted each time a position notice is actually posted, so its elapsed time is the
        /// time since the last notice.
        /// </summary>
        private readonly Stopwatch noticeWatch = Stopwatch.StartNew();
        private Thread worker;
        private MediaContainer container;
        private Func<MediaContainer> containerFactory;
        private Func<MediaContainer> cutContainerFactory;
        private VideoRendererBase videoRenderer;
        private AudioRenderer audioRenderer;
        /// <summary>
        /// Background build of a cut on the second container. PrepareCut polls it on the worker and
        /// it is null while nothing is in flight.
        /// </summary>
        private Task<CutPreparation> preparing;
        /// <summary>
        /// A lookahead value whose preparation failed. PrepareCut does not start another build
        /// while the lookahead still equals it.
        /// </summary>
        private TimeSpan? failedCutTarget;
        /// <summary>
        /// StartTime of the last picture handed to the renderer. MinValue matches no block, so
        /// after a reset the next RenderVideo always renders.
        /// </summary>
        private TimeSpan lastRenderedStart = TimeSpan.MinValue;
        /// <summary>
        /// MinValue until the first notice, so the first PostPosition reports the same old and new
        /// position.
        /// </summary>
        private TimeSpan lastNoticedPosition = TimeSpan.MinValue;
        /// <summary>
        /// Guards cutLookahead, the one field written from outside the worker without going through
        /// the command queue.
        /// </summary>
        private readonly object cutLock = new();
        private TimeSpan? cutLookahead;
        /// <summary>
        /// A finished cut whose target matched the lookahead. The engine owns it and disposes it
        /// when it is replaced, cleared, swapped in or released with the media.
        /// </summary>
        private CutPreparation preparedCut;
        /// <summary>
        /// Written only on the worker by OpenMedia and CloseMedia. After each command, Run ends the
        /// worker when this is false.
        /// </summary>
        private bool isOpen;

        /// <summary>
        /// State is built before Timing because the clock reads the speed ratio from it. Commands
        /// share the worker's wake event.
        /// </summary>
        internal MediaEngine(MediaElement parent)
        {
            Parent = parent;
            State = new MediaEngineState(this);
            Timing = new TimingController(State);
            Commands = new CommandManager(wake);
        }

        public MediaElement Parent { get; }
        public MediaEngineState State { get; }
        public TimingController Timing { get; }
        public CommandManager Commands { get; }
        /// <summary>
        /// Set in Tick while the clock runs: true when more data remains but no buffered picture
        /// reaches past the clock.
        /// </summary>
        public bool IsSyncBuffering { get; private set; }
        public IReadOnlyDictionary<MediaType, MediaBlockBuffer> Blocks => blocks;
        public MediaInfo MediaInfo => container?.MediaInfo;
        internal MediaContainer Container => container;
        internal bool IsWorkerRunning => worker?.IsAlive == true;

        #region Commands

        /// <summary>Starts the worker and opens the media on it.</summary>
        /// <param name="factory">Opens the source for playing.</param>
        /// <param name="cutFactory">Opens the source a second time for cut preparation; null when it can't be.</param>
        internal Task<bool> Open(Func<MediaContainer> factory, Func<MediaContainer> cutFactory)
        {
            // The factories are kept so that Reopen and the filter fallback can open fresh
            // containers and PrepareCut can open a second one.
            containerFactory = factory;
            cutContainerFactory = cutFactory;
            // Queued before the thread starts, so OpenMedia is the first command the worker runs.
            // The returned task completes with its result.
            var task = Commands.Enqueue(OpenMedia);
            // A background thread, so it does not keep the process alive.
            worker = new Thread(Run) { IsBackground = true, Name = "Alvilix media engine" };
            worker.Start();
            return task;
        }

        /// <summary>
        /// After the end, or with the clock at or past EndTime, Play rewinds to PlaybackStart
        /// first, so playing again restarts the range. SeekTo runs while the clock is paused, so it
        /// does not start the clock itself.
        /// </summary>
        internal Task<bool> Play() => Commands.Enqueue(() =>
        {
            if (!isOpen)
                return false;
            if (State.HasMediaEnded || Timing.Position >= EndTime)
                SeekTo(PlaybackStart, false);
            State.HasMediaEnded = false;
            Timing.Play();
            State.MediaState = MediaPlaybackState.Play;
            Parent.PostState(MediaPlaybackState.Play);
            return true;
        });

        /// <summary>
        /// The audio renderer is reset so queued audio stops with the clock. The forced notice
        /// reports the exact pause position even if one was posted less than 15 ms ago.
        /// </summary>
        internal Task<bool> Pause() => Commands.Enqueue(() =>
        {
            if (!isOpen)
                return false;
            Timing.Pause();
            audioRenderer?.Reset();
            State.MediaState = MediaPlaybackState.Pause;
            Parent.PostState(MediaPlaybackState.Pause);
            NoticePosition(true);
            return true;
        });

        /// <summary>
        /// Pauses and rewinds to PlaybackStart. Only the reported state differs from a pause there.
        /// </summary>
        internal Task<bool> Stop() => Commands.Enqueue(() =>
        {
            if (!isOpen)
                return false;
            Timing.Pause();
            SeekTo(PlaybackStart, false);
            State.MediaState = MediaPlaybackState.Stop;
            Parent.PostState(MediaPlaybackState.Stop);
            return true;
        });

        /// <summary>Seeks; a seek superseded by a newer one before it ran completes with false.</summary>
        internal Task<bool> Seek(TimeSpan target) => Commands.EnqueueSeek(() => isOpen && SeekTo(target, true));

        /// <summary>
        /// Runs as an ordinary command, not through EnqueueSeek, so a newer Seek does not cancel
        /// it. It completes with false, without seeking, when no matching cut is prepared.
        /// </summary>
        internal Task<bool> SeekPlaybackCut(TimeSpan target) => Commands.Enqueue(() => isOpen && JumpToPreparedCut(target));

        /// <summary>
        /// Callable from any thread. Null drops any prepared cut on the next PrepareCut pass.
        /// Setting the event starts that pass without waiting out the worker's sleep.
        /// </summary>
        internal void SetPlaybackCutLookahead(TimeSpan? target)
        {
            lock (cutLock) cutLookahead = target;
            wake.Set();
        }

        /// <summary>Reopens the media at the current position with a new picture filter and scale.</summary>
        internal Task<bool> Reopen(Action<MediaOptions> configure) => Commands.Enqueue(() =>
        {
            if (!isOpen)
                return false;
            // Position and running state are captured, and the clock is paused, so the clock does
            // not move while the new container opens.
            var position = Timing.Position;
            var wasPlaying = Timing.IsRunning;
            Timing.Pause();
            // The current options are copied first and configure is applied on top, so the new
            // container differs only in what configure changes.
            var options = container.MediaOptions;
            MediaContainer next = null;
            try
            {
                // On any failure the playing container is untouched, only the new one is disposed,
                // and a running clock resumes.
                next = containerFactory();
                next.Initialize();
                CopyOptions(options, next.MediaOptions);
                configure(next.MediaOptions);
                next.VideoScaleRate = Parent.ScaleRate;
                next.Open();
                // A filter that fails validation here throws into the catch, so Reopen rejects it
                // rather than dropping the filter as OpenMedia does.
                next.Components.Video?.ValidateFilter();
            }
            catch (Exception error)
            {
                Logging.LogError(this, Aspects.EngineCommand, "Reopening the media failed.", error);
                next?.Dispose();
                if (wasPlaying)
                    Timing.Play();
                return false;
            }
            // Renderers, buffers and the old container go, but a prepared cut and any build in
            // flight are kept.
            ReleaseMedia(false);
            container = next;
            CreateRenderers();
            // SeekTo sees a paused clock, so the clock is restarted below only if it ran before.
            SeekTo(position, false);
            Parent.PostOpenedInfo(false);
            if (wasPlaying)
                Timing.Play();
            return true;
        });

        /// <summary>
        /// Once the worker has stopped, a queued command would only complete with false, so this
        /// reports true at once.
        /// </summary>
        internal Task<bool> Close() => Commands.IsStopped ? Task.FromResult(true) : Commands.Enqueue(() =>
        {
            CloseMedia();
            return true;
        });

        #endregion

        #region Worker

        private void Run()
        {
            while (true)
            {
                // Takes one command per pass and skips playback work while any remain, so a burst
                // of commands all runs before the next render.
                var command = Commands.Next();
                if (command != null)
                {
                    // Execute catches a command's exceptions itself. A failing command ends the
                    // worker only if isOpen is false afterwards.
                    command.Execute();
                    if (!isOpen)
                    {
                        // A failed open or a close ends this worker; what is still queued fails.
                        Commands.Stop();
                        return;
                    }
                    continue;
                }
                // Any exception from playback work is fatal: it is reported, the media is closed
                // and the worker ends.
                try
                {
                    Fill();
                    Tick();
                    PrepareCut();
                }
                catch (Exception error)
                {
                    Logging.LogError(this, Aspects.EngineCommand, "Playback failed.", error);
                    Parent.PostFailed(error);
                    CloseMedia();
                    Commands.Stop();
                    return;
                }
                // Sleeps 4 ms while the clock runs and 20 ms while paused. A new command or
                // lookahead sets the event and ends the wait at once.
                wake.WaitOne(Timing.IsRunning ? 4 : 20);
            }
        }

        private bool OpenMedia()
        {
            try
            {
                // Initialize comes before RaiseMediaOpening so handlers see the info and can
                // change options before Open applies them.
                container = containerFactory();
                container.Initialize();
                Parent.RaiseMediaOpening(container.MediaOptions, container.MediaInfo);
                var options = container.MediaOptions;
                // A filter is built by Parent only when the handlers left none set.
                options.VideoFilter ??= Parent.BuildVideoFilter(container.MediaInfo);
                container.VideoScaleRate = Parent.ScaleRate;
                container.Open();
                try
                {
                    // Only a MediaContainerException from filter validation is caught here. Every
                    // other failure goes to the outer catch.
                    container.Components.Video?.ValidateFilter();
                }
                catch (MediaContainerException error)
                {
                    // A framing this FFmpeg can't build shows the picture unframed instead of failing.
                    Logging.LogError(this, Aspects.Container, "The video filter was dropped.", error);
                    // A fresh container gets the same options with the filter cleared. If its Open
                    // throws, the outer catch releases it.
                    var unfiltered = containerFactory();
                    unfiltered.Initialize();
                    CopyOptions(options, unfiltered.MediaOptions);
                    unfiltered.MediaOptions.VideoFilter = null;
                    unfiltered.VideoScaleRate = Parent.ScaleRate;
                    container.Dispose();
                    container = unfiltered;
                    container.Open();
                }
                CreateRenderers();
                // Set only after the renderers exist. From here on, Run keeps the worker alive
                // after this command.
                isOpen = true;
                State.IsOpen = true;
                State.MediaState = MediaPlaybackState.Stop;
                // The first seek decodes and shows the first picture while stopped. It also sets
                // the clock to PlaybackStart.
                SeekTo(PlaybackStart, false);
                audioRenderer?.Prepare();
                Parent.PostOpenedInfo(true);
                return true;
            }
            catch (Exception error)
            {
                Logging.LogError(this, Aspects.EngineCommand, "Opening the media failed.", error);
                // Releases whatever container was created, including the unfiltered one. With
                // isOpen false, Run then ends the worker.
                ReleaseMedia(true);
                isOpen = false;
                State.IsOpen = false;
                // Hardware decoders that can't start aren't a media failure: the caller retries
                // in software.
                if (error is not HardwareDecoderException)
                    Parent.PostFailed(error);
                return false;
            }
        }

        /// <summary>
        /// Only these six settings carry over to a new container. Anything else set on the old
        /// options stays behind.
        /// </summary>
        private static void CopyOptions(MediaOptions from, MediaOptions to)
        {
            to.IsAudioDisabled = from.IsAudioDisabled;
            to.IsVideoDisabled = from.IsVideoDisabled;
            to.IsSubtitleDisabled = from.IsSubtitleDisabled;
            to.VideoHardwareDevice = from.VideoHardwareDevice;
            to.VideoHardwareCandidates = from.VideoHardwareCandidates;
            to.VideoFilter = from.VideoFilter;
        }

        /// <summary>
        /// Buffers and renderers are built only for streams the container has. Callers release the
        /// old ones before this runs.
        /// </summary>
        private void CreateRenderers()
        {
            blocks.Clear();
            State.HasVideo = container.Components.Video != null;
            State.HasAudio = container.Components.Audio != null;
            if (container.Components.Video != null)
            {
                blocks[MediaType.Video] = new MediaBlockBuffer(VideoBlockCount, MediaType.Video);
                videoRenderer = new VideoRenderer(this);
            }
            if (container.Components.Audio != null)
            {
                blocks[MediaType.Audio] = new MediaBlockBuffer(AudioBlockCount, MediaType.Audio);
                audioRenderer = new AudioRenderer(this);
            }
        }

        private void CloseMedia()
        {
            // PostClosed is sent only when media was open, so closing a never-opened engine posts
            // nothing.
            var wasOpen = isOpen;
            ReleaseMedia(true);
            isOpen = false;
            State.IsOpen = false;
            State.HasVideo = State.HasAudio = false;
            State.NaturalVideoWidth = State.NaturalVideoHeight = 0;
            State.IsPlaying = false;
            State.HasMediaEnded = false;
            State.MediaState = MediaPlaybackState.Close;
            // Leaves the clock paused at zero.
            Timing.Reset();
            if (wasOpen)
                Parent.PostClosed();
        }

        /// <summary>
        /// With includingCut false, as in Reopen, the prepared cut and any build in flight survive.
        /// </summary>
        private void ReleaseMedia(bool includingCut)
        {
            videoRenderer?.OnClose();
            videoRenderer = null;
            audioRenderer?.Dispose();
            audioRenderer = null;
            foreach (var buffer in blocks.Values)
                buffer.Dispose();
            blocks.Clear();
            container?.Dispose();
            container = null;
            lastRenderedStart = TimeSpan.MinValue;
            if (includingCut)
            {
                preparedCut?.Dispose();
                preparedCut = null;
                // The worker stops polling a build once this is null, so a build that finishes
                // later has its cut disposed here. A failed build returns null, and the null check
                // skips it.
                preparing?.ContinueWith(task => task.Result?.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                preparing = null;
            }
        }

        internal TimeSpan PlaybackStart
        {
            get
            {
                // The later of the media start and the start cut. With start 0 and cut 5 s this is
                // 5 s; a zero or negative cut leaves the media start.
                var start = container?.MediaInfo.StartTime ?? TimeSpan.Zero;
                var cut = Parent.PlaybackStartdTimeCut;
                return cut > start ? cut : start;
            }
        }

        internal TimeSpan EndTime
        {
            get
            {
                var info = container?.MediaInfo;
                // Media without a known duration plays until its data ends.
                var end = info == null ? TimeSpan.Zero : info.Duration > TimeSpan.Zero ? info.StartTime + info.Duration : TimeSpan.MaxValue;
                var cut = Parent.PlaybackEndTimeCut;
                // A cut applies only when positive and earlier than the media end. With a 61 s
                // end, a 30 s cut gives 30 s and a 90 s cut gives 61 s.
                return cut > TimeSpan.Zero && cut < end ? cut : end;
            }
        }

        private bool HasVideo => blocks.ContainsKey(MediaType.Video);

        /// <summary>Reads and decodes until the buffers hold what the clock needs next.</summary>
        private void Fill()
        {
            // Each pass is bounded to 40 ms, and it stops when a command is waiting, so commands
            // are never held up by a long decode. The position is read again each loop because the
            // clock keeps moving.
            var budget = Stopwatch.StartNew();
            var position = Timing.Position;
            while (!container.IsFullyDecoded && NeedsData(position) && budget.ElapsedMilliseconds < 40 && !Commands.HasPendingCommands)
            {
                container.Read();
                // With seeking false, Accept never stores a frame here. The variable only
                // satisfies the ref parameter.
                MediaFrame late = null;
                foreach (var frame in container.Decode())
                    Accept(frame, position, container, blocks, ref late, false);
                position = Timing.Position;
            }
        }

        private bool NeedsData(TimeSpan position) => NeedsData(blocks, position);

        private bool NeedsData(IReadOnlyDictionary<MediaType, MediaBlockBuffer> buffers, TimeSpan position)
        {
            // Video wants data when its buffer is not full or its oldest picture has already
            // ended.
            var needsVideo = buffers.TryGetValue(MediaType.Video, out var video) &&
                (!video.IsFull || video[0].EndTime <= position);
            // Audio wants data under the same test, but only while less than 2 s of audio lies
            // ahead of the clock.
            var needsAudio = buffers.TryGetValue(MediaType.Audio, out var audio) &&
                (!audio.IsFull || audio[0].EndTime <= position) &&
                audio.RangeEndTime - position < TimeSpan.FromSeconds(2);
            var audioStarving = needsAudio && (audio.Count == 0 || audio.RangeEndTime - position < AudioReadAhead);
            // When video exists, audio forces a read only when starving. For example, with 1 s of
            // audio buffered and fresh full video, nothing is read. Audio-only media reads
            // whenever audio wants data.
            return needsVideo || audioStarving || (needsAudio && !buffers.ContainsKey(MediaType.Video));
        }

        /// <summary>
        /// Keeps a decoded frame. Frames that ended before the clock are dropped; while seeking, the
        /// latest such picture is held back in <paramref name="late"/> in case nothing later comes.
        /// </summary>
        private static void Accept(MediaFrame frame, TimeSpan position, MediaContainer source,
            IReadOnlyDictionary<MediaType, MediaBlockBuffer> buffers, ref MediaFrame late, bool seeking)
        {
            // A frame of a stream without a buffer is disposed and dropped.
            if (!buffers.TryGetValue(frame.MediaType, out var buffer))
            {
                frame.Dispose();
                return;
            }
            // Outside seeking, a frame that already ended is still kept when its buffer is empty,
            // so something shows after falling behind. While seeking, every ended frame is dropped
            // except video, which is held as the late candidate.
            if (frame.EndTime <= position && (seeking || buffer.Count > 0))
            {
                if (seeking && frame.MediaType == MediaType.Video)
                {
                    late?.Dispose();
                    late = frame;
                }
                else
                    frame.Dispose();
                return;
            }
            // A picture that reaches the position makes the held-back one unnecessary, so that one
            // is disposed.
            if (frame.MediaType == MediaType.Video)
            {
                late?.Dispose();
                late = null;
            }
            buffer.Add(frame, source);
        }

        /// <summary>Hands the picture the clock reached to the renderer, feeds audio and ends playback at the end.</summary>
        private void Tick()
        {
            var position = Timing.Position;
            // The end check runs only while the clock runs, so a paused clock never ends playback.
            if (Timing.IsRunning)
            {
                var end = EndTime;
                // The end of buffered data: the video range, else the audio range, else EndTime.
                var lastFrameEnd = HasVideo ? blocks[MediaType.Video].RangeEndTime
                    : blocks.TryGetValue(MediaType.Audio, out var audio) ? audio.RangeEndTime : end;
                // Ends when the clock passes EndTime, or when decoding is finished and the clock
                // has passed the last buffered frame.
                if (position >= end || (container.IsFullyDecoded && position >= lastFrameEnd))
                {
                    // Clamps to the end. With a 30 s end and the clock at 30.004 s, the clock is
                    // paused at 30 s.
                    position = end < position ? end : position;
                    Timing.Pause(position);
                    audioRenderer?.Reset();
                    State.HasMediaEnded = true;
                    // The last picture is shown before PostEnded.
                    RenderVideo(position);
                    NoticePosition(true);
                    Parent.PostEnded();
                    return;
                }
                IsSyncBuffering = !container.IsFullyDecoded && HasVideo && blocks[MediaType.Video].RangeEndTime <= position;
            }
            // Also runs while paused, so a picture decoded by a seek shows without playing.
            RenderVideo(position);
            audioRenderer?.Update(position);
            NoticePosition(false);
        }

        private void RenderVideo(TimeSpan position)
        {
            // Skipped while the renderer is still inside a rendering cycle. The tick after it
            // finishes tries again.
            if (videoRenderer == null || videoRenderer.IsRenderingCycleActive ||
                !blocks.TryGetValue(MediaType.Video, out var video))
                return;
            // The block is looked up by clock ticks. The same StartTime is not rendered twice, so
            // 4 ms ticks do not repeat one picture.
            var block = video[position.Ticks];
            if (block == null || block.StartTime == lastRenderedStart)
                return;
            lastRenderedStart = block.StartTime;
            State.FramePosition = block.StartTime;
            if (block is VideoBlock picture)
            {
                // The natural size comes from the decoded picture, after any filter and scale.
                State.NaturalVideoWidth = picture.PixelWidth;
                State.NaturalVideoHeight = picture.PixelHeight;
            }
            videoRenderer.Render(block, position);
        }

        private void NoticePosition(bool force)
        {
            // State.Position is updated on every call. Parent is notified only when the position
            // changed and either force is set or 15 ms have passed.
            var position = Timing.Position;
            State.Position = position;
            if (position == lastNoticedPosition || (!force && noticeWatch.Elapsed < PositionNoticeInterval))
                return;
            noticeWatch.Restart();
            var old = lastNoticedPosition == TimeSpan.MinValue ? position : lastNoticedPosition;
            lastNoticedPosition = position;
            Parent.PostPosition(old, position);
        }

        /// <summary>Moves decoding and the clock to the target, showing the picture there.</summary>
        private bool SeekTo(TimeSpan target, bool raiseEvents)
        {
            var start = container.MediaInfo.StartTime;
            var end = EndTime;
            // Clamps the target to the media range. With start 0 and end 60 s, −1 s becomes 0 and
            // 75 s becomes 60 s. The end clamp applies only when the end lies past the start.
            if (target < start) target = start;
            if (end > start && target > end) target = end;
            var wasRunning = Timing.IsRunning;
            // The finally block clears IsSeeking, posts the end of seeking and restarts a running
            // clock even when the seek throws. The exception still reaches the caller.
            State.IsSeeking = true;
            if (raiseEvents)
                Parent.PostSeeking(true);
            try
            {
                // The clock is held at the target so decoding and rendering use one fixed
                // position.
                Timing.Pause(target);
                videoRenderer?.OnSeek();
                audioRenderer?.Reset();
                container.Seek(target);
                // Buffers are emptied after the container seek so no block from before the seek
                // stays.
                foreach (var buffer in blocks.Values)
                    buffer.Clear();
                lastRenderedStart = TimeSpan.MinValue;
                DecodeAt(container, blocks, target);
                State.HasMediaEnded = false;
                RenderVideo(target);
                NoticePosition(true);
                return true;
            }
            finally
            {
                State.IsSeeking = false;
                if (raiseEvents)
                    Parent.PostSeeking(false);
                if (wasRunning)
                    Timing.Play();
            }
        }

        /// <summary>
        /// Decodes from the container's read position until each buffer covers the target; when no
        /// picture reaches it, the last one before it is kept.
        /// </summary>
        private static void DecodeAt(MediaContainer source, IReadOnlyDictionary<MediaType, MediaBlockBuffer> buffers, TimeSpan target)
        {
            // A type without a buffer counts as covered. A buffer covers the target once it is
            // non-empty and its range ends after the target.
            bool Covered(MediaType type) => !buffers.TryGetValue(type, out var buffer) ||
                (buffer.Count > 0 && buffer.RangeEndTime > target);
            MediaFrame late = null;
            try
            {
                // Also stops when the source has no more data, so a target past the last frame
                // does not loop forever.
                while (!source.IsFullyDecoded && !(Covered(MediaType.Video) && Covered(MediaType.Audio)))
                {
                    source.Read();
                    foreach (var frame in source.Decode())
                        Accept(frame, target, source, buffers, ref late, true);
                }
                // The last picture before the target is used only when no picture at or after it
                // arrived, so a seek past the final frame still shows that frame.
                if (late != null && buffers.TryGetValue(MediaType.Video, out var video) && video.Count == 0)
                {
                    video.Add(late, source);
                    late = null;
                }
            }
            finally
            {
                // A held-back picture that was not used is disposed.
                late?.Dispose();
            }
        }

        #endregion

        #region Cut preparation

        /// <summary>
        /// With a lookahead set, decodes the picture at the next cut on a second decoder so a jump
        /// there is a swap instead of a seek.
        /// </summary>
        private void PrepareCut()
        {
            TimeSpan? target;
            // The lookahead is read once under the lock, so every check below uses the same value.
            lock (cutLock) target = cutLookahead;
            if (preparing != null)
            {
                // Only one build runs at a time. Until it finishes, nothing changes.
                if (!preparing.IsCompleted)
                    return;
                var done = preparing.IsCompletedSuccessfully ? preparing.Result : null;
                preparing = null;
                // The result is kept only if the lookahead still equals its target. Otherwise it
                // is disposed and a build for the new target may start below.
                if (done != null && target == done.Target)
                {
                    preparedCut?.Dispose();
                    preparedCut = done;
                }
                else if (done == null)
                {
                    // Records the current lookahead, so the check below stops it from being built
                    // again.
                    failedCutTarget = target;
                    // A cut that can't be prepared isn't tried again; its jump falls back to a seek.
                    return;
                }
                else
                    done.Dispose();
            }
            // With no lookahead, or no factory for a second container, any prepared cut is
            // dropped.
            if (target == null || cutContainerFactory == null)
            {
                preparedCut?.Dispose();
                preparedCut = null;
                return;
            }
            // Nothing to do when this target is already prepared or is recorded as failed.
            if (preparedCut?.Target == target.Value || failedCutTarget == target.Value)
                return;
            // Options, scale and factory are read here on the worker. The background task uses
            // only these and never the engine's container.
            var options = container.MediaOptions;
            var scale = container.VideoScaleRate;
            var factory = cutContainerFactory;
            preparing = Task.Run(() => BuildCut(target.Value, factory, options, scale));
        }

        private CutPreparation BuildCut(TimeSpan target, Func<MediaContainer> factory, MediaOptions options, double scale)
        {
            // Runs on the thread pool and opens the second container like OpenMedia, but without
            // events or filter fallback. It seeks and decodes into the cut's own buffers. On
            // failure it disposes everything and returns null.
            var cut = new CutPreparation(target, factory());
            try
            {
                cut.Container.Initialize();
                CopyOptions(options, cut.Container.MediaOptions);
                cut.Container.VideoScaleRate = scale;
                cut.Container.Open();
                if (cut.Container.Components.Video != null)
                    cut.Blocks[MediaType.Video] = new MediaBlockBuffer(VideoBlockCount, MediaType.Video);
                if (cut.Container.Components.Audio != null)
                    cut.Blocks[MediaType.Audio] = new MediaBlockBuffer(AudioBlockCount, MediaType.Audio);
                cut.Container.Seek(target);
                DecodeAt(cut.Container, cut.Blocks, target);
                return cut;
            }
            catch (Exception error)
            {
                Logging.LogError(this, Aspects.EngineCommand, "Preparing the playback cut failed.", error);
                cut.Dispose();
                return null;
            }
        }

        private bool JumpToPreparedCut(TimeSpan target)
        {
            var cut = preparedCut;
            // Fails with no cut, or with a cut that has neither a video nor an audio buffer.
            // Prepared is null when the cut has no video.
            if (cut == null || !cut.Blocks.TryGetValue(MediaType.Video, out var prepared) && !cut.Blocks.ContainsKey(MediaType.Audio))
                return false;
            // The prepared picture must be the one at the target.
            var tolerance = TimeSpan.FromMilliseconds(1);
            // The prepared target must lie within 1 ms of the requested one.
            if ((cut.Target - target).Duration() > tolerance)
                return false;
            // The picture at the target must start no later than 1 ms after it. For a 10 s target,
            // a picture starting at 10.0005 s passes and one at 10.04 s does not.
            if (prepared != null && (prepared.Count == 0 || prepared[target.Ticks].StartTime > target + tolerance))
                return false;
            var wasRunning = Timing.IsRunning;
            Timing.Pause(target);
            videoRenderer?.OnSeek();
            audioRenderer?.Reset();
            // The prepared decoder becomes the playing one; the old one goes away with the cut.
            (container, cut.Container) = (cut.Container, container);
            // Each engine buffer swaps with the matching prepared buffer. The cut's buffers are
            // then disposed with it.
            foreach (var pair in cut.Blocks)
                if (blocks.TryGetValue(pair.Key, out var buffer))
                    buffer.Swap(pair.Value);
            preparedCut = null;
            // The lookahead is cleared so PrepareCut does not build the same target again.
            lock (cutLock) cutLookahead = null;
            cut.Dispose();
            // Forces the next RenderVideo to show the swapped-in picture.
            lastRenderedStart = TimeSpan.MinValue;
            State.HasMediaEnded = false;
            RenderVideo(target);
            NoticePosition(true);
            if (wasRunning)
                Timing.Play();
            return true;
        }

        /// <summary>
        /// Owns the container and the buffers. Container is settable so JumpToPreparedCut can put
        /// the old playing container in it for disposal.
        /// </summary>
        private sealed class CutPreparation(TimeSpan target, MediaContainer container) : IDisposable
        {
            public TimeSpan Target { get; } = target;
            public MediaContainer Container { get; set; } = container;
            public Dictionary<MediaType, MediaBlockBuffer> Blocks { get; } = new();

            public void Dispose()
            {
                foreach (var buffer in Blocks.Values)
                    buffer.Dispose();
                Container?.Dispose();
            }
        }

        #endregion

        public void Dispose()
        {
            // Only queues Close and returns without waiting for it to run.
            if (IsWorkerRunning)
                Close();
        }
    }

    /// <summary>Playback settings and state shared by the element, the engine and the renderers.</summary>
    public sealed class MediaEngineState : IMediaEngineState
    {
        private readonly MediaEngine engine;
        private double speedRatio = 1;

        internal MediaEngineState(MediaEngine engine) => this.engine = engine;

        public bool IsOpen { get; internal set; }
        public bool IsPlaying { get; internal set; }
        public bool IsSeeking { get; internal set; }
        public bool HasMediaEnded { get; internal set; }
        public MediaPlaybackState MediaState { get; internal set; } = MediaPlaybackState.Close;
        public TimeSpan Position { get; internal set; }
        public TimeSpan FramePosition { get; internal set; }
        public bool HasVideo { get; internal set; }
        public bool HasAudio { get; internal set; }
        /// <summary>The size of the pictures shown, after filtering and scaling.</summary>
        public int NaturalVideoWidth { get; internal set; }
        public int NaturalVideoHeight { get; internal set; }

        public double SpeedRatio
        {
            get => speedRatio;
            internal set
            {
                // Non-finite, zero or negative ratios are ignored.
                if (!double.IsFinite(value) || value <= 0)
                    return;
                // The clock folds elapsed time in at the old ratio first. Two seconds run at ratio
                // 1 then stay 2 s when the ratio becomes 2, and only later time counts double.
                engine.Timing.Rebase();
                speedRatio = value;
            }
        }

        public bool IsMuted { get; internal set; }
        public double Volume { get; internal set; } = 1;
        public double Balance { get; internal set; }
        /// <summary>The gain of the current clip when no audio ranges are set.</summary>
        public double ClipVolume { get; internal set; } = 1;
        /// <summary>Source-time ranges with their gain; outside them audio is silent. Null plays everything.</summary>
        public AudioPlaybackRange[] AudioPlaybackRanges { get; internal set; }
    }

    /// <summary>The playback clock: a stopwatch scaled by the speed ratio.</summary>
    public sealed class TimingController
    {
        private readonly object sync = new();
        private readonly Stopwatch watch = new();
        private readonly MediaEngineState state;
        /// <summary>
        /// The position when the watch was last reset. Position is this plus scaled elapsed time:
        /// an offset of 5 s, 3 s elapsed and speed 1.5 give 9.5 s.
        /// </summary>
        private TimeSpan offset;

        internal TimingController(MediaEngineState state) => this.state = state;

        public bool IsRunning { get { lock (sync) return watch.IsRunning; } }

        public TimeSpan Position
        {
            get { lock (sync) return offset + TimeSpan.FromTicks((long)(watch.Elapsed.Ticks * state.SpeedRatio)); }
        }

        /// <summary>
        /// The media type is ignored; every stream follows one clock.
        /// </summary>
        public TimeSpan GetPosition(MediaType mediaType) => Position;

        public bool GetIsRunning(MediaType mediaType) => IsRunning;

        internal void Play()
        {
            lock (sync)
            {
                // Starting an already running Stopwatch does nothing, so a repeated Play keeps the
                // position.
                watch.Start();
                state.IsPlaying = true;
            }
        }

        internal void Pause() => Pause(Position);

        /// <summary>
        /// Also used to move the clock: it sets the position and leaves the watch stopped at zero.
        /// </summary>
        internal void Pause(TimeSpan position)
        {
            lock (sync)
            {
                watch.Reset();
                offset = position;
                state.IsPlaying = false;
            }
        }

        /// <summary>Folds the elapsed time into the offset, before the speed changes.</summary>
        internal void Rebase()
        {
            lock (sync)
            {
                var running = watch.IsRunning;
                offset = Position;
                watch.Reset();
                if (running)
                    watch.Start();
            }
        }

        /// <summary>
        /// Leaves the clock paused at zero.
        /// </summary>
        internal void Reset() => Pause(TimeSpan.Zero);
    }

    /// <summary>Commands run one at a time on the engine's worker thread.</summary>
    public sealed class CommandManager
    {
        private readonly ConcurrentQueue<Command> queue = new();
        private readonly AutoResetEvent wake;
        /// <summary>
        /// Counts EnqueueSeek calls; each seek command remembers the value current when it was
        /// queued.
        /// </summary>
        private int seekGeneration;
        /// <summary>
        /// Counts commands currently in Execute, so HasPendingCommands stays true while one runs.
        /// </summary>
        private int executing;
        private bool stopped;

        internal CommandManager(AutoResetEvent wake) => this.wake = wake;

        public bool HasPendingCommands => !queue.IsEmpty || Volatile.Read(ref executing) != 0;

        /// <summary>True once the worker has ended; later commands fail at once.</summary>
        public bool IsStopped => Volatile.Read(ref stopped);

        internal Task<bool> Enqueue(Func<bool> action)
        {
            var command = new Command(action, this);
            // The command is queued before the stopped check. A command queued while Stop runs is
            // failed by whichever FailPending dequeues it.
            queue.Enqueue(command);
            wake.Set();
            if (IsStopped)
                FailPending();
            return command.Completion.Task;
        }

        internal void Stop()
        {
            // The flag is set before draining, so any later Enqueue drains its own command.
            Volatile.Write(ref stopped, true);
            FailPending();
        }

        /// <summary>Only the latest queued seek runs; earlier ones complete with false.</summary>
        internal Task<bool> EnqueueSeek(Func<bool> action)
        {
            var generation = Interlocked.Increment(ref seekGeneration);
            // When a seek runs, it compares its number to the latest. With seeks 1, 2 and 3
            // queued, 1 and 2 complete with false and only 3 seeks.
            return Enqueue(() => generation == Volatile.Read(ref seekGeneration) && action());
        }

        /// <summary>
        /// Returns null when the queue is empty, which tells Run to do playback work.
        /// </summary>
        internal Command Next() => queue.TryDequeue(out var command) ? command : null;

        internal void FailPending()
        {
            while (queue.TryDequeue(out var command))
                command.Completion.TrySetResult(false);
        }

        internal sealed class Command(Func<bool> action, CommandManager owner)
        {
            /// <summary>
            /// Continuations run asynchronously, so code awaiting a command does not resume inline
            /// on the worker thread.
            /// </summary>
            public TaskCompletionSource<bool> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public void Execute()
            {
                Interlocked.Increment(ref owner.executing);
                try
                {
                    // An exception is logged and turns into a false result rather than leaving the
                    // task faulted.
                    Completion.TrySetResult(action());
                }
                catch (Exception error)
                {
                    Logging.LogError(owner, Aspects.EngineCommand, "Media command failed.", error);
                    Completion.TrySetResult(false);
                }
                finally
                {
                    Interlocked.Decrement(ref owner.executing);
                }
            }
        }
    }
}
