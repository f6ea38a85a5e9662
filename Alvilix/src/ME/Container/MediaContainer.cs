/*
 * Opens one media input, either a path or URL handed to FFmpeg or an IMediaInputStream read
 * through callbacks, and turns it into converted pictures and sound. Initialize opens the input
 * and probes its streams, Open picks one video and one audio stream and builds a decoder for each,
 * then callers loop Read to queue demuxed packets and Decode to pull frames out of the decoders.
 * Convert hands each frame to its component, which scales it to BGRA or resamples it. Seek, Read,
 * Decode and Close share one lock because they all touch the format context and the packet queues.
 * Close frees everything, and a later Initialize can open the input again.
 */
using System.Runtime.InteropServices;
using Alvilix.ME.Common;
using FFmpeg.AutoGen;

namespace Alvilix.ME.Container
{
    /// <summary>
    /// One opened media source: reads packets, decodes them into <see cref="MediaFrame"/>s and
    /// converts those into BGRA pictures and 48 kHz 16-bit stereo audio.
    /// </summary>
    public sealed unsafe class MediaContainer : IDisposable
    {
        /// <summary>AV_CODEC_HW_CONFIG_METHOD_HW_DEVICE_CTX (libavcodec/codec.h).</summary>
        internal const int HardwareDeviceMethod = 0x01;
        /// <summary>
        /// Null when the container was built from a source string; then FFmpeg opens MediaSource
        /// itself.
        /// </summary>
        private readonly IMediaInputStream inputStream;
        private readonly object readLock = new();
        /// <summary>
        /// Null until Initialize succeeds and again after Close, which is what lets Initialize run
        /// a second time.
        /// </summary>
        private AVFormatContext* input;
        private AVIOContext* customInput;
        /// <summary>
        /// The callback delegates live in fields so the garbage collector keeps them alive while
        /// FFmpeg holds their native function pointers.
        /// </summary>
        private avio_alloc_context_read_packet readCallback;
        private avio_alloc_context_seek seekCallback;
        /// <summary>
        /// One packet reused by every Read; its data is cloned into a component queue and then
        /// unreferenced.
        /// </summary>
        private AVPacket* packet;
        private bool isDisposed;

        public MediaContainer(string mediaSource)
        {
            // Opening is deferred to Initialize; the constructor only records the source.
            MediaSource = mediaSource;
        }

        public MediaContainer(IMediaInputStream inputStream)
        {
            this.inputStream = inputStream;
            // MediaSource may be null here, in which case error messages show an empty name.
            MediaSource = inputStream.StreamUri?.ToString();
        }

        public string MediaSource { get; }
        public MediaOptions MediaOptions { get; private set; }
        public MediaInfo MediaInfo { get; private set; }
        public MediaComponentSet Components { get; } = new();
        public bool IsAtEndOfStream { get; private set; }
        public bool IsOpen { get; private set; }
        /// <summary>The size in bytes of the input, or -1 when unknown.</summary>
        public long StreamSize => input == null || input->pb == null ? -1 : ffmpeg.avio_size(input->pb);
        /// <summary>
        /// For a custom stream this reflects the flag that Initialize set from the stream's
        /// CanSeek.
        /// </summary>
        public bool IsSeekable => input != null && input->pb != null && (input->pb->seekable & ffmpeg.AVIO_SEEKABLE_NORMAL) != 0;

        /// <summary>Picture size factor applied when converting video (1 keeps the decoded size).</summary>
        internal double VideoScaleRate { get; set; } = 1;

        /// <summary>
        /// Opens the input and reads its stream information into <see cref="MediaInfo"/>; the decoders
        /// are opened by <see cref="Open"/>.
        /// </summary>
        public void Initialize()
        {
            // A second call is a no-op while an input is open, so Open can always call Initialize
            // first.
            if (input != null)
                return;
            if (!Library.IsInitialized)
                Library.LoadFFmpeg();
            MediaOptions = new MediaOptions();
            AVFormatContext* context = ffmpeg.avformat_alloc_context();
            var url = MediaSource;
            if (inputStream != null)
            {
                // A stream opened before (a reopen) is read again from its start.
                if (inputStream.CanSeek)
                    inputStream.Seek(null, 0, 0);
                var config = new ContainerConfiguration();
                inputStream.OnInitializing?.Invoke(null, config);
                // The read buffer is at least 4096 bytes even when the stream asks for less or
                // reports zero.
                var bufferLength = Math.Max(4096, inputStream.ReadBufferLength);
                // The buffer passes to the AVIO context and is freed through FreeCustomInput, not
                // here.
                var buffer = (byte*)ffmpeg.av_malloc((ulong)bufferLength);
                readCallback = (opaque, target, length) =>
                {
                    var read = inputStream.Read(opaque, target, length);
                    // FFmpeg expects end of data as AVERROR_EOF rather than zero; negative values
                    // from Read pass through as errors.
                    return read == 0 ? ffmpeg.AVERROR_EOF : read;
                };
                // With no seek callback FFmpeg can only read forward; the seekable flag set below
                // says the same.
                seekCallback = inputStream.CanSeek ? (opaque, offset, whence) => inputStream.Seek(opaque, offset, whence) : null;
                // The write flag is 0 and no opaque pointer is given, so the callbacks only read
                // and always receive a null opaque.
                customInput = ffmpeg.avio_alloc_context(buffer, bufferLength, 0, null, readCallback, null, seekCallback);
                customInput->seekable = inputStream.CanSeek ? ffmpeg.AVIO_SEEKABLE_NORMAL : 0;
                context->pb = customInput;
                // The custom I/O flag tells avformat_close_input not to free pb, which is why
                // FreeCustomInput frees it separately.
                context->flags |= ffmpeg.AVFMT_FLAG_CUSTOM_IO;
                url = null;
            }

            // On failure avformat_open_input frees the format context itself, so only the custom
            // I/O context is left to release.
            var result = ffmpeg.avformat_open_input(&context, url, null, null);
            if (result < 0)
            {
                FreeCustomInput();
                throw new MediaContainerException($"Could not open '{MediaSource}': {ErrorText(result)}");
            }
            input = context;
            // The stream is told about the detected input format after the header is read but
            // before stream probing.
            inputStream?.OnInitialized?.Invoke(input->iformat, input);
            result = ffmpeg.avformat_find_stream_info(input, null);
            if (result < 0)
                throw new MediaContainerException($"Could not read the streams of '{MediaSource}': {ErrorText(result)}");
            // Stream probing must finish first, because codec parameters and durations are filled
            // in by avformat_find_stream_info.
            MediaInfo = ReadMediaInfo();
        }

        /// <summary>Opens the decoders of the best video and audio streams the options leave enabled.</summary>
        public void Open()
        {
            Initialize();
            if (IsOpen)
                return;
            // The packet is allocated only once the input is open; Read uses it and Close frees
            // it.
            packet = ffmpeg.av_packet_alloc();
            if (!MediaOptions.IsVideoDisabled)
            {
                var index = ffmpeg.av_find_best_stream(input, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
                // A video stream that is only an attached picture, such as cover art, is skipped,
                // so such a file opens with audio only.
                if (index >= 0 && (input->streams[index]->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) == 0)
                    Components.Video = new VideoComponent(this, input->streams[index], MediaOptions);
            }
            if (!MediaOptions.IsAudioDisabled)
            {
                // Passing the chosen video stream as the related stream makes FFmpeg prefer an
                // audio stream from the same program.
                var index = ffmpeg.av_find_best_stream(input, AVMediaType.AVMEDIA_TYPE_AUDIO, -1,
                    Components.Video?.StreamIndex ?? -1, null, 0);
                if (index >= 0)
                    Components.Audio = new AudioComponent(this, input->streams[index]);
            }
            // Neither stream opened means there is nothing to play or to seek by.
            if (Components.Seekable == null)
                throw new MediaContainerException($"'{MediaSource}' has no audio or video stream to play.");
            // Every stream that no component decodes is marked discard-all so the demuxer drops
            // its packets instead of returning them.
            for (var i = 0; i < input->nb_streams; i++)
                if (i != Components.Video?.StreamIndex && i != Components.Audio?.StreamIndex)
                    input->streams[i]->discard = AVDiscard.AVDISCARD_ALL;
            IsOpen = true;
        }

        /// <summary>Reads the next packet and queues it for its decoder; false at the end of the input.</summary>
        public bool Read()
        {
            lock (readLock)
            {
                // Once the end has been reached, Read stays false until Seek clears the flag.
                if (!IsOpen || IsAtEndOfStream)
                    return false;
                var result = ffmpeg.av_read_frame(input, packet);
                if (result < 0)
                {
                    // EAGAIN means no packet is ready yet, so the caller may call Read again
                    // without the end being declared.
                    if (result != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                    {
                        // End of input (or an unreadable rest): the decoders are drained.
                        IsAtEndOfStream = true;
                        foreach (var component in Components.All)
                            component.QueueDrain();
                    }
                    return false;
                }
                // A packet whose stream has no component is dropped; after the discard marks in
                // Open this should be rare.
                var target = Components.All.FirstOrDefault(c => c.StreamIndex == packet->stream_index);
                if (target != null)
                    target.QueuePacket(packet);
                // The reusable packet is unreferenced so the next av_read_frame starts from an
                // empty packet; the queued clone holds its own reference.
                ffmpeg.av_packet_unref(packet);
                return true;
            }
        }

        /// <summary>Decodes the queued packets into frames, in decode order per stream.</summary>
        public List<MediaFrame> Decode()
        {
            // Frames from the video decoder come before those from the audio decoder in the list,
            // because All yields video first.
            var frames = new List<MediaFrame>();
            lock (readLock)
                foreach (var component in Components.All)
                    component.Decode(frames);
            return frames;
        }

        /// <summary>True once the input has ended and every decoder has given all its frames.</summary>
        public bool IsFullyDecoded => IsAtEndOfStream && Components.All.All(c => c.IsDrained);

        /// <summary>Moves the read position to the key frame at or before <paramref name="position"/>.</summary>
        public bool Seek(TimeSpan position)
        {
            lock (readLock)
            {
                var seekable = Components.Seekable;
                if (seekable == null)
                    return false;
                // Ticks are 100 ns, so dividing by 10 gives microseconds in FFmpeg's time base;
                // for example 2.5 s is 25,000,000 ticks, 2,500,000 µs, and 225,000 in a 1/90000
                // stream time base.
                var timestamp = ffmpeg.av_rescale_q(position.Ticks / 10, ffmpeg.av_get_time_base_q(), seekable.Stream->time_base);
                var result = ffmpeg.av_seek_frame(input, seekable.StreamIndex, timestamp, ffmpeg.AVSEEK_FLAG_BACKWARD);
                if (result < 0)
                    result = ffmpeg.av_seek_frame(input, -1, position.Ticks / 10, ffmpeg.AVSEEK_FLAG_BACKWARD);
                // Components are reset even when the seek failed, dropping queued packets and
                // decoder state from the old position.
                foreach (var component in Components.All)
                    component.Reset();
                IsAtEndOfStream = false;
                return result >= 0;
            }
        }

        /// <summary>Converts a decoded frame into the block; false when it can't be converted.</summary>
        internal bool Convert(MediaFrame frame, MediaBlock block) => frame.MediaType switch
        {
            MediaType.Video when Components.Video != null && block is VideoBlock video =>
                Components.Video.Convert(frame, video, VideoScaleRate),
            MediaType.Audio when Components.Audio != null && block is AudioBlock audio =>
                Components.Audio.Convert(frame, audio),
            _ => false
        };

        public void Close()
        {
            lock (readLock)
            {
                // Components are disposed before the format context is closed because they hold
                // pointers to its streams.
                foreach (var component in Components.All)
                    component.Dispose();
                Components.Video = null;
                Components.Audio = null;
                // av_packet_free accepts a null packet and nulls the field, so Close can run
                // before Open or twice.
                fixed (AVPacket** pointer = &packet)
                    ffmpeg.av_packet_free(pointer);
                if (input != null)
                {
                    // avformat_close_input nulls the input field, so a later Initialize opens the
                    // source again.
                    fixed (AVFormatContext** pointer = &input)
                        ffmpeg.avformat_close_input(pointer);
                }
                // Freed last because the closed format context no longer uses the custom I/O
                // context.
                FreeCustomInput();
                IsOpen = false;
            }
        }

        public void Dispose()
        {
            if (isDisposed)
                return;
            // The flag is set before Close so a repeated Dispose returns at once.
            isDisposed = true;
            Close();
        }

        private void FreeCustomInput()
        {
            // Only present for containers opened from an IMediaInputStream.
            if (customInput == null)
                return;
            // The context's own buffer pointer is freed rather than the one allocated in
            // Initialize, because the AVIO context may have replaced its buffer.
            ffmpeg.av_freep(&customInput->buffer);
            fixed (AVIOContext** pointer = &customInput)
                ffmpeg.avio_context_free(pointer);
        }

        /// <summary>
        /// Builds one StreamInfo per stream, keyed by stream index, plus container-wide times, bit
        /// rate and metadata.
        /// </summary>
        private MediaInfo ReadMediaInfo()
        {
            var streams = new Dictionary<int, StreamInfo>();
            for (var i = 0; i < input->nb_streams; i++)
            {
                var stream = input->streams[i];
                var parameters = stream->codecpar;
                var codec = ffmpeg.avcodec_find_decoder(parameters->codec_id);
                // The average frame rate is preferred; when its numerator is zero the real base
                // rate is used, and a zero denominator yields an FPS of 0.
                var rate = stream->avg_frame_rate.num > 0 ? stream->avg_frame_rate : stream->r_frame_rate;
                streams[i] = new StreamInfo
                {
                    StreamIndex = i,
                    CodecType = parameters->codec_type,
                    CodecTypeName = ffmpeg.av_get_media_type_string(parameters->codec_type),
                    CodecName = ffmpeg.avcodec_get_name(parameters->codec_id),
                    PixelWidth = parameters->width,
                    PixelHeight = parameters->height,
                    PixelFormat = parameters->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO ? (AVPixelFormat)parameters->format : AVPixelFormat.AV_PIX_FMT_NONE,
                    FPS = rate.den > 0 ? ffmpeg.av_q2d(rate) : 0,
                    Duration = stream->duration <= 0 ? TimeSpan.Zero : TimeUtilities.ToTimeSpan(stream->duration, stream->time_base),
                    HardwareDevices = parameters->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO ? HardwareDevicesOf(codec) : Array.Empty<HardwareDeviceInfo>(),
                };
            }
            // An unknown start time becomes zero, and a negative one is clamped to zero below.
            var start = input->start_time == ffmpeg.AV_NOPTS_VALUE ? TimeSpan.Zero : TimeUtilities.ToTimeSpan(input->start_time);
            // The container duration is used when known; otherwise the longest stream duration, or
            // zero when there are no streams.
            var duration = input->duration > 0 ? TimeUtilities.ToTimeSpan(input->duration)
                : streams.Values.Select(s => s.Duration).DefaultIfEmpty(TimeSpan.Zero).Max();
            return new MediaInfo
            {
                StartTime = start < TimeSpan.Zero ? TimeSpan.Zero : start,
                Duration = duration,
                BitRate = input->bit_rate,
                Metadata = FFDictionary.ToDictionary(input->metadata),
                Streams = streams,
            };
        }

        /// <summary>
        /// Lists the hardware device types the decoder can use through a device context, each type
        /// once, in the order the decoder reports them.
        /// </summary>
        private static IReadOnlyList<HardwareDeviceInfo> HardwareDevicesOf(AVCodec* codec)
        {
            var devices = new List<HardwareDeviceInfo>();
            // A stream whose codec has no decoder reports no hardware devices.
            if (codec == null)
                return devices;
            // avcodec_get_hw_config returns null past its last entry, which ends the loop.
            for (var i = 0; ; i++)
            {
                var config = ffmpeg.avcodec_get_hw_config(codec, i);
                if (config == null)
                    break;
                if ((config->methods & HardwareDeviceMethod) != 0 &&
                    devices.All(d => d.DeviceType != config->device_type))
                    devices.Add(new HardwareDeviceInfo(config->device_type));
            }
            return devices;
        }

        internal static string ErrorText(int error)
        {
            // The 256-byte stack buffer bounds the message, and av_strerror writes a terminated
            // string into it.
            var buffer = stackalloc byte[256];
            ffmpeg.av_strerror(error, buffer, 256);
            return Utilities.PtrToStringUTF8(buffer);
        }
    }

    /// <summary>No offered hardware decoder could start.</summary>
    internal sealed class HardwareDecoderException(string message) : MediaContainerException(message);

    /// <summary>The decoders a container opened; the seekable one is the video, else the audio.</summary>
    public sealed class MediaComponentSet
    {
        public VideoComponent Video { get; internal set; }
        public AudioComponent Audio { get; internal set; }
        /// <summary>
        /// Video is preferred because its key frames give the seek target; audio is used only when
        /// no video decoder opened.
        /// </summary>
        public MediaComponent Seekable => (MediaComponent)Video ?? Audio;
        public MediaType SeekableMediaType => Seekable?.MediaType ?? MediaType.None;
        /// <summary>
        /// Yields video before audio and skips whichever is missing, so loops over it never see
        /// null.
        /// </summary>
        internal IEnumerable<MediaComponent> All => new MediaComponent[] { Video, Audio }.Where(c => c != null);
    }

    /// <summary>A stream's decoder with its queue of packets not yet sent.</summary>
    public abstract unsafe class MediaComponent : IDisposable
    {
        /// <summary>
        /// Each entry is an AVPacket cloned by QueuePacket and owned here until the decoder accepts
        /// it or Reset or Dispose frees it.
        /// </summary>
        private readonly Queue<IntPtr> packets = new();
        /// <summary>
        /// Set at end of input; Decode turns it into one null packet that puts the decoder into
        /// draining mode.
        /// </summary>
        private bool drainQueued;
        protected AVCodecContext* codecContext;

        /// <summary>
        /// Stores the stream and its time base; the decoder itself is opened by the derived class
        /// through OpenCodec.
        /// </summary>
        protected MediaComponent(MediaContainer container, AVStream* stream, MediaType mediaType)
        {
            Container = container;
            Stream = stream;
            StreamIndex = stream->index;
            MediaType = mediaType;
            TimeBase = stream->time_base;
        }

        public MediaContainer Container { get; }
        public MediaType MediaType { get; }
        public int StreamIndex { get; }
        internal AVStream* Stream { get; }
        internal AVRational TimeBase { get; }
        public bool IsDrained { get; private set; }

        protected void OpenCodec(AVCodec* codec, Action<IntPtr> configure = null)
        {
            codecContext = ffmpeg.avcodec_alloc_context3(codec);
            // Copies the stream's codec parameters such as size, format and extradata into the
            // fresh decoder context.
            Check(ffmpeg.avcodec_parameters_to_context(codecContext, Stream->codecpar), "configure the decoder");
            // The packet time base lets the decoder interpret packet timestamps in the stream's
            // units.
            codecContext->pkt_timebase = Stream->time_base;
            // Half the processor count, at least one: 8 processors give 4 decoder threads and 1
            // processor gives 1.
            codecContext->thread_count = Math.Max(1, Environment.ProcessorCount / 2);
            // The callback runs before avcodec_open2 because hardware devices and the format
            // callback must be set before the decoder opens.
            configure?.Invoke((IntPtr)codecContext);
            Check(ffmpeg.avcodec_open2(codecContext, codec, null), "open the decoder");
        }

        internal void QueuePacket(AVPacket* source)
        {
            // The clone takes its own reference, so the container can unreference its packet right
            // after; if cloning fails the packet is silently dropped.
            var copy = ffmpeg.av_packet_clone(source);
            if (copy != null)
                packets.Enqueue((IntPtr)copy);
        }

        internal void QueueDrain() => drainQueued = true;

        /// <summary>
        /// Alternates between receiving ready frames and sending the next queued packet until the
        /// queue is empty or the decoder has drained.
        /// </summary>
        internal void Decode(List<MediaFrame> frames)
        {
            while (true)
            {
                // Frames are taken out first so the decoder has room for the packet sent after.
                ReceiveFrames(frames);
                if (IsDrained)
                    return;
                int result;
                if (packets.Count > 0)
                {
                    var next = (AVPacket*)packets.Peek();
                    result = ffmpeg.avcodec_send_packet(codecContext, next);
                    // EAGAIN means the decoder is full; the packet stays queued and the loop
                    // receives frames before sending it again.
                    if (result == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                        continue;
                    // Any other result, success or an error, removes the packet, so a packet the
                    // decoder rejects is lost rather than retried forever.
                    packets.Dequeue();
                    ffmpeg.av_packet_free(&next);
                }
                else if (drainQueued)
                {
                    drainQueued = false;
                    // The null packet starts draining; the next ReceiveFrames then gets the
                    // buffered frames and finally AVERROR_EOF, which sets IsDrained.
                    ffmpeg.avcodec_send_packet(codecContext, null);
                }
                else
                    return;
            }
        }

        /// <summary>
        /// Allocates a frame per attempt; on success the frame's ownership moves to CreateFrame, on
        /// EAGAIN or EOF it is freed here.
        /// </summary>
        private void ReceiveFrames(List<MediaFrame> frames)
        {
            while (true)
            {
                var frame = ffmpeg.av_frame_alloc();
                var result = ffmpeg.avcodec_receive_frame(codecContext, frame);
                if (result < 0)
                {
                    ffmpeg.av_frame_free(&frame);
                    if (result == ffmpeg.AVERROR_EOF)
                        IsDrained = true;
                    return;
                }
                var created = CreateFrame(frame);
                // A null from CreateFrame means the frame was consumed and freed there, so it is
                // skipped.
                if (created != null)
                    frames.Add(created);
            }
        }

        /// <summary>Wraps a decoded frame with its times; takes ownership of it.</summary>
        protected virtual MediaFrame CreateFrame(AVFrame* frame)
        {
            // The best-effort timestamp is preferred; when it is missing the presentation
            // timestamp is used, and if both are missing the frame starts at zero.
            var timestamp = frame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE ? frame->best_effort_timestamp : frame->pts;
            var start = timestamp == ffmpeg.AV_NOPTS_VALUE ? TimeSpan.Zero : TimeUtilities.ToTimeSpan(timestamp, TimeBase);
            // The frame's own duration wins; otherwise each media type supplies a default from
            // DefaultDuration.
            var duration = frame->duration > 0 ? TimeUtilities.ToTimeSpan(frame->duration, TimeBase) : DefaultDuration(frame);
            return new MediaFrame(frame, MediaType, start, duration);
        }

        /// <summary>
        /// Gives a duration for frames that carry none: the video frame interval or the audio
        /// sample count over the rate.
        /// </summary>
        protected abstract TimeSpan DefaultDuration(AVFrame* frame);

        /// <summary>Drops queued packets and buffered decoder state, as after a seek.</summary>
        internal virtual void Reset()
        {
            while (packets.Count > 0)
            {
                var next = (AVPacket*)packets.Dequeue();
                ffmpeg.av_packet_free(&next);
            }
            // Clearing both flags lets the decoder take packets again after it had drained at the
            // end of the input.
            drainQueued = false;
            IsDrained = false;
            // Drops frames the decoder still buffers, which belong to the position before the
            // seek.
            ffmpeg.avcodec_flush_buffers(codecContext);
        }

        public virtual void Dispose()
        {
            while (packets.Count > 0)
            {
                var next = (AVPacket*)packets.Dequeue();
                ffmpeg.av_packet_free(&next);
            }
            // avcodec_free_context nulls the field, and it also releases a hardware device context
            // attached to the decoder.
            fixed (AVCodecContext** pointer = &codecContext)
                ffmpeg.avcodec_free_context(pointer);
        }

        protected static void Check(int result, string action)
        {
            if (result < 0)
                throw new MediaContainerException($"Could not {action}: {MediaContainer.ErrorText(result)}");
        }
    }

    public sealed unsafe class VideoComponent : MediaComponent
    {
        private const int HardwareDeviceMethod = MediaContainer.HardwareDeviceMethod;
        /// <summary>AV_BUFFERSRC_FLAG_KEEP_REF (libavfilter/buffersrc.h).</summary>
        private const int KeepReference = 8;
        /// <summary>
        /// Used as the duration of a frame that reports none.
        /// </summary>
        private readonly TimeSpan frameDuration;
        private readonly string filterText;
        /// <summary>
        /// Kept in a field for the same reason as the container's I/O callbacks: FFmpeg calls it
        /// through a native pointer.
        /// </summary>
        private AVCodecContext_get_format getFormat;
        /// <summary>
        /// Stays NONE for software decoding; when set, frames in this format live in device memory
        /// and are copied out in CreateFrame.
        /// </summary>
        private AVPixelFormat hardwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NONE;
        private SwsContext* scaler;
        private AVFilterGraph* filterGraph;
        private AVFilterContext* filterSource;
        private AVFilterContext* filterSink;
        /// <summary>
        /// The size and format the filter graph was built for; a frame with another shape rebuilds
        /// it.
        /// </summary>
        private (int Width, int Height, AVPixelFormat Format) filterInput;

        internal VideoComponent(MediaContainer container, AVStream* stream, MediaOptions options)
            : base(container, stream, MediaType.Video)
        {
            var rate = stream->avg_frame_rate.num > 0 ? stream->avg_frame_rate : stream->r_frame_rate;
            // Falls back to 25 frames per second when neither rate is usable, which gives a 40 ms
            // default frame duration.
            FrameRate = rate.den > 0 && rate.num > 0 ? ffmpeg.av_q2d(rate) : 25;
            frameDuration = TimeSpan.FromSeconds(1 / FrameRate);
            // A blank filter string counts as no filter.
            filterText = string.IsNullOrWhiteSpace(options.VideoFilter) ? null : options.VideoFilter;
            var codec = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
            if (codec == null)
                throw new MediaContainerException($"No decoder for {ffmpeg.avcodec_get_name(stream->codecpar->codec_id)}.");
            // An explicit device is the only one tried; otherwise each candidate is tried in
            // order, and an empty list means plain software decoding.
            var devices = options.VideoHardwareDevice != null ? new[] { options.VideoHardwareDevice }
                : options.VideoHardwareCandidates ?? Array.Empty<HardwareDeviceInfo>();
            Exception failure = null;
            foreach (var device in devices)
            {
                try
                {
                    // The first device whose decoder opens wins and ends the constructor; a failed
                    // attempt's context is freed before the next is tried.
                    OpenCodec(codec, context => AttachHardware((AVCodecContext*)context, codec, device));
                    HardwareDevice = device;
                    return;
                }
                catch (MediaContainerException error)
                {
                    failure = error;
                    fixed (AVCodecContext** pointer = &codecContext)
                        ffmpeg.avcodec_free_context(pointer);
                }
            }
            // Candidates that all fail fail the open: the caller retries with software decoding.
            if (failure != null)
                throw new HardwareDecoderException(failure.Message);
            // Reached only when no hardware device was offered.
            OpenCodec(codec);
        }

        public double FrameRate { get; }
        public HardwareDeviceInfo HardwareDevice { get; private set; }

        /// <summary>
        /// Finds the decoder's device-context configuration for the requested device type, creates
        /// the device and makes the decoder prefer its pixel format.
        /// </summary>
        private void AttachHardware(AVCodecContext* context, AVCodec* codec, HardwareDeviceInfo device)
        {
            for (var i = 0; ; i++)
            {
                var config = ffmpeg.avcodec_get_hw_config(codec, i);
                if (config == null)
                    throw new MediaContainerException($"{device.DeviceTypeName} can't decode this video.");
                if ((config->methods & HardwareDeviceMethod) == 0 || config->device_type != device.DeviceType)
                    continue;
                hardwarePixelFormat = config->pix_fmt;
                break;
            }
            AVBufferRef* deviceContext = null;
            // Creates the default device of that type; a failure throws and is caught by the
            // constructor's device loop.
            Check(ffmpeg.av_hwdevice_ctx_create(&deviceContext, device.DeviceType, null, null, 0), $"create the {device.DeviceTypeName} device");
            context->hw_device_ctx = deviceContext;
            getFormat = (ctx, formats) =>
            {
                // The offered list ends with NONE; if the hardware format is absent the first
                // offered format is used, which lets the decoder continue in software.
                for (var format = formats; *format != AVPixelFormat.AV_PIX_FMT_NONE; format++)
                    if (*format == hardwarePixelFormat)
                        return *format;
                return *formats;
            };
            context->get_format = getFormat;
        }

        protected override TimeSpan DefaultDuration(AVFrame* frame) => frameDuration;

        protected override MediaFrame CreateFrame(AVFrame* frame)
        {
            // Only frames still in the device format need copying; frames the decoder produced in
            // software formats pass straight through.
            if (hardwarePixelFormat != AVPixelFormat.AV_PIX_FMT_NONE && (AVPixelFormat)frame->format == hardwarePixelFormat)
            {
                // Hardware pictures are copied to system memory before conversion.
                var software = ffmpeg.av_frame_alloc();
                var result = ffmpeg.av_hwframe_transfer_data(software, frame, 0);
                // Properties such as timestamps and duration are copied because the transfer
                // copies only picture data.
                ffmpeg.av_frame_copy_props(software, frame);
                // The device frame is freed in both outcomes; on a failed transfer null is
                // returned and ReceiveFrames drops the frame.
                ffmpeg.av_frame_free(&frame);
                if (result < 0)
                {
                    ffmpeg.av_frame_free(&software);
                    return null;
                }
                frame = software;
            }
            return base.CreateFrame(frame);
        }

        /// <summary>
        /// Optionally filters the picture, then scales and converts it into the block's buffer as
        /// rows of four bytes per pixel.
        /// </summary>
        internal bool Convert(MediaFrame mediaFrame, VideoBlock block, double scaleRate)
        {
            var source = mediaFrame.Pointer;
            AVFrame* filtered = null;
            try
            {
                if (filterText != null)
                {
                    filtered = Filter(source);
                    if (filtered == null)
                        return false;
                    source = filtered;
                }
                // The scaled size is rounded to an even number of at least 2: 1366 × 0.75 =
                // 1024.5, halved 512.25, rounded 512, doubled 1024.
                var width = Math.Max(2, (int)Math.Round(source->width * scaleRate / 2) * 2);
                var height = Math.Max(2, (int)Math.Round(source->height * scaleRate / 2) * 2);
                // At a rate of exactly 1 the decoded size is kept unchanged, even when odd.
                if (scaleRate == 1)
                    (width, height) = (source->width, source->height);
                // sws_getCachedContext returns the same scaler while sizes and formats stay the
                // same and rebuilds it when they change.
                scaler = ffmpeg.sws_getCachedContext(scaler, source->width, source->height, (AVPixelFormat)source->format,
                    width, height, Constants.VideoPixelFormat, ffmpeg.SWS_BILINEAR, null, null, null);
                if (scaler == null)
                    return false;
                // Four bytes per pixel with no row padding; a 960 × 540 picture needs 3840-byte
                // rows and 2,073,600 bytes.
                var stride = width * 4;
                block.EnsureBuffer(stride * height);
                byte_ptrArray4 target = default;
                int_array4 targetStride = default;
                target[0] = (byte*)block.Buffer;
                targetStride[0] = stride;
                // sws_scale returns the number of rows written, so zero or a negative result
                // leaves the block unchanged.
                if (ffmpeg.sws_scale(scaler, source->data, source->linesize, 0, source->height, target, targetStride) <= 0)
                    return false;
                block.PixelWidth = width;
                block.PixelHeight = height;
                block.PictureBufferStride = stride;
                block.StartTime = mediaFrame.StartTime;
                block.Duration = mediaFrame.Duration;
                return true;
            }
            finally
            {
                // Only the filter's output frame is freed here; the decoded frame still belongs to
                // the MediaFrame.
                if (filtered != null)
                    ffmpeg.av_frame_free(&filtered);
            }
        }

        /// <summary>Runs the picture through the filter chain of <see cref="MediaOptions.VideoFilter"/>.</summary>
        private AVFrame* Filter(AVFrame* frame)
        {
            // The graph is built lazily on the first frame and rebuilt whenever the picture size
            // or format changes.
            var shape = (frame->width, frame->height, (AVPixelFormat)frame->format);
            if (filterGraph == null || filterInput != shape)
                CreateFilterGraph(frame);
            // The keep-reference flag makes the source take a new reference, so the caller's frame
            // stays intact after filtering.
            Check(ffmpeg.av_buffersrc_add_frame_flags(filterSource, frame, KeepReference), "filter the picture");
            var output = ffmpeg.av_frame_alloc();
            // A filter that needs more input or outputs nothing yet gives no frame; then null is
            // returned and Convert reports no picture.
            if (ffmpeg.av_buffersink_get_frame(filterSink, output) < 0)
            {
                ffmpeg.av_frame_free(&output);
                return null;
            }
            return output;
        }

        /// <summary>
        /// Builds the chain buffer source, parsed filter text, buffer sink for the given frame's
        /// size, format, time base and aspect ratio.
        /// </summary>
        private void CreateFilterGraph(AVFrame* frame)
        {
            FreeFilterGraph();
            filterInput = (frame->width, frame->height, (AVPixelFormat)frame->format);
            filterGraph = ffmpeg.avfilter_graph_alloc();
            // A missing sample aspect ratio is described to the buffer source as square pixels,
            // 1/1.
            var sar = frame->sample_aspect_ratio.num > 0 ? frame->sample_aspect_ratio : new AVRational { num = 1, den = 1 };
            var arguments = $"video_size={frame->width}x{frame->height}:pix_fmt={frame->format}:time_base={TimeBase.num}/{TimeBase.den}:pixel_aspect={sar.num}/{sar.den}";
            AVFilterContext* source, sink;
            Check(ffmpeg.avfilter_graph_create_filter(&source, ffmpeg.avfilter_get_by_name("buffer"), "in", arguments, null, filterGraph), "create the filter input");
            Check(ffmpeg.avfilter_graph_create_filter(&sink, ffmpeg.avfilter_get_by_name("buffersink"), "out", null, null, filterGraph), "create the filter output");
            // The outputs list names the source's output pad "in" and the inputs list names the
            // sink's input pad "out", so the filter text is wired between them.
            var outputs = ffmpeg.avfilter_inout_alloc();
            var inputs = ffmpeg.avfilter_inout_alloc();
            outputs->name = ffmpeg.av_strdup("in");
            outputs->filter_ctx = source;
            inputs->name = ffmpeg.av_strdup("out");
            inputs->filter_ctx = sink;
            try
            {
                // Parsing may consume or rewrite the two lists, which is why they are freed in the
                // finally block whatever the outcome.
                Check(ffmpeg.avfilter_graph_parse_ptr(filterGraph, filterText, &inputs, &outputs, null), $"read the video filter '{filterText}'");
                Check(ffmpeg.avfilter_graph_config(filterGraph, null), "configure the video filter");
            }
            catch
            {
                // A graph that failed to configure is freed so the next frame builds a new one
                // instead of using a broken one.
                FreeFilterGraph();
                throw;
            }
            finally
            {
                ffmpeg.avfilter_inout_free(&inputs);
                ffmpeg.avfilter_inout_free(&outputs);
            }
            // The endpoints are stored only after the graph configured successfully.
            filterSource = source;
            filterSink = sink;
        }

        private void FreeFilterGraph()
        {
            if (filterGraph == null)
                return;
            fixed (AVFilterGraph** pointer = &filterGraph)
                ffmpeg.avfilter_graph_free(pointer);
            // Freeing the graph frees its filter contexts too, so the cached endpoints are cleared
            // with it.
            filterSource = filterSink = null;
        }

        /// <summary>Checks the filter chain by building it for the stream's picture size.</summary>
        internal void ValidateFilter()
        {
            // Without a filter there is nothing to check.
            if (filterText == null)
                return;
            var frame = ffmpeg.av_frame_alloc();
            try
            {
                frame->width = codecContext->width;
                frame->height = codecContext->height;
                // A stream whose pixel format is still unknown is checked as YUV420P.
                frame->format = (int)(codecContext->pix_fmt == AVPixelFormat.AV_PIX_FMT_NONE ? AVPixelFormat.AV_PIX_FMT_YUV420P : codecContext->pix_fmt);
                // The graph built here stays cached; the first real frame reuses it when its shape
                // matches, and an invalid filter throws with the filter text in the message.
                CreateFilterGraph(frame);
            }
            finally
            {
                ffmpeg.av_frame_free(&frame);
            }
        }

        internal override void Reset()
        {
            base.Reset();
            // Filters can hold pictures from before the seek, so the graph is dropped and rebuilt
            // on the next frame.
            FreeFilterGraph();
        }

        public override void Dispose()
        {
            FreeFilterGraph();
            // The scaler is freed here only; a null scaler is accepted.
            ffmpeg.sws_freeContext(scaler);
            scaler = null;
            base.Dispose();
        }
    }

    public sealed unsafe class AudioComponent : MediaComponent
    {
        private SwrContext* resampler;
        /// <summary>
        /// The input rate, format, channel mask and channel count the resampler was built for; any
        /// change rebuilds it.
        /// </summary>
        private (int Rate, AVSampleFormat Format, ulong Layout, int Channels) resamplerInput;

        internal AudioComponent(MediaContainer container, AVStream* stream) : base(container, stream, MediaType.Audio)
        {
            var codec = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
            if (codec == null)
                throw new MediaContainerException($"No decoder for {ffmpeg.avcodec_get_name(stream->codecpar->codec_id)}.");
            OpenCodec(codec);
        }

        protected override TimeSpan DefaultDuration(AVFrame* frame) =>
            frame->sample_rate > 0 ? TimeSpan.FromTicks(frame->nb_samples * TimeSpan.TicksPerSecond / frame->sample_rate) : TimeSpan.Zero;

        /// <summary>
        /// Resamples one decoded audio frame into the block's buffer in the container's fixed
        /// output rate, sample format and channel count.
        /// </summary>
        internal bool Convert(MediaFrame mediaFrame, AudioBlock block)
        {
            var frame = mediaFrame.Pointer;
            var shape = (frame->sample_rate, (AVSampleFormat)frame->format, frame->ch_layout.u.mask, frame->ch_layout.nb_channels);
            if (resampler == null || resamplerInput != shape)
            {
                // Any old resampler is freed before a new one is built, so a failed build leaves
                // resampler null and the next frame tries again.
                fixed (SwrContext** pointer = &resampler)
                    ffmpeg.swr_free(pointer);
                AVChannelLayout output;
                // The output layout is the default layout for the target channel count.
                ffmpeg.av_channel_layout_default(&output, Constants.AudioChannelCount);
                SwrContext* created = null;
                var result = ffmpeg.swr_alloc_set_opts2(&created, &output, Constants.AudioSampleFormat, Constants.AudioSampleRate,
                    &frame->ch_layout, (AVSampleFormat)frame->format, frame->sample_rate, 0, null);
                if (result < 0 || ffmpeg.swr_init(created) < 0)
                {
                    ffmpeg.swr_free(&created);
                    return false;
                }
                resampler = created;
                resamplerInput = shape;
            }
            // The upper bound of output samples for this input, including samples the resampler
            // still holds from earlier frames.
            var capacity = ffmpeg.swr_get_out_samples(resampler, frame->nb_samples);
            if (capacity <= 0)
                return false;
            // Bytes per sample frame across all channels; 2 channels of 16 bits give 4.
            var bytesPerFrame = Constants.AudioChannelCount * Constants.AudioBitsPerSample / 8;
            block.EnsureBuffer(capacity * bytesPerFrame);
            var target = (byte*)block.Buffer;
            // Only one target pointer is passed, so all channels are written into the one buffer.
            var converted = ffmpeg.swr_convert(resampler, &target, capacity, frame->extended_data, frame->nb_samples);
            if (converted <= 0)
                return false;
            block.SamplesPerChannel = converted;
            block.SamplesBufferLength = converted * bytesPerFrame;
            block.StartTime = mediaFrame.StartTime;
            // The duration comes from the samples actually written at the output rate: 1114
            // samples at 48 kHz are about 23.2 ms.
            block.Duration = TimeSpan.FromTicks(converted * TimeSpan.TicksPerSecond / Constants.AudioSampleRate);
            return true;
        }

        internal override void Reset()
        {
            base.Reset();
            // A resampler keeps delayed samples; after a seek they belong to the old position.
            fixed (SwrContext** pointer = &resampler)
                ffmpeg.swr_free(pointer);
        }

        public override void Dispose()
        {
            // swr_free accepts a null resampler and nulls the field.
            fixed (SwrContext** pointer = &resampler)
                ffmpeg.swr_free(pointer);
            base.Dispose();
        }
    }
}
