/*
 * Builds one recording from several. Inspect reads each source into a Profile. When every profile
 * matches the first, the first is unrotated with square pixels, and MediaConcatenator agrees, the
 * sources are stream-copied. Otherwise Compose drives a Writer: for each source, Writer.Add opens
 * the file and feeds packets to one Decoder per stream, and each Decoder passes filtered frames
 * back through Writer.Accept. Writer keeps running counts of video frames and audio samples, so
 * each source ends exactly at its cumulative timeline position. Finish must run once after the
 * last Add.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace JalneTro.Helpers;

/// <summary>
/// Joins recordings into one file. Recordings that share one profile are
/// concatenated without re-encoding; otherwise each recording is decoded,
/// timed, rotated, normalised to one profile, and encoded once.
/// </summary>
static unsafe partial class TimelineMediaComposer
{
    /// <summary>
    /// Returns the display size of the best video stream. The stored width is scaled by the sample
    /// aspect ratio, then swapped with the height for 90 or 270 degree rotation, and both sides are
    /// rounded up to even with a minimum of 2. For example, 1440x1080 with 4:3 samples becomes
    /// 1920x1080, or 1080x1920 when rotated 90. A missing, non-finite or above-240 frame rate falls
    /// back to 30/1. SquarePixels is true when the ratio is unknown or 1:1.
    /// </summary>
    internal static Profile Inspect(string path)
    {
        // Starts as null so the finally block can close it even when opening fails.
        AVFormatContext* input = null;
        try
        {
            Check(ffmpeg.avformat_open_input(&input, path, null, null), "Open recording");
            Check(ffmpeg.avformat_find_stream_info(input, null), "Read recording streams");
            var video = ffmpeg.av_find_best_stream(input, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            Check(video, "Find recording video");
            var stream = input->streams[video];
            var frameRate = ffmpeg.av_guess_frame_rate(input, stream, null);
            var rotation = Rotation(stream);
            int width = stream->codecpar->width, height = stream->codecpar->height;
            var sample = ffmpeg.av_guess_sample_aspect_ratio(input, stream, null);
            // The aspect correction applies to the stored width before any rotation swap, so it
            // scales the true horizontal axis.
            if (sample.num > 0 && sample.den > 0) width = (int)Math.Round(width * ffmpeg.av_q2d(sample));
            if (rotation is 90 or 270) (width, height) = (height, width);
            if (width <= 0 || height <= 0) throw new InvalidDataException("The recording has no usable video dimensions.");
            if (frameRate.num <= 0 || frameRate.den <= 0 ||
                !double.IsFinite(ffmpeg.av_q2d(frameRate)) || ffmpeg.av_q2d(frameRate) > 240.0)
                frameRate = new() { num = 30, den = 1 };
            // (width + 1) / 2 * 2 rounds odd sizes up, so 1281 becomes 1282, while even sizes stay
            // unchanged.
            return new(Math.Max(2, (width + 1) / 2 * 2), Math.Max(2, (height + 1) / 2 * 2),
                frameRate.num, frameRate.den, rotation,
                sample.num <= 0 || sample.den <= 0 || sample.num == sample.den);
        }
        finally { ffmpeg.avformat_close_input(&input); }
    }

    /// <summary>
    /// Needs at least two paths and one positive, finite duration per path, matched by index. The
    /// durations, not the files' own lengths, set where each source starts and ends on the
    /// timeline.
    /// </summary>
    internal static void Compose(
        IReadOnlyList<string> paths,
        string output,
        IReadOnlyList<double> durations,
        CancellationToken token,
        Action<double>? progress = null
    )
    {
        if (paths.Count < 2 || paths.Count != durations.Count ||
            durations.Any(duration => !double.IsFinite(duration) || duration <= 0))
            throw new ArgumentException("Each recording needs a valid duration.");
        token.ThrowIfCancellationRequested();
        // Every source is opened here for inspection and, on the re-encode path, opened again by
        // Writer.Add.
        var profiles = paths.Select(Inspect).ToArray();
        var profile = profiles[0];
        // Record equality compares all six Profile fields, so any difference in size, rate,
        // rotation or pixel shape forces re-encoding.
        if (profile.Rotation == 0 && profile.SquarePixels && profiles.All(item => item == profile) &&
            MediaConcatenator.CanStreamCopy(paths, token))
        {
            MediaConcatenator.Concatenate(paths, output, token);
            progress?.Invoke(1);
            return;
        }
        // Output is written beside the target and moved into place only after success. The finally
        // block removes the partial file after any failure or cancellation.
        var temporary = output + ".normalizing";
        var totalDuration = durations.Sum();
        var cursor = 0.0;
        var lastProgress = -1.0;
        // Captures cursor, so seconds is the offset inside the current source. The ratio is capped
        // at 0.99 so only the final call reports 1, and it is reported only after it rises by at
        // least 0.005. With 200 s in total, cursor 100 and seconds 50, it reports 0.75.
        void Report(double seconds)
        {
            var ratio = Math.Clamp((cursor + seconds) / totalDuration, 0, 0.99);
            if (ratio - lastProgress >= .005) { lastProgress = ratio; progress?.Invoke(ratio); }
        }
        try
        {
            using (var writer = new Writer(temporary, profile, token))
            {
                for (int index = 0; index < paths.Count; index++)
                {
                    token.ThrowIfCancellationRequested();
                    // cursor is the sum of earlier durations and becomes this source's start on
                    // the timeline.
                    writer.Add(paths[index], durations[index], cursor, profiles[index].Rotation, Report);
                    cursor += durations[index];
                }
                // Runs inside the using block so that encoders are flushed and the trailer written
                // before the writer is disposed.
                writer.Finish();
            }
            // Checked again so a run cancelled during encoding never moves a finished-looking file
            // into place.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, output);
            progress?.Invoke(1);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Turns a negative FFmpeg result into an exception whose message is the operation name
    /// followed by av_strerror's text. Zero and positive results pass through.
    /// </summary>
    private static void Check(int result, string operation)
    {
        if (result >= 0) return;
        // 1024-byte stack buffer that receives the NUL-terminated error text.
        var inferred = stackalloc byte[1024];
        ffmpeg.av_strerror(result, inferred, 1024);
        throw new InvalidOperationException(operation + ": " + Marshal.PtrToStringUTF8((nint)inferred));
    }

    /// <summary>
    /// Equality of this record decides between stream copy and re-encoding in Compose. Rate repacks
    /// the stored fraction as an AVRational.
    /// </summary>
    internal sealed record Profile(
        int Width,
        int Height,
        int RateNumerator,
        int RateDenominator,
        int Rotation,
        bool SquarePixels)
    {
        internal AVRational Rate => new() { num = RateNumerator, den = RateDenominator };
    }

    private sealed partial class Writer : IDisposable
    {
        private AVFormatContext* _output;
        private AVCodecContext* _video, _audio;
        private AVAudioFifo* _fifo;
        private AVPacket* _packet;
        private AVFrame* _lastVideo;
        private readonly Profile _profile;
        private readonly CancellationToken _token;
        /// <summary>
        /// _videoFrames is both the count of frames written and the next video pts. _audioSamples
        /// is the pts of the next encoded audio frame. _queuedSamples counts samples accepted into
        /// the FIFO. The two End fields are absolute targets for the current source.
        /// </summary>
        private long _videoFrames, _audioSamples, _queuedSamples, _videoEnd, _audioEnd;

        /// <summary>
        /// Targets come from the cumulative end. With start 10, duration 5 and rate 30000/1001,
        /// _videoEnd is round(449.55) = 450 and _audioEnd is 720000 at 48 kHz. Decoded frames past
        /// a target are dropped. A short source is padded by repeating its last frame and adding
        /// silence.
        /// </summary>
        internal void Add(string path, double duration, double start, int rotation, Action<double> progress)
        {
            AVFormatContext* input = null;
            AVPacket* packet = null;
            Decoder? video = null, audio = null;
            _videoEnd = (long)Math.Round((start + duration) * _profile.RateNumerator / _profile.RateDenominator);
            _audioEnd = (long)Math.Round((start + duration) * 48_000);
            // Clears the previous source's frame, so the check after decoding reflects only this
            // source.
            ffmpeg.av_frame_unref(_lastVideo);
            try
            {
                Check(ffmpeg.avformat_open_input(&input, path, null, null), "Open timeline source");
                Check(ffmpeg.avformat_find_stream_info(input, null), "Read timeline source");
                var videoIndex = ffmpeg.av_find_best_stream(input, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
                var audioIndex = ffmpeg.av_find_best_stream(input, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, null, 0);
                Check(videoIndex, "Find source video");
                video = new Decoder(input, videoIndex, true, rotation, duration, _profile);
                // Audio is optional. Without it, the whole span of this source is filled with
                // silence below.
                if (audioIndex >= 0) audio = new Decoder(input, audioIndex, false, 0, duration, _profile);
                packet = ffmpeg.av_packet_alloc();
                if (packet == null) throw new OutOfMemoryException();
                while (true)
                {
                    _token.ThrowIfCancellationRequested();
                    var read = ffmpeg.av_read_frame(input, packet);
                    if (read == ffmpeg.AVERROR_EOF) break;
                    Check(read, "Read source packet");
                    // Packets from streams other than the chosen video and audio are ignored.
                    var active = packet->stream_index == videoIndex ? video
                        : packet->stream_index == audioIndex ? audio : null;
                    active?.Send(packet, this);
                    ffmpeg.av_packet_unref(packet);
                    // Progress converts the frames written back to seconds, subtracts start, and
                    // clamps the result to 0 through duration.
                    progress(Math.Min(duration, Math.Max(0, (double)_videoFrames * _profile.RateDenominator / _profile.RateNumerator - start)));
                }
                // A null packet flushes the decoder and then its filter graph.
                video.Send(null, this);
                audio?.Send(null, this);
                if (_lastVideo->buf[0] == null)
                    throw new InvalidDataException("The recording contains no decodable video frames.");
                // Repeats the retained frame. WriteVideo gives it a new pts on every pass.
                while (_videoFrames < _videoEnd)
                {
                    WriteVideo(_lastVideo);
                }
                while (_queuedSamples < _audioEnd)
                {
                    _token.ThrowIfCancellationRequested();
                    // Silence is written in chunks of at most 4096 samples on two channels, in the
                    // encoder's sample format.
                    var silence = AudioFrame((int)Math.Min(4096, _audioEnd - _queuedSamples));
                    try
                    {
                        Check(ffmpeg.av_samples_set_silence(silence->extended_data, 0, silence->nb_samples, 2, _audio->sample_fmt), "Create silent audio");
                        WriteAudio(silence);
                    }
                    finally { ffmpeg.av_frame_free(&silence); }
                }
            }
            finally
            {
                audio?.Dispose(); video?.Dispose();
                ffmpeg.av_packet_free(&packet); ffmpeg.avformat_close_input(&input);
            }
        }

        /// <summary>
        /// Video frames at or past _videoEnd are dropped. Each accepted frame is also referenced
        /// into _lastVideo so it can be repeated for padding. Audio is trimmed in WriteAudio.
        /// </summary>
        internal void Accept(AVFrame* frame, bool video)
        {
            if (video)
            {
                if (_videoFrames >= _videoEnd) return;
                ffmpeg.av_frame_unref(_lastVideo);
                Check(ffmpeg.av_frame_ref(_lastVideo, frame), "Retain video frame");
                WriteVideo(frame);
            }
            else WriteAudio(frame);
        }

        private void WriteVideo(AVFrame* frame)
        {
            _token.ThrowIfCancellationRequested();
            // Source timestamps are replaced by the running frame count, which gives a gapless
            // sequence across sources.
            frame->pts = _videoFrames++;
            // Clears the decoder's picture type, so the encoder picks its own frame types.
            frame->pict_type = AVPictureType.AV_PICTURE_TYPE_NONE;
            frame->duration = 1;
            // Removes rotation metadata, so none of the source's display matrix reaches the
            // output.
            ffmpeg.av_frame_remove_side_data(frame, AVFrameSideDataType.AV_FRAME_DATA_DISPLAYMATRIX);
            Encode(_video, frame, 0);
        }

        private void WriteAudio(AVFrame* frame)
        {
            // Samples beyond _audioEnd are discarded, so a source with long audio cannot push
            // later sources out of place.
            var usable = (int)Math.Min(frame->nb_samples, _audioEnd - _queuedSamples);
            if (usable <= 0) return;
            Check(ffmpeg.av_audio_fifo_realloc(_fifo, ffmpeg.av_audio_fifo_size(_fifo) + usable),
                "Grow timeline audio buffer");
            var written = ffmpeg.av_audio_fifo_write(_fifo, (void**)frame->extended_data, usable);
            Check(written, "Buffer timeline audio");
            if (written != usable)
                throw new InvalidOperationException("Could not buffer all timeline audio samples.");
            _queuedSamples += usable;
            DrainAudio(false);
        }

        /// <summary>
        /// Encodes the FIFO in chunks of the encoder's frame_size, with pts equal to the running
        /// sample count. When final is true, a shorter last chunk is also sent.
        /// </summary>
        private void DrainAudio(bool final)
        {
            var wanted = _audio->frame_size;
            while (ffmpeg.av_audio_fifo_size(_fifo) >= wanted || final && ffmpeg.av_audio_fifo_size(_fifo) > 0)
            {
                _token.ThrowIfCancellationRequested();
                var count = Math.Min(wanted, ffmpeg.av_audio_fifo_size(_fifo));
                var frame = AudioFrame(count);
                try
                {
                    Check(ffmpeg.av_audio_fifo_read(_fifo, (void**)frame->extended_data, count), "Read timeline audio buffer");
                    frame->pts = _audioSamples;
                    _audioSamples += count;
                    Encode(_audio, frame, 1);
                }
                finally { ffmpeg.av_frame_free(&frame); }
            }
        }

        /// <summary>
        /// Order matters: leftover audio is drained first, then both encoders are flushed, and only
        /// then is the trailer written.
        /// </summary>
        internal void Finish()
        {
            DrainAudio(true);
            Encode(_video, null, 0);
            Encode(_audio, null, 1);
            Check(ffmpeg.av_write_trailer(_output), "Finish timeline recording");
        }
    }

    private sealed partial class Decoder : IDisposable
    {
        private AVCodecContext* _context;
        private AVFilterGraph* _graph;
        private AVFilterContext* _source, _sink;
        private AVFrame* _decoded, _filtered;
        private readonly AVRational _timeBase;
        private readonly bool _video;
        private readonly int _rotation;
        private readonly double _duration;
        private readonly Profile _profile;
        /// <summary>
        /// _origin is the container start time in this stream's time base. It is subtracted so
        /// timestamps begin near zero.
        /// </summary>
        private readonly long _origin;
        private long _nextPts;

        /// <summary>
        /// If setup fails, Dispose frees whatever was already allocated before the exception is
        /// rethrown. The decoder uses one thread per processor, clamped to 1 through 8.
        /// </summary>
        internal Decoder(AVFormatContext* input, int index, bool video, int rotation, double duration, Profile profile)
        {
            var stream = input->streams[index];
            var codec = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
            _timeBase = stream->time_base;
            // For example, a start of 1,000,000 microseconds in a 1/90000 time base becomes 90000.
            _origin = input->start_time == ffmpeg.AV_NOPTS_VALUE ? 0 : ffmpeg.av_rescale_q(
                input->start_time, ffmpeg.av_get_time_base_q(), _timeBase);
            _video = video; _rotation = rotation; _duration = duration; _profile = profile;
            try
            {
                if (codec == null) throw new InvalidOperationException("The recording's codec cannot be decoded.");
                _context = ffmpeg.avcodec_alloc_context3(codec);
                _decoded = ffmpeg.av_frame_alloc();
                _filtered = ffmpeg.av_frame_alloc();
                if (_context == null || _decoded == null || _filtered == null) throw new OutOfMemoryException();
                Check(ffmpeg.avcodec_parameters_to_context(_context, stream->codecpar), "Read decoder parameters");
                _context->pkt_timebase = _timeBase;
                _context->thread_count = Math.Clamp(Environment.ProcessorCount, 1, 8);
                Check(ffmpeg.avcodec_open2(_context, codec, null), "Open recording decoder");
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Sends one packet, or null to flush, and then receives every frame the decoder has ready.
        /// The filter graph is built from the first decoded frame. The keep-reference flag leaves
        /// _decoded owned here, so it is unreferenced after draining. An end-of-stream result from
        /// the filter source is tolerated.
        /// </summary>
        internal void Send(AVPacket* packet, Writer writer)
        {
            Check(ffmpeg.avcodec_send_packet(_context, packet), "Decode timeline packet");
            while (true)
            {
                var received = ffmpeg.avcodec_receive_frame(_context, _decoded);
                if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) break;
                Check(received, "Receive decoded timeline frame");
                var pts = _decoded->best_effort_timestamp;
                // A missing timestamp continues from the previous one. A frame at 3000 lasting
                // 3000 leads to 6000, and a step of at least 1 is always used.
                _decoded->pts = pts == ffmpeg.AV_NOPTS_VALUE ? _nextPts : pts - _origin;
                _nextPts = _decoded->pts + Math.Max(1, _decoded->duration);
                if (_graph == null) CreateFilters(_decoded);
                // 8 is AV_BUFFERSRC_FLAG_KEEP_REF.
                received = ffmpeg.av_buffersrc_add_frame_flags(_source, _decoded, 8);
                if (received != ffmpeg.AVERROR_EOF)
                    Check(received, "Filter timeline source");
                Drain(writer);
                ffmpeg.av_frame_unref(_decoded);
            }
            if (packet == null && _graph != null)
            {
                // A null frame marks the end of input for the filter graph, so it releases any
                // frames it still holds.
                Check(ffmpeg.av_buffersrc_add_frame_flags(_source, null, 0), "Flush timeline filters");
                Drain(writer);
            }
        }

        /// <summary>
        /// Moves every ready frame from the sink to Writer.Accept, then releases it before reading
        /// the next.
        /// </summary>
        private void Drain(Writer writer)
        {
            while (true)
            {
                var received = ffmpeg.av_buffersink_get_frame(_sink, _filtered);
                if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) break;
                Check(received, "Read filtered timeline frame");
                writer.Accept(_filtered, _video);
                ffmpeg.av_frame_unref(_filtered);
            }
        }

        /// <summary>
        /// The free functions take a pointer to a pointer, so fields are copied to locals first.
        /// The fields are then nulled, so a second call frees nothing.
        /// </summary>
        public void Dispose()
        {
            var context = _context; ffmpeg.avcodec_free_context(&context); _context = null;
            var graph = _graph; ffmpeg.avfilter_graph_free(&graph); _graph = null;
            var decoded = _decoded; ffmpeg.av_frame_free(&decoded); _decoded = null;
            var filtered = _filtered; ffmpeg.av_frame_free(&filtered); _filtered = null;
        }
    }
}
