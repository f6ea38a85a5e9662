/*
 * Cuts, retimes and re-encodes one source file in a single FFmpeg pass. Execute builds the kept
 * segments with their output offsets, opens the input decoders, and OpenOutput builds one filter
 * graph and encoder per kept stream before writing the header. The read loop feeds packets to
 * Decode, which drops frames outside the segments, restamps the rest onto the output timeline and
 * pushes them into the filter; Filter draws on each video frame and hands it to Encode, which
 * writes packets to the muxer. Decoders, filters and encoders are flushed in that order at the
 * end, and Close releases everything even after a failure.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using JalneTro.Models;

namespace JalneTro.Exporter;

/// <summary>
/// The transcoding pass: decode the source, keep the timeline's segments, run the video filter,
/// draw transitions, effects, widgets and the Free watermark on each frame, and encode.
/// </summary>
partial class Transcoder
{
    /// <summary>
    /// Passed to av_buffersrc_add_frame_flags in Decode so the buffer source takes its own
    /// reference, which lets Decode unref the decoder's frame straight after.
    /// </summary>
    private const int KeepReference = 8; // AV_BUFFERSRC_FLAG_KEEP_REF

    /// <summary>
    /// Keyed by output video pts: the source time and the timeline time of that frame. Decode fills
    /// it and DrawFrame removes the entry once the frame comes out of the filter.
    /// </summary>
    private readonly Dictionary<long, (TimeSpan Source, TimeSpan Timeline)> _frameTimes = new();
    /// <summary>
    /// Source start and end in seconds, plus OutBase, the output second at which that segment
    /// begins.
    /// </summary>
    private List<(double Start, double End, double OutBase)> _segments = new();
    private CutTransitionExport? _transitions;
    private AVRational _videoTimeBase;
    /// <summary>
    /// Starts at MinValue so that the first video frame's pts is always accepted as increasing.
    /// </summary>
    private long _lastVideoPts = long.MinValue;
    /// <summary>
    /// Running count of audio samples sent to the filter, used as the next audio frame's pts.
    /// </summary>
    private long _audioSamples;
    /// <summary>
    /// Input stream indexes; -1 means the stream is absent or not exported.
    /// </summary>
    private int _videoIndex = -1, _audioIndex = -1;
    private bool _videoDone, _audioDone;

    /// <summary>
    /// Returns 0 on success, otherwise the FFmpeg error code (LastErrorCode, with LastErrorStage
    /// naming the step). Cancellation is thrown.
    /// </summary>
    public unsafe int Execute(string input, string output, string? resources, CancellationToken token)
    {
        // Zero-length and inverted segments are dropped before the order check and the segment
        // list are built.
        var sequence = KeepSegments?.Where(segment => segment.End > segment.Start).ToList()
            ?? new List<(double Start, double End)>();
        // Clips moved out of source order (or repeated) are rendered one by one and joined.
        if (sequence.Zip(sequence.Skip(1)).Any(pair => pair.Second.Start < pair.First.End))
            return ExecuteOrdered(input, output, resources, sequence, ClipAudio, token);

        // From here on the segments are in source order without overlap, which Decode relies on to
        // stop a stream once it passes the last segment's end.
        _resxPath = resources;
        _filePath = ProjectVideoFile ?? input;
        _verifiedPro = !IsTrial;
        widgetConfigs = WidgetConfigs?.ToList() ?? GetWidgetConfig(resources!, input);
        AVPacket* packet = null;
        try
        {
            if (!string.IsNullOrEmpty(resources))
                _exportTelemetry.SetupTelemetryAsync(resources, _filePath).GetAwaiter().GetResult();

            // Opening the input sets fps and the video time base, which the segment table, the
            // filters and the progress count below all need.
            OpenInput(input);
            double fullDuration = ifmt_ctx->duration > 0 ? ifmt_ctx->duration / (double)ffmpeg.AV_TIME_BASE : 0;
            double outBase = 0;
            // Each segment's OutBase is the sum of the kept lengths before it: (10,20) and (30,35)
            // give (10,20,0) and (30,35,10), and outBase ends at 15.
            foreach (var (start, end) in sequence)
            {
                _segments.Add((start, end, outBase));
                outBase += end - start;
            }
            // With nothing to cut, one segment spanning the whole source keeps every frame, and
            // its End never lets Decode mark a stream done before EOF.
            if (_segments.Count == 0)
                _segments.Add((0, double.MaxValue, 0));
            totalKeptSeconds = sequence.Count > 0 ? outBase : fullDuration;
            // Must run before OpenOutput, because CreateFilter puts clipGainFilter into the audio
            // graph.
            clipGainFilter = BuildClipGainFilter(sequence, ClipAudio);

            OpenOutput(output);
            if (CutTransitions.Count > 0 && OutputKind == ExportOutputKind.VideoWithWidgets)
                _transitions = new CutTransitionExport(input, CutTransitions.OrderBy(cut => cut.Start).ToList(), token);

            progress = new TranscodeProgress(TranscodeProgress.CalculateTotalFrames(
                sequence.Count > 0 ? totalKeptSeconds : 0, fullDuration, fps)) { ExportId = ExportId };
            progress.ProgressChanged += Progress_ProgressChanged;

            packet = ffmpeg.av_packet_alloc();
            // Stops once video is done and audio is either done or absent; _audioDone is already
            // true when there is no audio stream.
            while (!_videoDone || (_audioIndex >= 0 && !_audioDone))
            {
                token.ThrowIfCancellationRequested();
                int read = ffmpeg.av_read_frame(ifmt_ctx, packet);
                if (read == ffmpeg.AVERROR_EOF) break;
                Check(read, "read");
                int index = packet->stream_index;
                // Packets of streams without an output stream are dropped; the bounds check comes
                // first so the index array is never read past its end.
                if (index >= ifmt_ctx->nb_streams || _outputStreamIndexes![index] < 0)
                {
                    ffmpeg.av_packet_unref(packet);
                    continue;
                }
                // The packet pts is kept on the stream context, which ResolveFramePts receives
                // when the decoded frame is stamped.
                stream_ctx[index].packet_pts = packet->pts;
                stream_ctx[index].has_packet_pts = packet->pts != ffmpeg.AV_NOPTS_VALUE ? 1 : 0;
                int sent = ffmpeg.avcodec_send_packet(stream_ctx[index].dec_ctx, packet);
                // The packet is reused for the next read, so its reference is dropped whether or
                // not the decoder accepted it.
                ffmpeg.av_packet_unref(packet);
                // A damaged packet is skipped like the players do; anything else stops the export.
                if (sent != ffmpeg.AVERROR_INVALIDDATA)
                    Check(sent, "decode");
                Decode(index, token);
            }

            // Flushes in pipeline order for each stream: a null packet drains the decoder, a null
            // frame marks the filter's end, and a null frame to Encode drains the encoder.
            foreach (int index in validStreams)
            {
                Check(ffmpeg.avcodec_send_packet(stream_ctx[index].dec_ctx, null), "flush decoder");
                Decode(index, token);
                Check(ffmpeg.av_buffersrc_add_frame_flags(filter_ctx[index].buffersrc_ctx, null, 0), "flush filter");
                Filter(index, token);
                Encode(index, null);
            }
            Check(ffmpeg.av_write_trailer(ofmt_ctx), "finish output");
            return 0;
        }
        catch (InvalidOperationException ex) when (LastErrorCode < 0)
        {
            App.Log.Error($"Export failed at {LastErrorStage}: {ex.Message}");
            return LastErrorCode;
        }
        finally
        {
            // Runs on success, failure and cancellation alike; Close has to cope with any amount
            // of partial setup.
            ffmpeg.av_packet_free(&packet);
            if (progress != null)
                progress.ProgressChanged -= Progress_ProgressChanged;
            Close();
        }
    }

    /// <summary>
    /// FFmpeg reports errors as negative values; the code and stage stay readable after the throw
    /// so Execute can return them.
    /// </summary>
    private unsafe void Check(int result, string stage)
    {
        if (result >= 0) return;
        LastErrorCode = result;
        LastErrorStage = stage;
        throw new InvalidOperationException($"{stage}: {GetErrorMessage(result)}");
    }

    private unsafe void OpenInput(string input)
    {
        AVFormatContext* context = null;
        // A local pointer is needed because avformat_open_input writes through its address.
        Check(ffmpeg.avformat_open_input(&context, input, null, null), "open input");
        ifmt_ctx = context;
        Check(ffmpeg.avformat_find_stream_info(ifmt_ctx, null), "read input");
        // av_find_best_stream returns a negative error when no stream fits, so a source without
        // video fails here.
        _videoIndex = ffmpeg.av_find_best_stream(ifmt_ctx, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
        Check(_videoIndex, "find video");
        // Overlay-only outputs carry no sound.
        if (OutputKind == ExportOutputKind.VideoWithWidgets)
            _audioIndex = ffmpeg.av_find_best_stream(ifmt_ctx, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, null, 0);
        // Any negative result, including "no stream", collapses to -1 so later checks only need
        // index >= 0.
        if (_audioIndex < 0)
            _audioIndex = -1;

        int count = (int)ifmt_ctx->nb_streams;
        // av_calloc zeroes both arrays, so Close can free every slot even if setup stops halfway.
        stream_ctx = (StreamContext*)ffmpeg.av_calloc((ulong)count, (ulong)sizeof(StreamContext));
        filter_ctx = (FilteringContext*)ffmpeg.av_calloc((ulong)count, (ulong)sizeof(FilteringContext));
        // Maps input stream index to output stream index; -1 marks a stream whose packets are
        // skipped.
        _outputStreamIndexes = Enumerable.Repeat(-1, count).ToArray();
        // Video goes first, so it becomes output stream 0 and audio, when present, output stream
        // 1.
        foreach (int index in new[] { _videoIndex, _audioIndex }.Where(index => index >= 0))
        {
            AVStream* stream = ifmt_ctx->streams[index];
            AVCodec* codec = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
            if (codec == null)
                Check(ffmpeg.AVERROR_DECODER_NOT_FOUND, "find decoder");
            AVCodecContext* decoder = ffmpeg.avcodec_alloc_context3(codec);
            // Stored before the next Check can throw, so Close frees the context on failure.
            stream_ctx[index].dec_ctx = decoder;
            stream_ctx[index].dec_frame = ffmpeg.av_frame_alloc();
            Check(ffmpeg.avcodec_parameters_to_context(decoder, stream->codecpar), "read decoder settings");
            // Makes the decoder's frame timestamps come out in the stream's time base.
            decoder->pkt_timebase = stream->time_base;
            if (index == _videoIndex)
                decoder->framerate = ffmpeg.av_guess_frame_rate(ifmt_ctx, stream, null);
            decoder->thread_count = Math.Clamp(Environment.ProcessorCount, 1, 8);
            Check(ffmpeg.avcodec_open2(decoder, codec, null), "open decoder");
            // validStreams.Count at this point is the output index this stream will get, since
            // OpenOutput adds output streams in validStreams order.
            _outputStreamIndexes[index] = validStreams.Count;
            validStreams.Add(index);
        }

        AVStream* video = ifmt_ctx->streams[_videoIndex];
        _sourceWidth = video->codecpar->width;
        _sourceHeight = video->codecpar->height;
        fps = ffmpeg.av_q2d(stream_ctx[_videoIndex].dec_ctx->framerate);
        // Falls back to 1/90000 when the stream's time base is missing or invalid; the filter
        // source, encoder and pts mapping all use this value.
        _videoTimeBase = video->time_base.num > 0 && video->time_base.den > 0
            ? video->time_base
            : new AVRational { num = 1, den = 90000 };
        _audioDone = _audioIndex < 0;
    }

    private unsafe void OpenOutput(string output)
    {
        AVFormatContext* context = null;
        // With no format given, FFmpeg picks the container from the output file name.
        Check(ffmpeg.avformat_alloc_output_context2(&context, null, null, output), "create output");
        ofmt_ctx = context;
        foreach (int index in validStreams)
        {
            bool isVideo = index == _videoIndex;
            AVCodecContext* decoder = stream_ctx[index].dec_ctx;
            // The filter is built first because the video encoder takes its size and pixel format
            // from the configured buffer sink.
            CreateFilter(index, isVideo);

            AVCodec* encoder = isVideo ? FindVideoEncoder() : ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_AAC);
            if (encoder == null)
                Check(ffmpeg.AVERROR_ENCODER_NOT_FOUND, "find encoder");
            AVCodecContext* context2 = ffmpeg.avcodec_alloc_context3(encoder);
            stream_ctx[index].enc_ctx = context2;
            AVFilterContext* sink = filter_ctx[index].buffersink_ctx;
            AVDictionary* options = null;
            if (isVideo)
            {
                context2->width = ffmpeg.av_buffersink_get_w(sink);
                context2->height = ffmpeg.av_buffersink_get_h(sink);
                context2->pix_fmt = (AVPixelFormat)ffmpeg.av_buffersink_get_format(sink);
                context2->sample_aspect_ratio = new AVRational { num = 1, den = 1 };
                // Encoder and filter share the input time base, so pts set in Decode pass through
                // unchanged.
                context2->time_base = _videoTimeBase;
                context2->framerate = decoder->framerate;
                ConfigureEncoderOptions(encoder, &options);
                if (JalneTro.Classes.DesktopDistribution.IsMacAppStore && GetOutputPixelFormat() == AVPixelFormat.AV_PIX_FMT_YUV420P)
                    ConfigureStoreMp4Encoder(context2, &options);
            }
            else
            {
                context2->sample_rate = decoder->sample_rate;
                context2->sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_FLTP;
                // A time base of one over the sample rate makes audio pts a sample count, matching
                // the _audioSamples stamping in Decode.
                context2->time_base = new AVRational { num = 1, den = decoder->sample_rate };
                context2->bit_rate = 192_000;
                // The default layout for one or two channels agrees with the mono or stereo
                // aformat that CreateFilter appended.
                ffmpeg.av_channel_layout_default(&context2->ch_layout, Math.Clamp(decoder->ch_layout.nb_channels, 1, 2));
            }
            if ((ofmt_ctx->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
                context2->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            int opened = ffmpeg.avcodec_open2(context2, encoder, &options);
            // The options dictionary is freed whether or not the encoder opened; Check runs
            // afterwards.
            ffmpeg.av_dict_free(&options);
            Check(opened, "open encoder");
            // For a fixed frame size encoder such as AAC, the sink hands out frames of exactly
            // frame_size samples.
            if (!isVideo && (encoder->capabilities & ffmpeg.AV_CODEC_CAP_VARIABLE_FRAME_SIZE) == 0)
                ffmpeg.av_buffersink_set_frame_size(sink, (uint)context2->frame_size);

            AVStream* stream = ffmpeg.avformat_new_stream(ofmt_ctx, null);
            if (stream == null)
                Check(ffmpeg.AVERROR(ffmpeg.ENOMEM), "add output stream");
            Check(ffmpeg.avcodec_parameters_from_context(stream->codecpar, context2), "describe output stream");
            // write_header may still change this time base, which is why Encode rescales each
            // packet into the stream's final one.
            stream->time_base = context2->time_base;
            filter_ctx[index].filtered_frame = ffmpeg.av_frame_alloc();
            filter_ctx[index].enc_pkt = ffmpeg.av_packet_alloc();
        }
        // Formats flagged NOFILE do their own I/O and get no file opened here.
        if ((ofmt_ctx->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
            Check(ffmpeg.avio_open(&ofmt_ctx->pb, output, ffmpeg.AVIO_FLAG_WRITE), "open output");
        Check(ffmpeg.avformat_write_header(ofmt_ctx, null), "write header");
    }

    /// <summary>
    /// Video: the export filter (scale, crop, rotation ...) then the encoder's pixel format.
    /// Audio: clip gains and the speed plan's tempo, then the AAC encoder's format. Frames enter
    /// already on the output timeline.
    /// </summary>
    private unsafe void CreateFilter(int index, bool isVideo)
    {
        var invariant = CultureInfo.InvariantCulture;
        AVCodecContext* decoder = stream_ctx[index].dec_ctx;
        string source, graph;
        if (isVideo)
        {
            // An unknown sample aspect ratio (numerator 0) is treated as square pixels.
            var aspect = decoder->sample_aspect_ratio.num > 0 ? decoder->sample_aspect_ratio : new AVRational { num = 1, den = 1 };
            source = string.Format(invariant, "video_size={0}x{1}:pix_fmt={2}:time_base={3}/{4}:pixel_aspect={5}/{6}",
                decoder->width, decoder->height, (int)decoder->pix_fmt, _videoTimeBase.num, _videoTimeBase.den, aspect.num, aspect.den);
            // The "null" filter passes frames through, keeping the graph valid when no export
            // filter is set.
            string baseFilter = string.IsNullOrWhiteSpace(video_filter) ? "null" : video_filter;
            // The final format filter fixes the sink's pixel format, which OpenOutput then copies
            // to the encoder.
            graph = baseFilter + ",format=" + ffmpeg.av_get_pix_fmt_name(GetOutputPixelFormat());
        }
        else
        {
            var layout = stackalloc byte[64];
            // av_channel_layout_describe writes a NUL-terminated text name into the 64-byte buffer
            // for the source arguments.
            ffmpeg.av_channel_layout_describe(&decoder->ch_layout, layout, 64);
            source = string.Format(invariant, "time_base=1/{0}:sample_rate={0}:sample_fmt={1}:channel_layout={2}",
                decoder->sample_rate, ffmpeg.av_get_sample_fmt_name(decoder->sample_fmt),
                Marshal.PtrToStringUTF8((nint)layout));
            string speed = BuildAudioSpeedFilter();
            // A speed filter equal to "anull" adds nothing and is left out; an empty chain falls
            // back to "anull".
            string chain = string.Join(",", new[] { clipGainFilter, speed == "anull" ? null : speed }
                .Where(part => !string.IsNullOrEmpty(part)));
            if (chain.Length == 0) chain = "anull";
            string format = string.Format(invariant, "aformat=sample_fmts=fltp:sample_rates={0}:channel_layouts={1}",
                decoder->sample_rate, decoder->ch_layout.nb_channels > 1 ? "stereo" : "mono");
            // The speed graph names its last pad [out]; the format conversion follows it.
            graph = chain.EndsWith("[out]", StringComparison.Ordinal)
                ? chain[..^5] + "[tempo];[tempo]" + format
                : chain + "," + format;
        }

        FilteringContext* filter = &filter_ctx[index];
        filter->filter_graph = ffmpeg.avfilter_graph_alloc();
        AVFilterContext* sourceContext = null, sinkContext = null;
        Check(ffmpeg.avfilter_graph_create_filter(&sourceContext, ffmpeg.avfilter_get_by_name(isVideo ? "buffer" : "abuffer"),
            "in", source, null, filter->filter_graph), "create filter source");
        Check(ffmpeg.avfilter_graph_create_filter(&sinkContext, ffmpeg.avfilter_get_by_name(isVideo ? "buffersink" : "abuffersink"),
            "out", null, null, filter->filter_graph), "create filter sink");
        filter->buffersrc_ctx = sourceContext;
        filter->buffersink_ctx = sinkContext;
        AVFilterInOut* outputs = ffmpeg.avfilter_inout_alloc();
        AVFilterInOut* inputs = ffmpeg.avfilter_inout_alloc();
        try
        {
            // In the graph text, "in" labels the buffer source's output and "out" the buffer
            // sink's input, per avfilter_graph_parse_ptr.
            outputs->name = ffmpeg.av_strdup("in");
            outputs->filter_ctx = sourceContext;
            inputs->name = ffmpeg.av_strdup("out");
            inputs->filter_ctx = sinkContext;
            // The graph text is part of the stage so a failed parse shows what was parsed.
            Check(ffmpeg.avfilter_graph_parse_ptr(filter->filter_graph, graph, &inputs, &outputs, null), "parse filter " + graph);
            Check(ffmpeg.avfilter_graph_config(filter->filter_graph, null), "configure filter");
        }
        finally
        {
            // Both lists are freed whether parsing succeeded or failed.
            ffmpeg.avfilter_inout_free(&inputs);
            ffmpeg.avfilter_inout_free(&outputs);
        }
    }

    /// <summary>
    /// Moves decoded frames onto the output timeline: frames outside every kept segment are
    /// dropped, video follows the speed plan, and audio is laid end to end.
    /// </summary>
    private unsafe void Decode(int index, CancellationToken token)
    {
        StreamContext* context = &stream_ctx[index];
        AVFrame* frame = context->dec_frame;
        AVStream* stream = ifmt_ctx->streams[index];
        bool isVideo = index == _videoIndex;
        while (true)
        {
            // Drains every frame the decoder has ready; EAGAIN means it needs another packet, EOF
            // that it has been flushed.
            int received = ffmpeg.avcodec_receive_frame(context->dec_ctx, frame);
            if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) return;
            Check(received, "decode");
            token.ThrowIfCancellationRequested();
            AVRational timeBase = GetFrameTimeBase(context->dec_ctx, stream);
            long duration = GetFrameDurationPts(frame, context->dec_ctx, timeBase);
            long pts = ResolveFramePts(context, frame, context->dec_ctx, timeBase);
            // Source time is measured from the stream's start time, or from 0 when the stream has
            // none.
            long start = stream->start_time == ffmpeg.AV_NOPTS_VALUE ? 0 : stream->start_time;
            double source = (pts - start) * ffmpeg.av_q2d(timeBase);
            // Segments are half-open, [Start, End). With no match FirstOrDefault yields (0, 0, 0),
            // which the next test recognises by End not exceeding Start.
            var segment = _segments.FirstOrDefault(item => source >= item.Start && source < item.End);
            if (segment.End <= segment.Start)
            {
                // Because segments are in source order, a frame past the last End means no later
                // frame of this stream is kept either.
                if (source >= _segments[^1].End)
                {
                    if (isVideo) _videoDone = true;
                    else _audioDone = true;
                }
                ffmpeg.av_frame_unref(frame);
                continue;
            }

            // With segments (10,20,0) and (30,35,10), a frame at source 32.5 s lands at timeline
            // 32.5 - 30 + 10 = 12.5 s.
            double timeline = source - segment.Start + segment.OutBase;
            if (isVideo)
            {
                double outputSeconds = TelemetrySpeedTreatment.MapTimelineToOutput(SpeedPlan, TimeSpan.FromSeconds(timeline)).TotalSeconds;
                // In a 1/90000 time base, an output time of 12.5 s becomes pts 1,125,000.
                long outputPts = (long)Math.Round(outputSeconds / ffmpeg.av_q2d(_videoTimeBase));
                // Rounding or the speed plan can give equal or falling values; bumping by one
                // keeps video pts strictly increasing for the encoder.
                if (outputPts <= _lastVideoPts)
                    outputPts = _lastVideoPts + 1;
                _lastVideoPts = outputPts;
                frame->pts = outputPts;
                // The decoded duration is rescaled to the output time base and kept at least 1.
                frame->duration = Math.Max(1, ffmpeg.av_rescale_q(duration, timeBase, _videoTimeBase));
                _frameTimes[outputPts] = (TimeSpan.FromSeconds(source), TimeSpan.FromSeconds(timeline));
            }
            else
            {
                // Audio is stamped by sample count, so kept pieces join with no gap; any tempo
                // change happens in the filter graph.
                frame->pts = _audioSamples;
                _audioSamples += frame->nb_samples;
            }
            Check(ffmpeg.av_buffersrc_add_frame_flags(filter_ctx[index].buffersrc_ctx, frame, KeepReference), "filter");
            ffmpeg.av_frame_unref(frame);
            // The filter is drained after every frame, so filtered frames reach the encoder as
            // they are produced.
            Filter(index, token);
        }
    }

    private unsafe void Filter(int index, CancellationToken token)
    {
        FilteringContext* filter = &filter_ctx[index];
        AVFrame* frame = filter->filtered_frame;
        while (true)
        {
            int received = ffmpeg.av_buffersink_get_frame(filter->buffersink_ctx, frame);
            // EAGAIN means the graph needs more input; EOF comes only after the flush frame.
            if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) return;
            Check(received, "filter");
            token.ThrowIfCancellationRequested();
            // Cleared so the encoder chooses its own frame types instead of following the
            // decoder's.
            frame->pict_type = AVPictureType.AV_PICTURE_TYPE_NONE;
            if (index == _videoIndex)
            {
                DrawFrame(frame);
                progress?.OnVideoFramePts();
            }
            Encode(index, frame);
            ffmpeg.av_frame_unref(frame);
        }
    }

    /// <summary>
    /// Cut transitions and video effects apply to the edited video only; the widget overlay (and
    /// the Free watermark) to every kind.
    /// </summary>
    private unsafe void DrawFrame(AVFrame* frame)
    {
        // Frames out of the filter may share their buffers, and the drawing below writes in place.
        Check(ffmpeg.av_frame_make_writable(frame), "prepare frame");
        // Removing the entry keeps the map from growing; with no entry for this pts, both times
        // are taken from the pts itself.
        if (!_frameTimes.Remove(frame->pts, out var times))
        {
            var fallback = TimeSpan.FromSeconds(frame->pts * ffmpeg.av_q2d(_videoTimeBase));
            times = (fallback, fallback);
        }
        TimeSpan effectTime = times.Timeline + _effectsTimelineOffset;
        if (OutputKind == ExportOutputKind.VideoWithWidgets)
        {
            _transitions?.Apply(frame, frame, effectTime);
            var effect = VideoEffectFrame.At(VideoEffects, effectTime);
            if (effect.IsActive && frame->format == (int)AVPixelFormat.AV_PIX_FMT_YUV420P)
            {
                // Chroma planes of YUV420P are half size, rounded up: 1921 × 1081 gives 961 × 541.
                int chromaWidth = (frame->width + 1) / 2, chromaHeight = (frame->height + 1) / 2;
                effect.Apply(frame->data[0], frame->width, frame->height, frame->linesize[0], 1, true);
                effect.Apply(frame->data[1], chromaWidth, chromaHeight, frame->linesize[1], 1, false, -1);
                effect.Apply(frame->data[2], chromaWidth, chromaHeight, frame->linesize[2], 1, false, 1);
            }
        }
        // The overlay is drawn on every output kind, after any transition and effect.
        GetOverlayImage(frame, _videoTimeBase, (uint)_videoIndex, widgetConfigs, times.Source, times.Timeline);
    }

    private unsafe void Encode(int index, AVFrame* frame)
    {
        AVCodecContext* encoder = stream_ctx[index].enc_ctx;
        AVPacket* packet = filter_ctx[index].enc_pkt;
        int outputIndex = _outputStreamIndexes![index];
        // A null frame puts the encoder into draining mode, which the flush in Execute relies on.
        Check(ffmpeg.avcodec_send_frame(encoder, frame), "encode");
        while (true)
        {
            int received = ffmpeg.avcodec_receive_packet(encoder, packet);
            if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) return;
            Check(received, "encode");
            packet->stream_index = outputIndex;
            // Converts from the encoder's time base to the muxer stream's, which write_header may
            // have changed.
            ffmpeg.av_packet_rescale_ts(packet, encoder->time_base, ofmt_ctx->streams[outputIndex]->time_base);
            // av_interleaved_write_frame takes the packet's data and resets it, so the same packet
            // is reused on the next pass.
            Check(ffmpeg.av_interleaved_write_frame(ofmt_ctx, packet), "write output");
        }
    }

    private unsafe void Close()
    {
        _transitions?.Dispose();
        _transitions = null;
        // stream_ctx is null when opening the input failed before the arrays were allocated.
        if (stream_ctx != null)
        {
            // Only slots of streams in validStreams were set up; the free calls accept the null
            // pointers left by setup that stopped early.
            foreach (int index in validStreams)
            {
                ffmpeg.avcodec_free_context(&stream_ctx[index].dec_ctx);
                ffmpeg.avcodec_free_context(&stream_ctx[index].enc_ctx);
                ffmpeg.av_frame_free(&stream_ctx[index].dec_frame);
                ffmpeg.avfilter_graph_free(&filter_ctx[index].filter_graph);
                ffmpeg.av_frame_free(&filter_ctx[index].filtered_frame);
                ffmpeg.av_packet_free(&filter_ctx[index].enc_pkt);
            }
            ffmpeg.av_free(stream_ctx);
            ffmpeg.av_free(filter_ctx);
            stream_ctx = null;
            filter_ctx = null;
        }
        if (ofmt_ctx != null)
        {
            // The output file handle is closed only when OpenOutput could have opened one.
            if ((ofmt_ctx->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
                ffmpeg.avio_closep(&ofmt_ctx->pb);
            ffmpeg.avformat_free_context(ofmt_ctx);
            ofmt_ctx = null;
        }
        // avformat_close_input needs the address of a pointer, so the field is copied to a local
        // and then cleared.
        AVFormatContext* input = ifmt_ctx;
        ffmpeg.avformat_close_input(&input);
        ifmt_ctx = null;
        // The scaler, the staging buffer and the overlay renderer are released too, and their
        // fields are reset.
        ffmpeg.sws_freeContext(_alphaScaleContext);
        _alphaScaleContext = null;
        ffmpeg.av_free(_rgbaStaging);
        _rgbaStaging = null;
        _rgbaStagingSize = 0;
        _overlayFrameRenderer.Dispose();
    }
}
