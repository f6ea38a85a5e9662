/*
 * Draws a rendered telemetry overlay onto decoded video frames and supplies the FFmpeg settings
 * that go with each export output kind. OutputKind selects the encoder, the pixel format, the
 * encoder options and the drawing path that GetOverlayImage takes for each frame. That path
 * updates the shared Telemetry singleton and renders the overlay bitmap. It then composites the
 * bitmap into RGBA or YUV 4:2:0 planes, replaces the frame with straight-alpha pixels, or writes a
 * luma matte. Timestamp helpers recover a usable PTS and duration when frame timing fields are
 * missing, keeping a predicted next PTS in each StreamContext, and string builders produce FFmpeg
 * filtergraph text for speed-ramped audio and for the intro blur and outro vignette on video.
 */
using Avalonia.Media.Imaging;
using Alvilix;
using Alvilix.Models;
using FFmpeg.AutoGen;
using PCLUntils;
using SkiaSharp;
using JalneTro.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using AVPixelFormatCS = FFmpeg.AutoGen.AVPixelFormat;

namespace JalneTro.Exporter;

unsafe class Transcoder
{
    private int _sourceWidth, _sourceHeight;
    private DateTime _videoCreationTime;
    private bool _hasVideoCreationTime;
    private int[] _outputStreamIndexes;
    /// <summary>
    /// Reused across frames through sws_getCachedContext, so a new scaler is only built when the
    /// size or destination format changes.
    /// </summary>
    private SwsContext* _alphaScaleContext;
    /// <summary>
    /// Tightly packed straight-alpha RGBA buffer, width*4 bytes per row, grown with av_realloc in
    /// CopyOverlayToAlphaFrame and never shrunk.
    /// </summary>
    private byte* _rgbaStaging;
    private int _rgbaStagingSize;
    public bool IsTrial { get; set; } = false;
    public Guid ExportId { get; set; }
    internal int LastErrorCode { get; private set; }
    internal string LastErrorStage { get; private set; }

    public JalneTro.Models.StoryPlan? StoryPlan { get; set; }
    public JalneTro.Models.TelemetrySpeedPlan? SpeedPlan { get; set; }
    public ExportOutputKind OutputKind { get; set; }
    public IReadOnlyList<Alvilix.Models.WidgetConfig> WidgetConfigs { get; set; }
    public IReadOnlyList<(double start, double end)> KeepSegments { get; set; }
    public string ChromaColor { get; set; } = "#00FF00";

    public event EventHandler<ProgressEventArgs>? ProgressChanged;
    /// <summary>
    /// Re-raises a progress event with this transcoder as the sender.
    /// </summary>
    void Progress_ProgressChanged(object sender, ProgressEventArgs e)
    {
        ProgressChanged?.Invoke(this, e);
    }
  
    readonly OverlayFrameRenderer _overlayFrameRenderer = new();
    /// <summary>
    /// "null" is FFmpeg's pass-through video filter; the constructor replaces it only with a
    /// non-empty string, and ParseSize treats "null" as no filter.
    /// </summary>
    string video_filter = "null";
    List<int> validStreams = new List<int>();

    public Transcoder() { }

    readonly Avalonia.Size? _outputSize;
    bool _verifiedPro;
    public Transcoder(string videoFilter, Avalonia.Size? outputSize = null)
    {
        if (!string.IsNullOrEmpty(videoFilter))
            video_filter = videoFilter;
        _outputSize = outputSize;
    }

    #region Time/PTS mapping
    // Convert seconds (fit the timeline) to PTS in stream->time_base
    long SecToPts(double sec, AVRational tb)
        => ffmpeg.av_rescale_q((long)Math.Round(sec * 1_000_000.0), ffmpeg.av_get_time_base_q(), tb);
    #endregion

    List<WidgetConfig> widgetConfigs = new();
    double totalKeptSeconds;
    string _resxPath;
    string _filePath;
    TranscodeProgress progress;

    #region Odd Time Stamp handling
    /// <summary>
    /// Picks the first valid rational in this order: the decoder's packet time base, the stream
    /// time base, the decoder time base, then 1/1000000 so callers always get a non-zero
    /// denominator.
    /// </summary>
    static AVRational GetFrameTimeBase(AVCodecContext* decoder, AVStream* inputStream)
    {
        if (decoder->pkt_timebase.num > 0 && decoder->pkt_timebase.den > 0) return decoder->pkt_timebase;
        if (inputStream->time_base.num > 0 && inputStream->time_base.den > 0) return inputStream->time_base;
        if (decoder->time_base.num > 0 && decoder->time_base.den > 0) return decoder->time_base;
        return new AVRational { num = 1, den = 1000000 };
    }

    /// <summary>
    /// A frame's own duration wins when set; otherwise video uses one frame period at the decoder
    /// frame rate and audio uses the sample count, and both results are at least 1 tick.
    /// </summary>
    static long GetFrameDurationPts(AVFrame* frame, AVCodecContext* decoder, AVRational timeBase)
    {
        if (frame->duration > 0 && frame->duration != ffmpeg.AV_NOPTS_VALUE)
            return frame->duration;
        if (decoder->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO && decoder->framerate.num > 0 && decoder->framerate.den > 0)
        {
            // Inverting the frame rate gives the duration of one frame, e.g. 30000/1001 fps
            // becomes 1001/30000 s, which is 3003 ticks in a 1/90000 time base.
            AVRational frameRate = new AVRational { num = decoder->framerate.den, den = decoder->framerate.num };
            long duration = ffmpeg.av_rescale_q(1, frameRate, timeBase);
            return Math.Max(1, duration);
        }
        if (decoder->codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO && frame->nb_samples > 0 && decoder->sample_rate > 0)
        {
            AVRational sampleRate = new AVRational { num = 1, den = decoder->sample_rate };
            // 1024 samples at 48000 Hz in a 1/48000 time base give 1024 ticks.
            long duration = ffmpeg.av_rescale_q(frame->nb_samples, sampleRate, timeBase);
            return Math.Max(1, duration);
        }
        return 1;
    }

    /// <summary>
    /// Falls back from the best-effort timestamp to the frame PTS, then to the predicted next PTS,
    /// then to the packet PTS, and finally to 0. Example: both frame fields are AV_NOPTS_VALUE and
    /// next is 3003 with duration 3003, so it returns 3003 and followingPts becomes 6006.
    /// </summary>
    internal static long ResolveTimestamp(long bestEffortPts, long framePts, long packetPts, bool hasPacketPts, long nextPts, bool hasNextPts, long duration, out long followingPts)
    {
        long pts = bestEffortPts;
        if (pts == ffmpeg.AV_NOPTS_VALUE) pts = framePts;
        if (pts == ffmpeg.AV_NOPTS_VALUE) pts = hasNextPts ? nextPts : (hasPacketPts ? packetPts : 0);
        duration = Math.Max(1, duration);
        // Guards the addition so a PTS near long.MaxValue does not overflow; in that case the
        // following PTS stays equal to pts.
        followingPts = pts <= long.MaxValue - duration ? pts + duration : pts;
        return pts;
    }

    /// <summary>
    /// Writes the predicted next PTS straight into the stream context and marks it valid, so a
    /// later frame with no timestamps continues from where this one ends.
    /// </summary>
    private static long ResolveFramePts(StreamContext* stream, AVFrame* frame, AVCodecContext* decoder, AVRational timeBase)
    {
        long duration = GetFrameDurationPts(frame, decoder, timeBase);
        long pts = ResolveTimestamp(
            frame->best_effort_timestamp,
            frame->pts,
            stream->packet_pts,
            stream->has_packet_pts != 0,
            stream->next_pts,
            stream->has_next_pts != 0,
            duration,
            out stream->next_pts);
        stream->has_next_pts = 1;
        return pts;
    }
    #endregion

    #region Is Video Trimmed
    /// <summary>
    /// Reversed pairs are normalised, empty segments dropped and the rest sorted. Two or more
    /// remaining segments always count as trimmed. A single segment counts as untrimmed only if it
    /// spans the whole duration within tolSec: with a 10 s video, (0.001, 9.999) is untrimmed and
    /// (0.5, 10) is trimmed.
    /// </summary>
    bool IsVideoTrimmed(List<(double start, double end)> keepSegments, double fullDurationSec, double tolSec = 0.002)
    {
        if (keepSegments == null || keepSegments.Count == 0)
            return false;   // no cuts recorded -> normal path

        // Normalize, drop empty, sort
        var segs = keepSegments
            .Select(s => (Math.Min(s.start, s.end), Math.Max(s.start, s.end)))
            .Where(s => s.Item2 - s.Item1 > 1e-9)
            .OrderBy(s => s.Item1)
            .ToList();

        if (segs.Count == 0)
            return false;

        // Any internal gap > tolerance => trimmed
        if (segs.Count > 1)
        {
            for (int i = 0; i < segs.Count - 1; i++)
            {
                if (segs[i + 1].Item1 > segs[i].Item2 + tolSec)
                    return true;
            }
            return true;    // multiple segments, but no internal gaps
        }

        // Single segment: must start at 0 and end at full duration
        var only = segs[0];

        bool startedLate = only.Item1 > tolSec;
        bool endedEarly = only.Item2 < fullDurationSec - tolSec;

        return startedLate || endedEarly;
    }
    #endregion

    /// <summary>
    /// Formats an FFmpeg error code into a 1024-byte stack buffer; the fallback text is used if
    /// marshalling yields null.
    /// </summary>
    string GetErrorMessage(int error)
    {
        var buf = stackalloc byte[1024];
        ffmpeg.av_strerror(error, buf, 1024);
        return Marshal.PtrToStringAnsi((IntPtr)buf) ?? $"Unknown FFmpeg error {error}";
    }

    /* Object for FilteringContext. */
    struct FilteringContext
    {
        public AVFilterContext* buffersink_ctx;
        public AVFilterContext* buffersrc_ctx;
        public AVFilterGraph* filter_graph;

        public AVPacket* enc_pkt;
        public AVFrame* filtered_frame;
    };

    struct SegPts
    {
        public long Start;
        public long End;
        public long OutBase;
    }

    /* Object for StreamContext. */
    struct StreamContext
    {
        public AVCodecContext* dec_ctx;
        public AVCodecContext* enc_ctx;
        public AVFrame* dec_frame;
        public long next_pts;
        public long packet_pts;
        public int has_next_pts;
        public int has_packet_pts;
    };

    StreamContext* stream_ctx;
    FilteringContext* filter_ctx;

    AVFormatContext* ifmt_ctx;
    AVFormatContext* ofmt_ctx;

    double fps;
    static int ii;

    /// <summary>
    /// Prefers the named external encoder and falls back to the built-in encoder for the same codec
    /// ID; the result is null if neither is available.
    /// </summary>
    AVCodec* FindVideoEncoder()
    {
        AVCodec* preferred;
        switch (OutputKind)
        {
            case ExportOutputKind.TransparentPngSequence:
            case ExportOutputKind.TransparentMov:
                return ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_PNG);
            case ExportOutputKind.TransparentWebM:
                preferred = ffmpeg.avcodec_find_encoder_by_name("libvpx-vp9");
                return preferred != null ? preferred : ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_VP9);
            case ExportOutputKind.ProRes4444:
                preferred = ffmpeg.avcodec_find_encoder_by_name("prores_ks");
                return preferred != null ? preferred : ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_PRORES);
            default:
                preferred = ffmpeg.avcodec_find_encoder_by_name("libx264");
                return preferred != null ? preferred : ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_H264);
        }
    }

    /// <summary>
    /// Must agree with FindVideoEncoder: RGBA for PNG, YUVA 4:2:0 for VP9 with alpha, 10-bit YUVA
    /// 4:4:4 for ProRes, and plain YUV 4:2:0 for the H.264 default.
    /// </summary>
    AVPixelFormatCS GetOutputPixelFormat()
    {
        return OutputKind switch
        {
            ExportOutputKind.TransparentPngSequence or ExportOutputKind.TransparentMov =>
                AVPixelFormatCS.AV_PIX_FMT_RGBA,
            ExportOutputKind.TransparentWebM => AVPixelFormatCS.AV_PIX_FMT_YUVA420P,
            ExportOutputKind.ProRes4444 => AVPixelFormatCS.AV_PIX_FMT_YUVA444P10LE,
            _ => AVPixelFormatCS.AV_PIX_FMT_YUV420P
        };
    }

    /// <summary>
    /// Fills the options dictionary the caller supplies; each transparent kind returns early, so
    /// only the default path reaches the libx264 settings.
    /// </summary>
    void ConfigureEncoderOptions(AVCodec* encoder, AVDictionary** options)
    {
        if (OutputKind == ExportOutputKind.TransparentWebM)
        {
            ffmpeg.av_dict_set(options, "lossless", "1", 0);
            ffmpeg.av_dict_set(options, "auto-alt-ref", "0", 0);
            ffmpeg.av_dict_set(options, "deadline", "good", 0);
            return;
        }

        if (OutputKind == ExportOutputKind.ProRes4444)
        {
            ffmpeg.av_dict_set(options, "profile", "4", 0);
            ffmpeg.av_dict_set(options, "vendor", "apl0", 0);
            return;
        }

        if (OutputKind is ExportOutputKind.TransparentPngSequence or ExportOutputKind.TransparentMov)
        {
            ffmpeg.av_dict_set(options, "compression_level", "6", 0);
            return;
        }

        // Compares encoder pointers, so the built-in H.264 fallback receives no extra options.
        if (encoder == ffmpeg.avcodec_find_encoder_by_name("libx264"))
        {
            ffmpeg.av_dict_set(options, "preset", "fast", 0);
            ffmpeg.av_dict_set(options, "crf", "18", 0);
            ffmpeg.av_dict_set(options, "profile", "high", 0);
            ffmpeg.av_dict_set(options, "x264-params", "log=none", 0);
        }
    }

    /// <summary>
    /// Builds an FFmpeg audio filtergraph from the speed zones. Gaps between zones play at rate 1,
    /// and each zone is cut into 8 equal pieces whose rate is evaluated at the piece midpoint. With
    /// a 10 s total and one zone from 2 s to 4 s, the result is (0,2,1), eight pieces of 0.25 s,
    /// then (4,10,1): 10 steps.
    /// </summary>
    string BuildAudioSpeedFilter()
    {
        if (SpeedPlan is null || SpeedPlan.Zones.Count == 0)
            return "anull";
        // The plan's own timeline length takes precedence, and totalKeptSeconds is the fallback
        // when it is zero.
        double outputTotal = SpeedPlan.TimelineDuration.TotalSeconds > 0
            ? SpeedPlan.TimelineDuration.TotalSeconds
            : totalKeptSeconds;
        if (outputTotal <= 0)
            return "anull";

        var steps = new List<(double Start, double End, double Rate)>();
        double cursor = 0;
        foreach (var zone in SpeedPlan.Zones.OrderBy(item => item.Start))
        {
            // Clamping to the cursor makes an overlapping zone start where the previous one ended,
            // so steps never overlap or go backwards.
            double start = Math.Clamp(zone.Start.TotalSeconds, cursor, outputTotal);
            double end = Math.Clamp(zone.End.TotalSeconds, start, outputTotal);
            if (start > cursor)
                steps.Add((cursor, start, 1));
            if (end <= start)
                continue;
            const int pieces = 8;
            double pieceDuration = (end - start) / pieces;
            for (int index = 0; index < pieces; index++)
            {
                double pieceStart = start + pieceDuration * index;
                double pieceEnd = index == pieces - 1 ? end : start + pieceDuration * (index + 1);
                var midpoint = TimeSpan.FromSeconds((pieceStart + pieceEnd) / 2);
                steps.Add((pieceStart, pieceEnd, JalneTro.Models.TelemetrySpeedTreatment.EvaluateRate(SpeedPlan, midpoint)));
            }
            cursor = end;
        }
        if (cursor < outputTotal)
            steps.Add((cursor, outputTotal, 1));
        // Steps shorter than 1 ms are dropped, which can leave one step; that step is then handled
        // without asplit or concat.
        steps = steps.Where(item => item.End - item.Start > 0.001).ToList();
        if (steps.Count == 0)
            return "anull";
        if (steps.Count == 1)
            return BuildAtempoChain(steps[0].Rate);

        string labels = string.Concat(Enumerable.Range(0, steps.Count).Select(index => $"[s{index}]"));
        // Splits the input into N labelled copies; each copy is trimmed to its step, its
        // timestamps are reset to start at zero and its tempo is changed, and the pieces are
        // concatenated back into [out].
        var filters = new List<string> { $"asplit={steps.Count}{labels}" };
        for (int index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            string start = step.Start.ToString("0.######", CultureInfo.InvariantCulture);
            string end = step.End.ToString("0.######", CultureInfo.InvariantCulture);
            string tempo = BuildAtempoChain(step.Rate);
            filters.Add($"[s{index}]atrim=start={start}:end={end},asetpts=PTS-STARTPTS,{tempo}[p{index}]");
        }
        string concatInputs = string.Concat(Enumerable.Range(0, steps.Count).Select(index => $"[p{index}]"));
        filters.Add($"{concatInputs}concat=n={steps.Count}:v=0:a=1[out]");
        return string.Join(";", filters);
    }

    /// <summary>
    /// Clamps the rate to 0.05..100 and peels off 0.5 factors while it is below 0.5, so every
    /// atempo value stays within range. For example, 0.2 gives atempo=0.5,atempo=0.5,atempo=0.8,
    /// whose product is 0.2.
    /// </summary>
    static string BuildAtempoChain(double rate)
    {
        rate = Math.Clamp(rate, 0.05, 100);
        var values = new List<double>();
        while (rate < 0.5) { values.Add(0.5); rate /= 0.5; }
        while (rate > 100.0) { values.Add(100.0); rate /= 100.0; }
        values.Add(rate);
        return string.Join(",", values.Select(value => "atempo=" + value.ToString("0.######", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Non-positive values become 2 and odd values round down, so 7 gives 6 and 8 stays 8, matching
    /// the 2x2 chroma blocks of 4:2:0.
    /// </summary>
    static int MakeEven(int value)
    {
        if (value <= 0) return 2;
        return value % 2 != 0 ? value - 1 : value;
    }

    /// <summary>
    /// Reads width:height from the first comma-separated filter of input, but only when a video
    /// filter is set. For example, "scale=1280:720,fps=30" gives 1280x720. A missing '=', a missing
    /// ':' or a non-integer value returns null.
    /// </summary>
    Avalonia.Size? ParseSize(string input)
    {
        string vFilter1 = string.Empty;

        try
        {
            if (!string.IsNullOrEmpty(video_filter) && video_filter != "null")
            {
                vFilter1 = input.Split(',')[0].Trim();
                int sep1 = vFilter1.IndexOf('=');
                if (sep1 < 0)
                    return null; // no '='
                string[] sizechra = vFilter1.Substring(sep1 + 1).Split(':');
                if (sizechra.Length < 2)
                    return null; // must have width:height
                int width = int.Parse(sizechra[0]);
                int height = int.Parse(sizechra[1]);
                return new Avalonia.Size(width, height);
            }
            else
            {
                return null;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Copies the full-size Y plane and the quarter-size U and V planes from frame into frame_over,
    /// row by row, respecting each frame's own linesize; both frames are assumed to be planar 4:2:0
    /// with frame_over's dimensions.
    /// </summary>
    void YUV_TO_RGB(AVFrame* frame_over, AVFrame* frame)
    {
        int y;
        for (y = 0; y < frame_over->height; y++)
        {

            for (int x = 0; x < frame_over->width; x++)
            {
                frame_over->data[0][y * frame_over->linesize[0] + x] =
                    frame->data[0][y * frame->linesize[0] + x];
            }
        }
        for (y = 0; y < frame_over->height / 2; y++)
        {
            for (int x = 0; x < frame_over->width / 2; x++)
            {
                frame_over->data[1][y * frame_over->linesize[1] + x] =
                    frame->data[1][y * frame->linesize[1] + x];
                frame_over->data[2][y * frame_over->linesize[2] + x] =
                    frame->data[2][y * frame->linesize[2] + x];
            }
        }
    }

    /// <summary>
    /// Returns the container's creation_time as UTC, or default(DateTime) when the tag is absent; a
    /// value in any other format throws from ParseExact.
    /// </summary>
    DateTime GetCreationTime()
    {
        var metadata = FFDictionary.ToDictionary(ifmt_ctx->metadata);

        if (metadata.ContainsKey("creation_time"))
        {
            var clockTime = DateTime.ParseExact(metadata["creation_time"], "yyyy-MM-ddTHH:mm:ss.ffffffZ", null);

            return clockTime.ToUniversalTime();
        }
        else
        {
            return default;
        }
    }

    /// <summary>
    /// Returns false only when rendering or drawing throws; the exception is logged and the frame
    /// keeps whatever was already written to it.
    /// </summary>
    bool GetOverlayImage(AVFrame* frame, uint stream_index, List<WidgetConfig> widgetConfigs, TimeSpan frameTime, TimeSpan storyTimelineTime)
    {
        int width = frame->width;
        int height = frame->height;
        var stream = ifmt_ctx->streams[stream_index];
        var duration = stream->duration != ffmpeg.AV_NOPTS_VALUE ? 
            stream->duration.ToTimeSpan() : TimeSpan.MinValue;
        var dur = stream->duration == ffmpeg.AV_NOPTS_VALUE || stream->duration <= 0 ? 
            duration : stream->duration.ToTimeSpan(stream->time_base);

        try
        {
            // Reads the container metadata once per instance and caches the result for every later
            // frame.
            if (!_hasVideoCreationTime)
            {
                _videoCreationTime = GetCreationTime();
                _hasVideoCreationTime = true;
            }
            var creationTime = _videoCreationTime;

            // The Telemetry singleton is updated before Render so the widgets read values computed
            // for this frame time.
            if (widgetConfigs != null)
            {
                Alvilix.Metrics.Telemetry.Instance.VideoCreationTime = creationTime;
                Alvilix.Metrics.Telemetry.Instance.FrameTime = frameTime;
                Alvilix.Metrics.Telemetry.Instance.VideoDuration = dur;
                Alvilix.Metrics.Telemetry.Instance.ComputeAt(frameTime);
            }

            var output = _overlayFrameRenderer.Render(
                width,
                height,
                widgetConfigs,
                _sourceWidth,
                _sourceHeight,
                frameTime,
                _resxPath,
                _filePath,
                StoryPlan,
                storyTimelineTime,
                showTrialBadge: !_verifiedPro);
            var overlayImage = output.Bitmap;
            // Handled first, so PNG sequence frames take the region-wise compositing path into
            // RGBA.
            if (OutputKind == ExportOutputKind.TransparentPngSequence)
            {
                DrawOverlayRgbaToRgba(frame, overlayImage, output.DirtyBounds);
                return true;
            }
            if (OutputKind.HasEmbeddedAlpha())
            {
                CopyOverlayToAlphaFrame(frame, overlayImage);
                return true;
            }
            if (OutputKind == ExportOutputKind.AlphaMatte)
            {
                DrawAlphaMatte(frame, overlayImage);
                return true;
            }

            // Chroma and matte-companion outputs discard the decoded picture by filling it with a
            // solid colour before the overlay is drawn; other kinds draw over the decoded video.
            if (OutputKind == ExportOutputKind.ChromaOverlay)
                FillYuv420p(frame, ParseChromaColor(ChromaColor));
            else if (OutputKind == ExportOutputKind.OverlayWithAlphaMatte)
                FillYuv420p(frame, (0, 0, 0));
            // With no dirty regions, the frame stays as decoded or as filled.
            if (output.DirtyBounds.Count == 0)
                return true;
            DrawOverlayRgbaToYuv420p(frame, overlayImage, output.DirtyBounds);

            return true;
        }
        catch (Exception ex)
        {
            string err = ex.InnerException?.Message ?? string.Empty;

            App.Log.Error("Error: " + err, ex);

            return false;
        }

    }

    /// <summary>
    /// Converts the overlay to straight alpha in the staging buffer, then either copies it row by
    /// row into an RGBA frame or converts it with swscale into the encoder's alpha-capable format.
    /// The whole frame is replaced, not blended.
    /// </summary>
    void CopyOverlayToAlphaFrame(AVFrame* frame, Avalonia.Media.Imaging.WriteableBitmap bitmap)
    {
        int width = frame->width;
        int height = frame->height;
        // checked() throws on overflow before the buffer size is used, e.g. for very large
        // dimensions.
        int stagingBytes = checked(width * height * 4);
        if (_rgbaStagingSize < stagingBytes)
        {
            byte* reallocated = (byte*)ffmpeg.av_realloc(_rgbaStaging, (ulong)stagingBytes);
            if (reallocated == null)
                throw new OutOfMemoryException("Unable to allocate the transparent overlay frame.");
            _rgbaStaging = reallocated;
            _rgbaStagingSize = stagingBytes;
        }

        using (var locked = bitmap.Lock())
        {
            byte* pixels = (byte*)locked.Address;
            for (int y = 0; y < height; y++)
            {
                byte* sourceRow = pixels + y * locked.RowBytes;
                byte* destinationRow = _rgbaStaging + y * width * 4;
                for (int x = 0; x < width; x++)
                {
                    byte* source = sourceRow + x * 4;
                    byte* destination = destinationRow + x * 4;
                    byte alpha = source[3];
                    destination[3] = alpha;
                    if (alpha == 0)
                        destination[0] = destination[1] = destination[2] = 0;
                    else
                    {
                        // Undoes premultiplication: with alpha 128 and a channel value of 64, this
                        // gives 64*255/128 = 127; Math.Min keeps rounding from exceeding 255.
                        destination[0] = (byte)Math.Min(255, source[0] * 255 / alpha);
                        destination[1] = (byte)Math.Min(255, source[1] * 255 / alpha);
                        destination[2] = (byte)Math.Min(255, source[2] * 255 / alpha);
                    }
                }
            }
        }

        var destinationFormat = (AVPixelFormatCS)frame->format;
        if (destinationFormat == AVPixelFormatCS.AV_PIX_FMT_RGBA)
        {
            for (int y = 0; y < height; y++)
                Buffer.MemoryCopy(_rgbaStaging + y * width * 4, frame->data[0u] + y * frame->linesize[0u], frame->linesize[0u], width * 4);
            return;
        }

        _alphaScaleContext = ffmpeg.sws_getCachedContext(
            _alphaScaleContext,
            width,
            height,
            AVPixelFormatCS.AV_PIX_FMT_RGBA,
            width,
            height,
            destinationFormat,
            2,
            null,
            null,
            null);
        if (_alphaScaleContext == null)
            throw new InvalidOperationException($"Unable to convert RGBA to {destinationFormat}.");

        var sourcePlanes = new byte*[] { _rgbaStaging };
        var sourceStride = new[] { width * 4 };
        // sws_scale returns the number of output rows written; anything short of the full height
        // is treated as a failure.
        if (ffmpeg.sws_scale(_alphaScaleContext, sourcePlanes, sourceStride, 0, height, frame->data, frame->linesize) != height)
            throw new InvalidOperationException("The transparent overlay frame could not be converted completely.");
    }

    /// <summary>
    /// Produces a grey matte in the luma plane with chroma left neutral from the black fill: alpha
    /// 0 maps to 16, 255 to 235, and 128 to 16+219*128/255 = 125.
    /// </summary>
    void DrawAlphaMatte(AVFrame* frame, Avalonia.Media.Imaging.WriteableBitmap bitmap)
    {
        FillYuv420p(frame, (0, 0, 0));
        using var locked = bitmap.Lock();
        byte* pixels = (byte*)locked.Address;
        for (int y = 0; y < frame->height; y++)
        {
            byte* sourceRow = pixels + y * locked.RowBytes;
            byte* yRow = frame->data[0u] + y * frame->linesize[0u];
            for (int x = 0; x < frame->width; x++)
            {
                byte alpha = sourceRow[x * 4 + 3];
                yRow[x] = (byte)(16 + 219 * alpha / 255);
            }
        }
    }

    /// <summary>
    /// Chroma planes are rounded up for odd sizes, so a width of 1921 fills 961 chroma samples per
    /// row.
    /// </summary>
    static void FillYuv420p(AVFrame* frame, (byte R, byte G, byte B) color)
    {
        RgbToYuv(color.R, color.G, color.B, out var lumae, out var chromaU, out var chromaV);
        for (int y = 0; y < frame->height; y++)
            Unsafe.InitBlockUnaligned(frame->data[0u] + y * frame->linesize[0u], lumae, (uint)frame->width);
        int chromaWidth = (frame->width + 1) / 2;
        int chromaHeight = (frame->height + 1) / 2;
        for (int y = 0; y < chromaHeight; y++)
        {
            Unsafe.InitBlockUnaligned(frame->data[1u] + y * frame->linesize[1u], chromaU, (uint)chromaWidth);
            Unsafe.InitBlockUnaligned(frame->data[2u] + y * frame->linesize[2u], chromaV, (uint)chromaWidth);
        }
    }

    /// <summary>
    /// Accepts six hex digits with an optional leading '#', so "#FF8000" gives (255,128,0); empty
    /// or malformed input falls back to pure green.
    /// </summary>
    internal static (byte R, byte G, byte B) ParseChromaColor(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return (0, 255, 0);
        string hex = value.Trim().TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            return (0, 255, 0);
        return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }


    /// <summary>
    /// Composites a premultiplied overlay over RGBA with source-over, only inside the dirty regions
    /// clamped to the frame. With alpha 128 and a destination value of 200, the destination
    /// contributes (200*127+127)/255 = 100 before the source is added.
    /// </summary>
    static void DrawOverlayRgbaToRgba(AVFrame* frame, Avalonia.Media.Imaging.WriteableBitmap bitmap,
        IReadOnlyList<SKRectI> regions)
    {
        if ((AVPixelFormatCS)frame->format != AVPixelFormatCS.AV_PIX_FMT_RGBA)
            throw new InvalidOperationException("Composited PNG frames require RGBA pixel data.");
        int width = frame->width;
        int height = frame->height;
        using var locked = bitmap.Lock();
        byte* pixels = (byte*)locked.Address;
        foreach (var region in regions)
        {
            int left = Math.Clamp(region.Left, 0, width), top = Math.Clamp(region.Top, 0, height);
            int right = Math.Clamp(region.Right, left, width), bottom = Math.Clamp(region.Bottom, top, height);
            for (int y = top; y < bottom; y++)
            {
                byte* sourceRow = pixels + y * locked.RowBytes;
                byte* destinationRow = frame->data[0u] + y * frame->linesize[0u];
                for (int x = left; x < right; x++)
                {
                    byte* source = sourceRow + x * 4;
                    byte alpha = source[3];
                    if (alpha == 0) continue;
                    byte* destination = destinationRow + x * 4;
                    int inverse = 255 - alpha;
                    destination[0] = (byte)Math.Min(255, source[0] + (destination[0] * inverse + 127) / 255);
                    destination[1] = (byte)Math.Min(255, source[1] + (destination[1] * inverse + 127) / 255);
                    destination[2] = (byte)Math.Min(255, source[2] + (destination[2] * inverse + 127) / 255);
                    destination[3] = (byte)Math.Min(255, alpha + (destination[3] * inverse + 127) / 255);
                }
            }
        }
    }

    /// <summary>
    /// Blends the overlay into a YUV 4:2:0 frame inside the clamped dirty regions. Each pixel's
    /// colour is un-premultiplied and converted, and then mixed with the existing sample by alpha.
    /// </summary>
    void DrawOverlayRgbaToYuv420p(AVFrame* frame, WriteableBitmap wb, IReadOnlyList<SKRectI> regions)
    {
        int width = frame->width;
        int height = frame->height;

        byte* yDst = frame->data[0u];
        byte* uDst = frame->data[1u];
        byte* vDst = frame->data[2u];

        int yStride = frame->linesize[0u];
        int uStride = frame->linesize[1u];
        int vStride = frame->linesize[2u];

        using var locked = wb.Lock();
        byte* src = (byte*)locked.Address;
        int srcStride = locked.RowBytes;

        foreach (var region in regions)
        {
            int left = Math.Clamp(region.Left, 0, width);
            int top = Math.Clamp(region.Top, 0, height);
            int right = Math.Clamp(region.Right, left, width);
            int bottom = Math.Clamp(region.Bottom, top, height);
            for (int y = top; y < bottom; y++)
            {
                byte* yRow = yDst + y * yStride;
                byte* rgbaRow = src + y * srcStride;
                for (int x = left; x < right; x++)
                {
                    byte* o = rgbaRow + x * 4;

                    byte R = o[0], G = o[1], B = o[2], A = o[3];
                    if (A == 0) continue;
                    if (A != 255)
                    {
                        R = (byte)Math.Min(255, R * 255 / A);
                        G = (byte)Math.Min(255, G * 255 / A);
                        B = (byte)Math.Min(255, B * 255 / A);
                    }

                    RgbToYuv(R, G, B, out byte Y, out byte U, out byte V);

                    // Y
                    byte* yPtr = yRow + x;
                    // Opaque pixels overwrite the sample directly and translucent ones mix
                    // linearly, e.g. Y 235 over 16 at alpha 128 gives (235*128+16*127)/255 = 125.
                    if (A == 255) *yPtr = Y;
                    else
                    {
                        byte bg = *yPtr;
                        *yPtr = (byte)((Y * A + bg * (255 - A)) / 255);
                    }

                    // UV 
                    if ((x & 1) == 0 && (y & 1) == 0)
                    {
                        int cx = x >> 1, cy = y >> 1;

                        byte* uPtr = uDst + cy * uStride + cx;
                        byte* vPtr = vDst + cy * vStride + cx;

                        if (A == 255) { *uPtr = U; *vPtr = V; }
                        else
                        {
                            byte bU = *uPtr, bV = *vPtr;
                            *uPtr = (byte)((U * A + bU * (255 - A)) / 255);
                            *vPtr = (byte)((V * A + bV * (255 - A)) / 255);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Integer BT.601 studio-range conversion: white gives Y 235 and black gives Y 16, both with U
    /// and V at 128.
    /// </summary>
    static void RgbToYuv(byte r, byte g, byte b, out byte y, out byte u, out byte v)
    {
        int yy = (66 * r + 129 * g + 25 * b + 128) >> 8;
        int uu = (-38 * r - 74 * g + 112 * b + 128) >> 8;
        int vv = (112 * r - 94 * g - 18 * b + 128) >> 8;

        y = (byte)Math.Clamp(yy + 16, 0, 255);
        u = (byte)Math.Clamp(uu + 128, 0, 255);
        v = (byte)Math.Clamp(vv + 128, 0, 255);
    }

    /// <summary>
    /// Appends a blur for the first intro seconds and a vignette from outroStart onward to the base
    /// filter. Each effect lasts at most 1.5 s or a third of the kept length. For 3 s kept: gblur
    /// between t=0 and 1, and vignette from t=2.
    /// </summary>
    string BuildVideoFilter(string baseFilter, double cutStartSec, double cutEndSec, double fullDurationSec)
    {
        // Uses the cut range when it is valid and otherwise the full duration; when neither is
        // positive, the base filter is returned unchanged, "null" included.
        double keptSeconds = cutEndSec > cutStartSec
            ? cutEndSec - cutStartSec
            : (fullDurationSec > 0 ? fullDurationSec : 0);

        double intro = Math.Min(1.5, keptSeconds / 3.0);
        double outro = Math.Min(1.5, keptSeconds / 3.0);

        if (keptSeconds <= 0)
            return baseFilter;

        double outroStart = Math.Max(0, keptSeconds - outro);

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(baseFilter) &&
            !string.Equals(baseFilter, "null", StringComparison.OrdinalIgnoreCase))
        {
            parts.Add(baseFilter.Trim());
        }

        parts.Add($"gblur=sigma=8:enable='between(t,0,{intro.ToString(CultureInfo.InvariantCulture)})'");
        parts.Add($"vignette=enable='gte(t,{outroStart.ToString(CultureInfo.InvariantCulture)})'");

        return string.Join(",", parts);
    }

    /// <summary>
    /// Loads the widget configuration through WidgetHelper, keyed by the input file name.
    /// </summary>
    List<WidgetConfig> GetWidgetConfig(string resxPath, string input_filename)
    {
        return JalneTro.Helpers.WidgetHelper.GetConfig(input_filename);
    }
}
