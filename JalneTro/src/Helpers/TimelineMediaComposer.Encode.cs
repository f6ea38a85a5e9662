/*
 * Sets up the encoding side of timeline composing. Rotation reads a stream's display matrix.
 * Writer opens an MP4 file with H.264 video and stereo AAC audio encoders and sends packets
 * through Encode. Decoder.CreateFilters builds a per-decoder filter graph that rotates, trims,
 * scales and converts frames to the exact formats those encoders were opened with: yuv420p at the
 * profile size, and 48 kHz float-planar stereo. AudioFrame and Encode rely on _audio, _packet and
 * _output, so Writer's constructor must complete first; Dispose releases everything and also runs
 * when construction fails partway.
 */
using System.Globalization;
using FFmpeg.AutoGen;

namespace JalneTro.Helpers;

/// <summary>
/// The FFmpeg encode and filter half of the composer: the output writer (H.264 video at the
/// profile's size and rate, 48 kHz stereo AAC) and each decoder's filter graph.
/// </summary>
static unsafe partial class TimelineMediaComposer
{
    /// <summary>
    /// Clockwise display rotation of a stream, snapped to 0, 90, 180 or 270 degrees.
    /// </summary>
    private static int Rotation(AVStream* stream)
    {
        var side = ffmpeg.av_packet_side_data_get(stream->codecpar->coded_side_data,
            stream->codecpar->nb_coded_side_data, AVPacketSideDataType.AV_PKT_DATA_DISPLAYMATRIX);
        // The display matrix has nine 32-bit entries, so shorter or missing data counts as no
        // rotation.
        if (side == null || side->data == null || side->size < 9 * sizeof(int)) return 0;
        // The matrix gives the counter-clockwise angle; -90 means the picture must turn 90°
        // clockwise to stand upright.
        var angle = -ffmpeg.av_display_rotation_get(*(int_array9*)side->data);
        // A non-finite angle, such as from a degenerate matrix, counts as no rotation.
        if (!double.IsFinite(angle)) return 0;
        // Rounds to the nearest quarter turn and wraps. Example: 87.5 gives 90; -90 gives -90,
        // which the next line turns into 270; 450 gives 90.
        var degrees = (int)Math.Round(angle / 90) * 90 % 360;
        return degrees < 0 ? degrees + 360 : degrees;
    }

    private sealed partial class Writer
    {
        internal Writer(string path, Profile profile, CancellationToken token)
        {
            _profile = profile;
            _token = token;
            try
            {
                AVFormatContext* output = null;
                // The container is always MP4, whatever the path's extension.
                Check(ffmpeg.avformat_alloc_output_context2(&output, null, "mp4", path), "Create timeline recording");
                _output = output;

                // Prefers libx264 and falls back to any registered H.264 encoder.
                var h264 = ffmpeg.avcodec_find_encoder_by_name("libx264");
                if (h264 == null) h264 = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_H264);
                var aac = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_AAC);
                if (h264 == null || aac == null)
                    throw new InvalidOperationException("No H.264 or AAC encoder is available.");

                _video = ffmpeg.avcodec_alloc_context3(h264);
                _audio = ffmpeg.avcodec_alloc_context3(aac);
                if (_video == null || _audio == null) throw new OutOfMemoryException();
                // One tick per frame: WriteVideo numbers the frames.
                _video->width = profile.Width;
                _video->height = profile.Height;
                _video->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
                // The reciprocal of the frame rate. Example: a rate of 30000/1001 gives a time
                // base of 1001/30000.
                _video->time_base = new AVRational { num = profile.RateDenominator, den = profile.RateNumerator };
                _video->framerate = profile.Rate;
                _video->sample_aspect_ratio = new AVRational { num = 1, den = 1 };
                _audio->sample_rate = 48_000;
                _audio->sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_FLTP;
                _audio->time_base = new AVRational { num = 1, den = 48_000 };
                _audio->bit_rate = 192_000;
                // The default two-channel layout is stereo.
                ffmpeg.av_channel_layout_default(&_audio->ch_layout, 2);
                // Containers that want codec headers in extradata rather than in the stream need
                // both encoders to emit global headers.
                if ((_output->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
                {
                    _video->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
                    _audio->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
                }
                AVDictionary* options = null;
                ffmpeg.av_dict_set(&options, "preset", "fast", 0);
                // preset and crf are libx264 options; a fallback encoder that does not know them
                // leaves them in the dictionary.
                ffmpeg.av_dict_set(&options, "crf", "18", 0);
                var opened = ffmpeg.avcodec_open2(_video, h264, &options);
                // Freed before the Check so a failed open does not leak the dictionary.
                ffmpeg.av_dict_free(&options);
                Check(opened, "Open timeline video encoder");
                Check(ffmpeg.avcodec_open2(_audio, aac, null), "Open timeline audio encoder");

                // Video is added first and audio second, so stream 0 is video and stream 1 is
                // audio; the index passed to Encode must follow this order.
                foreach (var encoder in new[] { (nint)_video, (nint)_audio })
                {
                    var stream = ffmpeg.avformat_new_stream(_output, null);
                    if (stream == null) throw new OutOfMemoryException();
                    Check(ffmpeg.avcodec_parameters_from_context(stream->codecpar, (AVCodecContext*)encoder), "Describe timeline stream");
                    // The muxer may change this in avformat_write_header, which is why Encode
                    // rescales to the stream's time base instead of the encoder's.
                    stream->time_base = ((AVCodecContext*)encoder)->time_base;
                }
                Check(ffmpeg.avio_open(&_output->pb, path, ffmpeg.AVIO_FLAG_WRITE), "Write timeline recording");
                Check(ffmpeg.avformat_write_header(_output, null), "Start timeline recording");

                // Starts with room for one sample and grows as audio is written into it.
                _fifo = ffmpeg.av_audio_fifo_alloc(_audio->sample_fmt, _audio->ch_layout.nb_channels, 1);
                _packet = ffmpeg.av_packet_alloc();
                _lastVideo = ffmpeg.av_frame_alloc();
                if (_fifo == null || _packet == null || _lastVideo == null) throw new OutOfMemoryException();
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// An empty audio frame of count samples in the encoder's format and layout.
        /// </summary>
        private AVFrame* AudioFrame(int count)
        {
            var frame = ffmpeg.av_frame_alloc();
            if (frame == null) throw new OutOfMemoryException();
            frame->nb_samples = count;
            frame->format = (int)_audio->sample_fmt;
            frame->sample_rate = _audio->sample_rate;
            Check(ffmpeg.av_channel_layout_copy(&frame->ch_layout, &_audio->ch_layout), "Describe timeline audio");
            // On failure the frame is freed before Check throws, so nothing leaks; on success the
            // caller owns the returned frame.
            var result = ffmpeg.av_frame_get_buffer(frame, 0);
            if (result < 0) ffmpeg.av_frame_free(&frame);
            Check(result, "Allocate timeline audio");
            return frame;
        }

        /// <summary>
        /// Sends a frame (null flushes) and writes every packet the encoder returns to the stream
        /// at index.
        /// </summary>
        private void Encode(AVCodecContext* encoder, AVFrame* frame, int index)
        {
            Check(ffmpeg.avcodec_send_frame(encoder, frame), "Encode timeline frame");
            while (true)
            {
                var received = ffmpeg.avcodec_receive_packet(encoder, _packet);
                // EAGAIN means the encoder needs more input, and EOF means a flush has drained it;
                // neither is an error.
                if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) return;
                Check(received, "Receive timeline packet");
                _packet->stream_index = index;
                // Converts from the encoder's time base to the stream's time base, which may
                // differ after the header is written.
                ffmpeg.av_packet_rescale_ts(_packet, encoder->time_base, _output->streams[index]->time_base);
                Check(ffmpeg.av_interleaved_write_frame(_output, _packet), "Write timeline packet");
            }
        }

        public void Dispose()
        {
            // Each field is copied to a local because the free functions need a pointer's address,
            // and a field of a class cannot have its address taken without fixed. Nulling the
            // fields makes a second Dispose harmless.
            var video = _video; ffmpeg.avcodec_free_context(&video); _video = null;
            var audio = _audio; ffmpeg.avcodec_free_context(&audio); _audio = null;
            if (_fifo != null) { ffmpeg.av_audio_fifo_free(_fifo); _fifo = null; }
            var packet = _packet; ffmpeg.av_packet_free(&packet); _packet = null;
            var last = _lastVideo; ffmpeg.av_frame_free(&last); _lastVideo = null;
            if (_output != null)
            {
                // The file is closed before the context that refers to it is freed.
                if (_output->pb != null) ffmpeg.avio_closep(&_output->pb);
                ffmpeg.avformat_free_context(_output);
                _output = null;
            }
        }
    }

    private sealed partial class Decoder
    {
        /// <summary>
        /// Video is turned upright and scaled to the profile size in 4:2:0; audio becomes 48 kHz
        /// stereo float planar. Both are cut at the recording's set duration.
        /// </summary>
        private void CreateFilters(AVFrame* frame)
        {
            // Invariant formatting keeps a period as the decimal separator in _duration, as the
            // filter option parser expects.
            var invariant = CultureInfo.InvariantCulture;
            string source, chain;
            if (_video)
            {
                // An unknown aspect ratio (numerator 0) is treated as square pixels.
                var aspect = frame->sample_aspect_ratio.num > 0 ? frame->sample_aspect_ratio : new AVRational { num = 1, den = 1 };
                source = string.Format(invariant, "video_size={0}x{1}:pix_fmt={2}:time_base={3}/{4}:pixel_aspect={5}/{6}",
                    frame->width, frame->height, frame->format, _timeBase.num, _timeBase.den, aspect.num, aspect.den);
                // Rotation comes before trim and scale, so scaling targets the upright picture.
                // Example: a 1920x1080 frame with rotation 90 becomes 1080x1920 before being
                // scaled to the profile size.
                var turn = _rotation switch
                {
                    90 => "transpose=clock,",
                    180 => "hflip,vflip,",
                    270 => "transpose=cclock,",
                    _ => string.Empty
                };
                // The scale is to the exact profile width and height, with no padding.
                chain = string.Format(invariant, "{0}trim=duration={1},scale={2}:{3},format=yuv420p",
                    turn, _duration, _profile.Width, _profile.Height);
            }
            else
            {
                var layout = stackalloc byte[64];
                // Writes the layout's text name into a 64-byte stack buffer, which is read back as
                // UTF-8 for abuffer's channel_layout option.
                ffmpeg.av_channel_layout_describe(&frame->ch_layout, layout, 64);
                source = string.Format(invariant, "time_base={0}/{1}:sample_rate={2}:sample_fmt={3}:channel_layout={4}",
                    _timeBase.num, _timeBase.den, frame->sample_rate,
                    ffmpeg.av_get_sample_fmt_name((AVSampleFormat)frame->format),
                    System.Runtime.InteropServices.Marshal.PtrToStringUTF8((nint)layout));
                chain = string.Format(invariant,
                    "atrim=duration={0},aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo", _duration);
            }

            _graph = ffmpeg.avfilter_graph_alloc();
            if (_graph == null) throw new OutOfMemoryException();
            AVFilterContext* sourceContext = null, sinkContext = null;
            Check(ffmpeg.avfilter_graph_create_filter(&sourceContext,
                ffmpeg.avfilter_get_by_name(_video ? "buffer" : "abuffer"), "in", source, null, _graph), "Create timeline filter source");
            Check(ffmpeg.avfilter_graph_create_filter(&sinkContext,
                ffmpeg.avfilter_get_by_name(_video ? "buffersink" : "abuffersink"), "out", null, null, _graph), "Create timeline filter sink");
            _source = sourceContext;
            _sink = sinkContext;

            var outputs = ffmpeg.avfilter_inout_alloc();
            var inputs = ffmpeg.avfilter_inout_alloc();
            try
            {
                // The names link the chain's unlabelled ends: "in" is the open output of the
                // source, "out" the open input of the sink. av_strdup is used because
                // avfilter_inout_free frees these names.
                outputs->name = ffmpeg.av_strdup("in");
                outputs->filter_ctx = _source;
                inputs->name = ffmpeg.av_strdup("out");
                inputs->filter_ctx = _sink;
                Check(ffmpeg.avfilter_graph_parse_ptr(_graph, chain, &inputs, &outputs, null), "Build timeline filters");
                Check(ffmpeg.avfilter_graph_config(_graph, null), "Configure timeline filters");
            }
            finally
            {
                // Runs whether or not parsing succeeded, releasing whatever entries the parser
                // left in the lists.
                ffmpeg.avfilter_inout_free(&inputs);
                ffmpeg.avfilter_inout_free(&outputs);
            }
        }
    }
}
