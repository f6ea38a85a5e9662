/*
 * Builds the pieces of an FFmpeg-based video export: timestamp recovery for decoded frames,
 * encoder and pixel format choice per ExportOutputKind, audio filter strings for clip gain and
 * speed zones, and drawing of a rendered overlay bitmap into each decoded frame. ExecuteOrdered
 * splits a multi-interval export into one child Transcoder per interval, passes each child its
 * settings and timeline offset, and then joins the part files or renumbers their PNG frames. For
 * each frame, GetOverlayImage renders widgets through OverlayFrameRenderer and hands the bitmap to
 * a compositing routine chosen by OutputKind; these routines share the unpremultiply step and
 * RgbToYuv. The cached creation time, the shared telemetry object, the RGBA staging buffer and the
 * cached scale context live on the instance and carry over from frame to frame.
 */
using System.Globalization;
using Avalonia;
using FFmpeg.AutoGen;
using SkiaSharp;
using System.Runtime.InteropServices;
using Alvilix;
using Alvilix.Metrics;
using Alvilix.Models;

namespace JalneTro.Exporter;
partial class Transcoder
{
    private int _sourceWidth;
    private int _sourceHeight;
    private DateTime _videoCreationTime;
    /// <summary>
    /// Set once GetCreationTime has run, so the container metadata is read only for the first
    /// overlay frame of an export.
    /// </summary>
    private bool _hasVideoCreationTime;
    private readonly Size? _outputSize;
    private bool _verifiedPro;
    private string? clipGainFilter;
    /// <summary>
    /// Total kept seconds; GetOverlayImage falls back to it for the timer length when no ordered
    /// total is set, and BuildAudioSpeedFilter uses it when the speed plan gives no timeline
    /// duration.
    /// </summary>
    private double totalKeptSeconds;
    private string? _resxPath;
    private string? _filePath;
    private TranscodeProgress? progress;
    /// <summary>
    /// Added to each frame's story timeline time before effects and the timer see it;
    /// ExecuteOrdered gives every child the parent offset plus the seconds already rendered, so the
    /// parts share one continuous timeline.
    /// </summary>
    private TimeSpan _effectsTimelineOffset;

    public bool IsTrial { get; set; }

    public Guid ExportId { get; set; }
    internal int LastErrorCode { get; private set; }
    internal string? LastErrorStage { get; private set; }
    public JalneTro.Models.StoryPlan? StoryPlan { get; set; }
    public JalneTro.Models.TelemetrySpeedPlan? SpeedPlan { get; set; }
    private int[]? _outputStreamIndexes;
    public ExportOutputKind OutputKind { get; set; }
    public IReadOnlyList<WidgetConfig>? WidgetConfigs { get; set; }
    public IReadOnlyList<JalneTro.Models.TimedVideoEffect> VideoEffects { get; set; } = Array.Empty<JalneTro.Models.TimedVideoEffect>();
    public IReadOnlyList<JalneTro.Models.TimedCutTransition> CutTransitions { get; set; } = Array.Empty<JalneTro.Models.TimedCutTransition>();
    public string ChromaColor { get; set; } = "#00FF00";
    public IReadOnlyList<(double Start, double End)>? KeepSegments { get; set; }
    /// <summary>
    /// The project's video when the input is a copy of it (the stabilized video): its GPS track
    /// and timeline are kept under this name.
    /// </summary>
    public string? ProjectVideoFile { get; set; }
    public IReadOnlyList<JalneTro.Rendering.ClipAudioSpan> ClipAudio { get; set; } = Array.Empty<JalneTro.Rendering.ClipAudioSpan>();
    /// <summary>
    /// Created through sws_getCachedContext in CopyOverlayToAlphaFrame and reused for later frames
    /// while size and target format stay the same.
    /// </summary>
    private unsafe SwsContext* _alphaScaleContext;
    /// <summary>
    /// Unpremultiplied RGBA copy of the overlay, allocated with av_realloc and only ever grown;
    /// _rgbaStagingSize holds its capacity in bytes.
    /// </summary>
    private unsafe byte* _rgbaStaging;
    private int _rgbaStagingSize;
    private readonly OverlayFrameRenderer _overlayFrameRenderer = new OverlayFrameRenderer();
    public event EventHandler<ProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Re-raises a progress event with this transcoder as the sender.
    /// </summary>
    private void Progress_ProgressChanged(object? sender, ProgressEventArgs e)
    {
        ProgressChanged?.Invoke(this, e);
    }

    //ffmpeg filter. null represents none
    string video_filter = "null";
    //list of indexes of valid stream which the final output has
    List<int> validStreams = new List<int>();

    List<WidgetConfig> widgetConfigs = new List<WidgetConfig>();

    /// <summary>
    /// One telemetry object reused for every frame; GetOverlayImage overwrites its creation time,
    /// frame time and duration and recomputes it before each render.
    /// </summary>
    Telemetry _exportTelemetry = new ()
    {
    };
    private unsafe AVFormatContext* ifmt_ctx;
    private unsafe AVFormatContext* ofmt_ctx;
    private unsafe FilteringContext* filter_ctx;
    private unsafe StreamContext* stream_ctx;
    private double fps;
    private static int ii;

    public Transcoder()
    {

    }
    /// <summary>
    /// A null or empty filter keeps the "null" passthrough filter.
    /// </summary>
    public Transcoder(string? videoFilter, Size? outputSize = null)
    {
        if (!string.IsNullOrEmpty(videoFilter))
        {
            this.video_filter = videoFilter;
        }

        this._outputSize = outputSize;
    }

    /// <summary>
    /// Converts a wall-clock instant in seconds to a pts value in the given time base.
    /// </summary>
    private long SecToPts(double sec, AVRational tb)
    {
        // Seconds are first rounded to whole microseconds in AV_TIME_BASE units and then rescaled:
        // 1.5 s becomes 1,500,000 µs, which in a 1/90000 time base gives 135000.
        return ffmpeg.av_rescale_q(
            (long)Math.Round(sec * 1_000_000.0),
            ffmpeg.av_get_time_base_q(),
            tb);
    }

    /// <summary>
    /// Chooses the time base for decoded frame timestamps: the decoder's packet time base first,
    /// then the stream's, then the decoder's own, and microseconds when none has a positive
    /// numerator and denominator.
    /// </summary>
    private static unsafe AVRational GetFrameTimeBase(AVCodecContext* decoder, AVStream* inputStream)
    {
        if (decoder->pkt_timebase.num > 0 && decoder->pkt_timebase.den > 0)
        {
            return decoder->pkt_timebase;
        }
        if (inputStream->time_base.num > 0 && inputStream->time_base.den > 0)
        {
            return inputStream->time_base;
        }
        if (decoder->time_base.num > 0 && decoder->time_base.den > 0)
        {
            return decoder->time_base;
        }
        return new AVRational { num = 1, den = 1000000 };
    }

    /// <summary>
    /// Returns a frame's duration in timeBase units: the frame's own value when positive, otherwise
    /// one frame period for video or nb_samples for audio, never below 1. Example: 30/1 fps into
    /// 1/90000 gives 3000; 1024 samples at 48000 Hz into 1/48000 gives 1024; with nothing known the
    /// result is 1.
    /// </summary>
    private static unsafe long GetFrameDurationPts(AVFrame* frame, AVCodecContext* decoder, AVRational timeBase)
    {
        if (frame->duration > 0 && frame->duration != ffmpeg.AV_NOPTS_VALUE)
            return frame->duration;

        if (decoder->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO &&
            decoder->framerate.num > 0 && decoder->framerate.den > 0)
        {
            long duration = ffmpeg.av_rescale_q(
                1,
                new AVRational { num = decoder->framerate.den, den = decoder->framerate.num },
                timeBase);
            return Math.Max(1L, duration);
        }

        if (decoder->codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO &&
            frame->nb_samples > 0 && decoder->sample_rate > 0)
        {
            long duration = ffmpeg.av_rescale_q(
                frame->nb_samples,
                new AVRational { num = 1, den = decoder->sample_rate },
                timeBase);
            return Math.Max(1L, duration);
        }

        return 1;
    }

    /// <summary>
    /// Picks a timestamp in the order best-effort, frame pts, predicted next pts, packet pts, then
    /// 0, and predicts the following one as pts plus duration (duration at least 1, and pts
    /// unchanged if the sum would overflow). Example: best-effort and frame pts both unset, next
    /// 3000 known, duration 0 gives pts 3000 and following 3001.
    /// </summary>
    internal static long ResolveTimestamp(long bestEffortPts, long framePts, long packetPts, bool hasPacketPts,
        long nextPts, bool hasNextPts, long duration, out long followingPts)
    {
        long pts = bestEffortPts;
        if (pts == ffmpeg.AV_NOPTS_VALUE)
            pts = framePts;
        if (pts == ffmpeg.AV_NOPTS_VALUE)
            pts = hasNextPts ? nextPts : hasPacketPts ? packetPts : 0;

        duration = Math.Max(1L, duration);
        followingPts = pts <= long.MaxValue - duration ? pts + duration : pts;
        return pts;
    }

    /// <summary>
    /// Writes the predicted following timestamp into the stream's next_pts and marks it valid, so a
    /// later frame of this stream that lacks timestamps continues right after this one.
    /// </summary>
    private static unsafe long ResolveFramePts(StreamContext* stream, AVFrame* frame, AVCodecContext* decoder,
        AVRational timeBase)
    {
        long duration = GetFrameDurationPts(frame, decoder, timeBase);
        long pts = ResolveTimestamp(
            frame->best_effort_timestamp,
            frame->pts,
            (*stream).packet_pts,
            (*stream).has_packet_pts != 0,
            (*stream).next_pts,
            (*stream).has_next_pts != 0,
            duration,
            out (*stream).next_pts);
        (*stream).has_next_pts = 1;
        return pts;
    }

    /// <summary>
    /// Decides whether the kept segments cut anything from a timeline of fullDurationSec. Segments
    /// given end-first are flipped, empty ones dropped and the rest sorted by start; any list that
    /// still holds two or more segments counts as trimmed.
    /// </summary>
    private bool IsVideoTrimmed(List<(double Start, double End)>? keepSegments, double fullDurationSec, double tolSec = 0.002)
    {
        if (keepSegments == null || keepSegments.Count == 0)
            return false;

        var ks = keepSegments
            .Select(s => (Start: Math.Min(s.Start, s.End), End: Math.Max(s.Start, s.End)))
            .Where(s => (s.End - s.Start) > 1e-9)
            .OrderBy(s => s.Start)
            .ToList();

        if (ks.Count == 0)
            return false;

        if (ks.Count > 1)
        {
            for (int i = 0; i < ks.Count - 1; i++)
            {
                // Gap between segments means trimmed output.
                if (ks[i + 1].Start > ks[i].End + tolSec)
                    return true;
            }
            return true; // multiple segments can merge/split while moving, treat as trimmed
        }

        // Single kept segment: trimmed when it does not exactly cover full timeline.
        var only = ks[0];
        // Example: a 60 s timeline with the single segment 0.001–60 s stays within the 0.002 s
        // tolerance on both sides and is not trimmed; 0.5–60 s is.
        bool startTrimmed = only.Start > tolSec;
        bool endTrimmed = only.End < fullDurationSec - tolSec;
        return startTrimmed || endTrimmed;
    }

    /// <summary>
    /// Renders each interval of sequence, in order, as its own part through a child Transcoder
    /// inside a temporary folder beside output, then joins the parts into output. Returns 0 on
    /// success, or the first nonzero child result after copying the child's error code and stage.
    /// </summary>
    private int ExecuteOrdered(string input, string output, string? resources,
        List<(double Start, double End)> sequence, IReadOnlyList<JalneTro.Rendering.ClipAudioSpan> audio,
        CancellationToken token)
    {
        string outputDirectory = Path.GetDirectoryName(Path.GetFullPath(output))!;
        // The GUID in the name keeps concurrent exports into one folder apart; the folder is
        // deleted in finally whether the parts succeed, fail or are cancelled.
        string temporaryDirectory = Path.Combine(outputDirectory, ".jalnetro-sequence-" + Guid.NewGuid().ToString("N"));
        string extension = Path.GetExtension(output);
        var parts = new List<string>();
        double duration = sequence.Sum(interval => interval.End - interval.Start);
        double completed = 0;
        Directory.CreateDirectory(temporaryDirectory);

        try
        {
            foreach (var interval in sequence)
            {
                token.ThrowIfCancellationRequested();
                // Each part gets its own numbered subfolder ("000", "001", ...) so PNG frames of
                // different parts never share a directory and can be listed per part afterwards.
                string partDirectory = Path.Combine(temporaryDirectory, parts.Count.ToString("D3"));
                Directory.CreateDirectory(partDirectory);
                string part = Path.Combine(partDirectory,
                    OutputKind == ExportOutputKind.TransparentPngSequence ? "frame%06d.png" : "part" + extension);
                // Each child copies this transcoder's settings but gets one interval as
                // KeepSegments, an effects offset advanced by the seconds already rendered, the
                // whole sequence length as its timer duration, and, when audio holds exactly one
                // span per interval, only the span of its own interval (otherwise the full list).
                var transcoder = new Transcoder(video_filter, _outputSize)
                {
                    ExportId = ExportId,
                    // Each part carries the Free watermark like a single-pass export.
                    IsTrial = IsTrial,
                    OutputKind = OutputKind,
                    ChromaColor = ChromaColor,
                    WidgetConfigs = WidgetConfigs,
                    StoryPlan = StoryPlan,
                    SpeedPlan = SpeedPlan,
                    VideoEffects = VideoEffects,
                    CutTransitions = CutTransitions,
                    _effectsTimelineOffset = _effectsTimelineOffset
                        + TimeSpan.FromSeconds(completed),
                    _orderedTimerDuration = duration,
                    KeepSegments = new[] { interval },
                    ProjectVideoFile = ProjectVideoFile,
                    ClipAudio = audio.Count == sequence.Count
                        ? new List<JalneTro.Rendering.ClipAudioSpan> { audio[parts.Count] }
                        : audio
                };
                // Child progress is mapped onto the whole sequence and capped at 98 so 100 is
                // reported only after joining. Example: parts of 10 s and 20 s (30 s total) with
                // the second at 50% give (10 + 10) / 30 × 98 ≈ 65.
                transcoder.ProgressChanged += (_, progress) => ProgressChanged?.Invoke(this, new ProgressEventArgs
                {
                    Id = progress.Id,
                    ProgressState = progress.ProgressState,
                    Percentage = (int)Math.Clamp(
                        ((completed + ((interval.End - interval.Start) * progress.Percentage / 100.0)) / duration) * 98,
                        0,
                        98)
                });
                int result = transcoder.Execute(input, part, resources, token);
                if (result != 0)
                {
                    LastErrorCode = transcoder.LastErrorCode;
                    LastErrorStage = transcoder.LastErrorStage;
                    return result;
                }
                // parts.Count doubles as the index of the next interval for the folder name and
                // the per-interval audio span, so it grows only after a part succeeds.
                parts.Add(part);
                completed += interval.End - interval.Start;
            }

            if (OutputKind == ExportOutputKind.TransparentPngSequence)
            {
                // Frames are moved in part order and then file-name order, numbered from 1
                // continuously across all parts.
                int frameIndex = 1;
                foreach (string partition in parts)
                    foreach (string frame in Directory.GetFiles(Path.GetDirectoryName(partition)!, "*.png").Order())
                    {
                        token.ThrowIfCancellationRequested();
                        // The printf-style %d pattern in output is filled with the running index:
                        // "%06d" captures "6" and formats with D6, so index 12 becomes 000012; a
                        // bare "%d" gives plain digits.
                        string target = System.Text.RegularExpressions.Regex.Replace(
                            output,
                            @"%0?(\d*)d",
                            match => frameIndex.ToString(match.Groups[1].Length > 0
                                ? "D" + match.Groups[1].Value
                                : "D"));
                        File.Move(frame, target, overwrite: true);
                        frameIndex++;
                    }
            }
            else
            {
                // Every other output kind has its part files joined into the single output file.
                Helpers.MediaConcatenator.Concatenate(parts, output, token);
            }
            // 100% is sent only here, after joining or renaming has finished.
            ProgressChanged?.Invoke(this, new ProgressEventArgs
            {
                Id = ExportId,
                Percentage = 100,
                ProgressState = Helpers.ExportStatus.InProgress
            });
        }
        finally
        {
            Directory.Delete(temporaryDirectory, recursive: true);
        }
        return 0;
    }

    /// <summary>
    /// av_strerror writes the message into a 1024-byte stack buffer, which is read back as an ANSI
    /// string; a null read gives a generic text with the code.
    /// </summary>
    internal unsafe string? GetErrorMessage(int error)
    {
        var buffer_size = 1024;
        byte* buffer = stackalloc byte[buffer_size];
        ffmpeg.av_strerror(error, buffer, (ulong)buffer_size);
        var message = Marshal.PtrToStringAnsi((IntPtr)buffer);
        return message ?? $"Unknown FFmpeg error {error}";
    }

    /// <summary>
    /// When IsMacAppStore is set only h264_videotoolbox is looked up; otherwise libx264 is
    /// preferred and any registered H.264 encoder is used in its absence.
    /// </summary>
    internal static unsafe AVCodec* FindMp4Encoder()
    {
        var store = JalneTro.Classes.DesktopDistribution.IsMacAppStore;
        if (store)
            return ffmpeg.avcodec_find_encoder_by_name("h264_videotoolbox");

        var encoder = ffmpeg.avcodec_find_encoder_by_name("libx264");
        return encoder == null ? ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_H264) : encoder;
    }

    internal static unsafe void ConfigureStoreMp4Encoder(AVCodecContext* encoder, AVDictionary** options)
    {
        // Bit rate is five bits per pixel clamped to 2–65 Mbit/s: 1920×1080 gives 10,368,000,
        // while 640×360 gives 1,152,000 and is raised to 2,000,000. The long cast keeps the
        // product from overflowing int.
        encoder->bit_rate = Math.Clamp(
            encoder->width * (long)encoder->height * 5,
            2_000_000,
            65_000_000);
        ffmpeg.av_dict_set(options, "allow_sw", "1", 0);
    }

    /// <summary>
    /// Maps OutputKind to an encoder: PNG for PNG sequences and transparent MOV, VP9 for
    /// transparent WebM and ProRes for ProRes 4444, trying the named library encoder first where
    /// one is given; all other kinds go to FindMp4Encoder.
    /// </summary>
    private unsafe AVCodec* FindVideoEncoder()
    {
        AVCodec* encoder;
        switch (OutputKind)
        {
            case ExportOutputKind.TransparentPngSequence:
            case ExportOutputKind.TransparentMov:
                return ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_PNG);
            case ExportOutputKind.TransparentWebM:
                encoder = ffmpeg.avcodec_find_encoder_by_name("libvpx-vp9");
                return encoder != null ? encoder : ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_VP9);
            case ExportOutputKind.ProRes4444:
                encoder = ffmpeg.avcodec_find_encoder_by_name("prores_ks");
                return encoder != null ? encoder : ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_PRORES);
            default:
                return FindMp4Encoder();
        }
    }

    /// <summary>
    /// Pairs with FindVideoEncoder: RGBA for the PNG-based kinds, 4:2:0 with alpha for WebM, 10-bit
    /// 4:4:4 with alpha for ProRes 4444 and plain 4:2:0 otherwise. DrawOverlayRgbaToRgba requires
    /// RGBA, and the YUV drawing routines write planes in the 4:2:0 layout.
    /// </summary>
    private AVPixelFormat GetOutputPixelFormat()
    {
        return OutputKind switch
        {
            ExportOutputKind.TransparentPngSequence or ExportOutputKind.TransparentMov => AVPixelFormat.AV_PIX_FMT_RGBA,
            ExportOutputKind.TransparentWebM => AVPixelFormat.AV_PIX_FMT_YUVA420P,
            ExportOutputKind.ProRes4444 => AVPixelFormat.AV_PIX_FMT_YUVA444P10LE,
            _ => AVPixelFormat.AV_PIX_FMT_YUV420P
        };
    }

    private unsafe void ConfigureEncoderOptions(AVCodec* encoder, AVDictionary** options)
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
        if (OutputKind is ExportOutputKind.TransparentMov or ExportOutputKind.TransparentPngSequence)
        {
            ffmpeg.av_dict_set(options, "compression_level", "6", 0);
            return;
        }
        // libx264 is recognised by comparing the encoder pointer with a fresh lookup by name;
        // videotoolbox and fallback H.264 encoders get no options here.
        if (encoder == ffmpeg.avcodec_find_encoder_by_name("libx264"))
        {
            ffmpeg.av_dict_set(options, "preset", "fast", 0);
            ffmpeg.av_dict_set(options, "crf", "18", 0);
            ffmpeg.av_dict_set(options, "profile", "high", 0);
            ffmpeg.av_dict_set(options, "x264-params", "log=none", 0);
        }
    }

    /// <summary>
    /// Moves audio spans from source time onto the output timeline formed by laying kept intervals
    /// back to back, cutting each span to each interval. Example: kept 10–20 and 30–40 with one
    /// span 15–35 gives output spans 5–10 and 10–15. With no kept intervals the spans go through
    /// unchanged.
    /// </summary>
    private static string BuildClipGainFilter(List<(double Start, double End)> kept,
        IReadOnlyList<JalneTro.Rendering.ClipAudioSpan> audio)
    {
        if (kept.Count == 0)
            return JalneTro.Rendering.ClipAudioSpan.GainFilter(audio, 0);
        var remapped = new List<JalneTro.Rendering.ClipAudioSpan>();
        double outputStart = 0;
        foreach (var interval in kept)
        {
            foreach (var span in audio)
            {
                double start = Math.Max(interval.Start, span.Start);
                double end = Math.Min(interval.End, span.End);
                if (end > start)
                    remapped.Add(new JalneTro.Rendering.ClipAudioSpan(
                        outputStart + start - interval.Start,
                        outputStart + end - interval.Start,
                        span.Audio));
            }
            outputStart += interval.End - interval.Start;
        }
        return JalneTro.Rendering.ClipAudioSpan.GainFilter(remapped, 0);
    }

    /// <summary>
    /// Builds an audio filter graph that follows the speed plan: "anull" without zones or a usable
    /// duration, a bare atempo chain for a single segment, and otherwise a split, trim, tempo and
    /// concat graph ending at [out].
    /// </summary>
    private string BuildAudioSpeedFilter()
    {
        if (SpeedPlan is null || SpeedPlan.Zones.Count == 0)
            return "anull";

        double timelineDuration = SpeedPlan.TimelineDuration.TotalSeconds > 0
            ? SpeedPlan.TimelineDuration.TotalSeconds
            : totalKeptSeconds;
        if (timelineDuration <= 0)
            return "anull";

        var segments = new List<(double Start, double End, double Rate)>();
        const int rampSlices = 8;
        double cursor = 0;
        foreach (var zone in SpeedPlan.Zones.OrderBy(item => item.Start))
        {
            // Zones are taken by start time and clamped to the cursor, so a zone overlapping the
            // previous one loses its overlapping front, and anything past the timeline is cut off.
            double start = Math.Clamp(zone.Start.TotalSeconds, cursor, timelineDuration);
            double end = Math.Clamp(zone.End.TotalSeconds, start, timelineDuration);
            if (start > cursor)
                segments.Add((cursor, start, 1));
            if (end > start)
            {
                // Each zone is cut into eight equal slices, each played at the rate evaluated at
                // its midpoint, so a changing rate is followed in steps.
                double step = (end - start) / rampSlices;
                for (int index = 0; index < rampSlices; index++)
                {
                    double sliceStart = start + (step * index);
                    double sliceEnd = index == rampSlices - 1 ? end : start + (step * (index + 1));
                    var middle = TimeSpan.FromSeconds((sliceStart + sliceEnd) / 2);
                    segments.Add((sliceStart, sliceEnd, JalneTro.Models.TelemetrySpeedTreatment.EvaluateRate(SpeedPlan, middle)));
                }
                cursor = end;
            }
        }
        if (cursor < timelineDuration)
            segments.Add((cursor, timelineDuration, 1));

        // Slices of 1 ms or less are dropped. Example: a 60 s timeline with one zone 10–18 s gives
        // 0–10 at rate 1, eight 1 s slices and 18–60 at rate 1, so ten segments, asplit=10 into
        // [s0]..[s9] and concat of [p0]..[p9].
        segments = segments.Where(item => item.End - item.Start > 0.001).ToList();
        if (segments.Count == 0)
            return "anull";
        if (segments.Count == 1)
            return BuildAtempoChain(segments[0].Rate);

        string split = string.Concat(Enumerable.Range(0, segments.Count).Select(index => $"[s{index}]"));
        var graph = new List<string> { $"asplit={segments.Count}{split}" };
        for (int index = 0; index < segments.Count; index++)
        {
            var item = segments[index];
            string start = item.Start.ToString("0.######", CultureInfo.InvariantCulture);
            string end = item.End.ToString("0.######", CultureInfo.InvariantCulture);
            string tempo = BuildAtempoChain(item.Rate);
            // asetpts restarts each trimmed piece at zero so concat places the pieces back to
            // back.
            graph.Add($"[s{index}]atrim=start={start}:end={end},asetpts=PTS-STARTPTS,{tempo}[p{index}]");
        }
        string concatenation = string.Concat(Enumerable.Range(0, segments.Count).Select(index => $"[p{index}]"));
        graph.Add($"{concatenation}concat=n={segments.Count}:v=0:a=1[out]");
        return string.Join(";", graph);
    }

    /// <summary>
    /// Clamps rate to 0.05–100 and splits it into atempo stages whose product is the clamped rate,
    /// each at least 0.5. Example: 0.2 becomes 0.5, 0.5 and 0.8.
    /// </summary>
    private static string BuildAtempoChain(double rate)
    {
        rate = Math.Clamp(rate, 0.05, 100);
        var stages = new List<double>();
        while (rate < 0.5)
        {
            stages.Add(0.5);
            rate /= 0.5;
        }
        while (rate > 100)
        {
            stages.Add(100);
            rate /= 100;
        }
        stages.Add(rate);
        return string.Join(",", stages.Select(value =>
            "atempo=" + value.ToString("0.######", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Rounds down to an even size as 4:2:0 needs: 1081 gives 1080, 1080 stays, and zero or
    /// negative gives 2.
    /// </summary>
    private static int MakeEven(int value) => value <= 0 ? 2 : value % 2 == 0 ? value : value - 1;

    /// <summary>
    /// Takes width and height from the first comma-separated filter of input, as the first two
    /// colon-separated values after '='; "scale=512:288:..." gives 512×288. Returns null when
    /// video_filter is empty or "null", when there is no '=' or fewer than two values, or when a
    /// value is not an integer.
    /// </summary>
    private Size? ParseSize(string input)
    {
        if (!string.IsNullOrEmpty(video_filter) && video_filter != "null")
        {
            try
            {
                //"scale=512:288:force_original_aspect_ratio=decrease,setsar=1:1,setdar=16:9"
                string scalefilter = input.Split(',')[0].Trim();
                int i = scalefilter.IndexOf('=');
                if (i < 0)
                    return null;
                string[] sizes = scalefilter.Substring(i + 1).Split(':');
                if (sizes.Length >= 2)
                {
                    var w = int.Parse(sizes[0]);
                    var h = int.Parse(sizes[1]);
                    return new Size(w, h);
                }
            }
            catch
            {

            }
        }
        else
        {
            return null;
        }
        return null;
    }

    /// <summary>
    /// Copies the luma plane for every pixel and both chroma planes at half width and height, row
    /// by row through each frame's own linesize; values are copied unchanged.
    /// </summary>
    unsafe void YUV_TO_RGB(AVFrame* frame_over, AVFrame* frame)
    {
        //copy data
        int x;
        for (int y = 0; y < frame_over->height; y++)
        {
            for (x = 0; x < frame_over->width; x++)
            {
                frame_over->data[0][y * frame_over->linesize[0] + x] = frame->data[0][y * frame->linesize[0] + x];
            }
        }

        for (int y = 0; y < frame_over->height / 2; y++)
        {
            for (x = 0; x < frame_over->width / 2; x++)
            {
                frame_over->data[1][y * frame_over->linesize[1] + x] = frame->data[1][y * frame->linesize[1] + x];
                frame_over->data[2][y * frame_over->linesize[2] + x] = frame->data[2][y * frame->linesize[2] + x];
            }
        }

    }

    /// <summary>
    /// creation_time is read as UTC, with or without fractional digits and the trailing Z. A file
    /// without the tag, or with a value that is no date, gives default(DateTime).
    /// </summary>
    unsafe DateTime GetCreationTime()
    {
        var dict = FFDictionary.ToDictionary(ifmt_ctx->metadata);
        if (dict.ContainsKey("creation_time"))
        {
            var creationTime = dict["creation_time"];
            if (DateTime.TryParse(creationTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time))
                return time;
        }
        return default;
    }

    /// <summary>
    /// Renders the overlay for one decoded frame and draws it into the frame in place according to
    /// OutputKind. Returns true when drawn or when there is nothing to draw, and false after
    /// logging an exception.
    /// </summary>
    unsafe bool GetOverlayImage(AVFrame* frame, AVRational frameTimeBase, uint stream_index,
        List<WidgetConfig> widgetConfigs, TimeSpan frameTime, TimeSpan storyTimelineTime)
    {
        int width = frame->width;
        int height = frame->height;
        AVStream* stream = ifmt_ctx->streams[stream_index];
        var durationTs = stream->duration;
        TimeSpan videoDuration = durationTs != ffmpeg.AV_NOPTS_VALUE
            ? TimeUtilities.ToTimeSpan(durationTs)
            : TimeSpan.MinValue;

        // Uses the stream duration in the stream's time base when positive; otherwise
        // videoDuration, which is TimeSpan.MinValue when the duration is unknown.
        TimeSpan videoTrimmedDuration = stream->duration == ffmpeg.AV_NOPTS_VALUE || stream->duration <= 0
            ? videoDuration
            : TimeUtilities.ToTimeSpan(stream->duration, stream->time_base);

        try
        {
            // The creation time is read once per export and cached.
            if (!_hasVideoCreationTime)
            {
                _videoCreationTime = GetCreationTime();
                _hasVideoCreationTime = true;
            }

            DateTime creationTime = _videoCreationTime;

            // Telemetry is updated only when widget configs are given; otherwise the renderer gets
            // the values from the previous frame.
            if (widgetConfigs != null)
            {
                _exportTelemetry.VideoCreationTime = creationTime;
                _exportTelemetry.FrameTime = frameTime;
                _exportTelemetry.VideoDuration = videoTrimmedDuration;
                _exportTelemetry.ComputeAt(frameTime);
            }

            // Ordered parts measure the timer against the whole sequence; a single-pass export
            // uses its own kept seconds.
            var timerDuration = TimeSpan.FromSeconds(_orderedTimerDuration ?? totalKeptSeconds);
            var effectTimelineTime = storyTimelineTime + _effectsTimelineOffset;
            var endingDuration = TimeSpan.FromSeconds(
                Math.Max(0, frame->duration) * ffmpeg.av_q2d(frameTimeBase));
            // The final score appears once this frame's end reaches the timer end, with 10 ticks
            // of slack. Example: a 30 s timer and a frame at 29.96 s lasting 0.04 s ends at 30 s,
            // so it is shown.
            bool showFinalScore = effectTimelineTime + endingDuration
                >= timerDuration - TimeSpan.FromTicks(10);
            var overlay = _overlayFrameRenderer.Render(width, height, widgetConfigs!,
                _sourceWidth, _sourceHeight, frameTime,
                _resxPath, _filePath, StoryPlan, storyTimelineTime, !_verifiedPro,
                _exportTelemetry, effectTimelineTime, timerDuration, showFinalScore);

            // PNG sequences blend the overlay over the decoded picture in RGBA; kinds with
            // HasEmbeddedAlpha replace the frame with the overlay alone; AlphaMatte writes only
            // coverage.
            if (OutputKind == ExportOutputKind.TransparentPngSequence)
            {
                DrawOverlayRgbaToRgba(frame, overlay.Bitmap, overlay.DirtyBounds);
                return true;
            }
            if (OutputKind.HasEmbeddedAlpha())
            {
                CopyOverlayToAlphaFrame(frame, overlay.Bitmap);
                return true;
            }
            if (OutputKind == ExportOutputKind.AlphaMatte)
            {
                DrawAlphaMatte(frame, overlay.Bitmap);
                return true;
            }
            // Chroma-key frames and OverlayWithAlphaMatte frames start from a flat key colour or
            // black so only the overlay shows; other kinds draw over the decoded picture.
            if (OutputKind == ExportOutputKind.ChromaOverlay)
                FillYuv420p(frame, ParseChromaColor(ChromaColor));
            else if (OutputKind == ExportOutputKind.OverlayWithAlphaMatte)
                FillYuv420p(frame, ((byte)0, (byte)0, (byte)0));
            // No dirty regions means the overlay drew nothing, so the frame is left as it is.
            if (overlay.DirtyBounds.Count == 0)
                return true;
            DrawOverlayRgbaToYuv420p(frame, overlay.Bitmap, overlay.DirtyBounds);
            return true;
        }
        catch (Exception ex)
        {
            // Only the inner exception's message goes into the text, empty when there is none; the
            // exception itself is passed to the log.
            var msg = ex.InnerException?.Message ?? string.Empty;
            App.Log.Error($"Error: {msg}", ex);
        }

        return false;
    }

    /// <summary>
    /// Overwrites the whole frame with the overlay: the pixels are unpremultiplied into the staging
    /// buffer, then copied row by row into RGBA frames or converted by swscale into the frame's own
    /// format.
    /// </summary>
    private unsafe void CopyOverlayToAlphaFrame(AVFrame* frame, Avalonia.Media.Imaging.WriteableBitmap bitmap)
    {
        int width = frame->width;
        int height = frame->height;
        // checked makes an int overflow of width × height × 4 throw instead of wrapping.
        int size = checked(width * height * 4);
        if (_rgbaStagingSize < size)
        {
            byte* buffer = (byte*)ffmpeg.av_realloc(_rgbaStaging, (ulong)size);
            if (buffer == null)
                throw new OutOfMemoryException("Unable to allocate the transparent overlay frame.");
            _rgbaStaging = buffer;
            _rgbaStagingSize = size;
        }
        using (var locked = bitmap.Lock())
        {
            byte* source = (byte*)locked.Address;
            for (int y = 0; y < height; y++)
            {
                byte* sourceRow = source + (y * locked.RowBytes);
                byte* targetRow = _rgbaStaging + (y * width * 4);
                for (int x = 0; x < width; x++)
                {
                    byte* sourcePixel = sourceRow + (x * 4);
                    byte* targetPixel = targetRow + (x * 4);
                    byte alpha = sourcePixel[3];
                    targetPixel[3] = alpha;
                    // Example: premultiplied red 64 at alpha 128 becomes 64 × 255 / 128 = 127;
                    // fully transparent pixels get zero colour.
                    if (alpha == 0)
                    {
                        targetPixel[0] = targetPixel[1] = targetPixel[2] = 0;
                    }
                    else
                    {
                        // Avalonia exposes premultiplied pixels. Both ProRes 4444
                        // and VP9 Alpha encode straight alpha color channels.
                        targetPixel[0] = (byte)Math.Min(255, (sourcePixel[0] * 255) / alpha);
                        targetPixel[1] = (byte)Math.Min(255, (sourcePixel[1] * 255) / alpha);
                        targetPixel[2] = (byte)Math.Min(255, (sourcePixel[2] * 255) / alpha);
                    }
                }
            }
        }
        var pixelFormat = (AVPixelFormat)frame->format;
        if (pixelFormat == AVPixelFormat.AV_PIX_FMT_RGBA)
        {
            // Rows are copied one at a time because the frame's linesize may be larger than width
            // × 4.
            for (int y = 0; y < height; y++)
                Buffer.MemoryCopy(_rgbaStaging + (y * width * 4), frame->data[0] + (y * frame->linesize[0]),
                    frame->linesize[0], width * 4);
            return;
        }
        _alphaScaleContext = ffmpeg.sws_getCachedContext(_alphaScaleContext, width, height, AVPixelFormat.AV_PIX_FMT_RGBA,
            width, height, pixelFormat, ffmpeg.SWS_BILINEAR, null, null, null);
        if (_alphaScaleContext == null)
            throw new InvalidOperationException($"Unable to convert RGBA to {pixelFormat}.");
        // swscale takes arrays of plane pointers and strides; the staging buffer is a single
        // tightly packed plane.
        var source0 = new[] { _rgbaStaging };
        var sourceStride = new[] { width * 4 };
        if (ffmpeg.sws_scale(_alphaScaleContext, source0, sourceStride, 0, height,
            frame->data, frame->linesize) != height)
            throw new InvalidOperationException("The transparent overlay frame could not be converted completely.");
    }

    /// <summary>
    /// Writes overlay coverage as limited-range grey: luma is 16 + 219 × alpha / 255, so alpha 0
    /// gives 16, 128 gives 125 and 255 gives 235, while chroma stays neutral from the black fill.
    /// </summary>
    private unsafe void DrawAlphaMatte(AVFrame* frame, Avalonia.Media.Imaging.WriteableBitmap bitmap)
    {
        FillYuv420p(frame, ((byte)0, (byte)0, (byte)0));
        using var locked = bitmap.Lock();
        byte* source = (byte*)locked.Address;
        for (int y = 0; y < frame->height; y++)
        {
            byte* sourceRow = source + (y * locked.RowBytes);
            byte* targetRow = frame->data[0] + (y * frame->linesize[0]);
            for (int x = 0; x < frame->width; x++)
            {
                byte alpha = sourceRow[(x * 4) + 3];
                targetRow[x] = (byte)(16 + 219 * alpha / 255);
            }
        }
    }

    /// <summary>
    /// Fills a 4:2:0 frame with one colour; chroma planes cover half the size rounded up, so a
    /// width of 1921 gives 961 chroma samples per row.
    /// </summary>
    private static unsafe void FillYuv420p(AVFrame* frame, (byte R, byte G, byte B) color)
    {
        RgbToYuv(color.R, color.G, color.B, out byte y, out byte u, out byte v);
        for (int row = 0; row < frame->height; row++)
            new Span<byte>(frame->data[0] + (row * frame->linesize[0]), frame->width).Fill(y);
        int chromaWidth = (frame->width + 1) / 2;
        int chromaHeight = (frame->height + 1) / 2;
        for (int row = 0; row < chromaHeight; row++)
        {
            new Span<byte>(frame->data[1] + (row * frame->linesize[1]), chromaWidth).Fill(u);
            new Span<byte>(frame->data[2] + (row * frame->linesize[2]), chromaWidth).Fill(v);
        }
    }

    /// <summary>
    /// Accepts six hex digits with or without '#' and surrounding spaces, so "#FF8800" gives (255,
    /// 136, 0); empty, wrong-length or non-hex input gives pure green.
    /// </summary>
    internal static (byte R, byte G, byte B) ParseChromaColor(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return (0, 255, 0);
        string clean = value.Trim().TrimStart('#');
        if (clean.Length != 6 || !int.TryParse(clean, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            return (0, 255, 0);
        return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>
    /// Blends the premultiplied overlay over an RGBA frame inside the dirty regions using
    /// source-over, out = src + dst × (255 − alpha) / 255 rounded. Example: alpha 128, source 100,
    /// destination 200 gives 100 + (200 × 127 + 127) / 255 = 200.
    /// </summary>
    private static unsafe void DrawOverlayRgbaToRgba(AVFrame* frame, Avalonia.Media.Imaging.WriteableBitmap bitmap,
        IReadOnlyList<SKRectI> regions)
    {
        if (frame->format != (int)AVPixelFormat.AV_PIX_FMT_RGBA)
            throw new InvalidOperationException("Composited PNG frames require RGBA pixel data.");
        int frameWidth = frame->width;
        int frameHeight = frame->height;
        using var locked = bitmap.Lock();
        byte* source = (byte*)locked.Address;
        foreach (var region in regions)
        {
            // Regions are clamped to the frame, and right and bottom are kept at or beyond left
            // and top so the loops simply skip empty or off-frame regions.
            int left = Math.Clamp(region.Left, 0, frameWidth);
            int top = Math.Clamp(region.Top, 0, frameHeight);
            int right = Math.Clamp(region.Right, left, frameWidth);
            int bottom = Math.Clamp(region.Bottom, top, frameHeight);
            for (int y = top; y < bottom; y++)
            {
                byte* sourceRow = source + (y * locked.RowBytes);
                byte* targetRow = frame->data[0] + (y * frame->linesize[0]);
                for (int x = left; x < right; x++)
                {
                    byte* sourcePixel = sourceRow + (x * 4);
                    byte alpha = sourcePixel[3];
                    if (alpha == 0)
                        continue;
                    byte* targetPixel = targetRow + (x * 4);
                    int inverse = 255 - alpha;
                    targetPixel[0] = (byte)Math.Min(255, sourcePixel[0] + (((targetPixel[0] * inverse) + 127) / 255));
                    targetPixel[1] = (byte)Math.Min(255, sourcePixel[1] + (((targetPixel[1] * inverse) + 127) / 255));
                    targetPixel[2] = (byte)Math.Min(255, sourcePixel[2] + (((targetPixel[2] * inverse) + 127) / 255));
                    targetPixel[3] = (byte)Math.Min(255, alpha + (((targetPixel[3] * inverse) + 127) / 255));
                }
            }
        }
    }

    /// <summary>
    /// Blends the overlay into a 4:2:0 frame inside the dirty regions: each visible pixel is
    /// unpremultiplied, converted by RgbToYuv and mixed with the existing luma by alpha, while
    /// chroma is written from even rows and columns only.
    /// </summary>
    unsafe void DrawOverlayRgbaToYuv420p(AVFrame* frame, Avalonia.Media.Imaging.WriteableBitmap wb, IReadOnlyList<SKRectI> regions)
    {
        int frameWidth = frame->width;
        int frameHeight = frame->height;
        byte* yuvDestinationY = frame->data[0];
        byte* yuvDestinationU = frame->data[1];
        byte* yuvDestinationV = frame->data[2];
        int yuvYStride = frame->linesize[0];
        int yuvUStride = frame->linesize[1];
        int yuvVStride = frame->linesize[2];

        using (var locked = wb.Lock())
        {
            byte* srcBase = (byte*)locked.Address;
            int srcStride = locked.RowBytes;
            foreach (var region in regions)
            {
                var left = Math.Clamp(region.Left, 0, frameWidth);
                var top = Math.Clamp(region.Top, 0, frameHeight);
                var right = Math.Clamp(region.Right, left, frameWidth);
                var bottom = Math.Clamp(region.Bottom, top, frameHeight);
                for (int y = top; y < bottom; y++)
                {
                    byte* yuvRowY = yuvDestinationY + (y * yuvYStride);
                    byte* srcRow = srcBase + (y * srcStride);
                    for (int x = left; x < right; x += 1)
                    {
                        byte* sp = srcRow + (x * 4);
                        byte R = sp[0];
                        byte G = sp[1];
                        byte B = sp[2];
                        byte A = sp[3];
                        if (A == 0)
                        {
                            continue;
                        }

                        // Example: premultiplied 64 at alpha 128 becomes 127, so the colour is not
                        // darkened a second time when it is mixed by alpha below.
                        if (A < 255)
                        {
                            R = (byte)Math.Min(255, (R * 255) / A);
                            G = (byte)Math.Min(255, (G * 255) / A);
                            B = (byte)Math.Min(255, (B * 255) / A);
                        }
                        RgbToYuv(R, G, B, out byte Y, out byte U, out byte V);
                        byte* yPtr = yuvRowY + x;
                        if (A == 255)
                        {
                            *yPtr = Y;
                        }
                        else
                        {
                            byte existing = *yPtr;
                            *yPtr = (byte)((Y * A + existing * (255 - A)) / 255);
                        }

                        // One chroma sample covers a 2×2 luma block and is set only by that
                        // block's top-left pixel, so the other three pixels' colour and alpha
                        // don't affect it.
                        if (((x | y) & 1) == 0)
                        {
                            int chromaX = x / 2;
                            int chromaY = y / 2;
                            byte* uPtr = yuvDestinationU + (chromaY * yuvUStride) + chromaX;
                            byte* vPtr = yuvDestinationV + (chromaY * yuvVStride) + chromaX;
                            if (A == 255)
                            {
                                *uPtr = U;
                                *vPtr = V;
                            }
                            else
                            {
                                byte eu = *uPtr;
                                byte ev = *vPtr;
                                *uPtr = (byte)((U * A + eu * (255 - A)) / 255);
                                *vPtr = (byte)((V * A + ev * (255 - A)) / 255);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Integer BT.601 conversion to limited range, with luma from 16 and chroma centred on 128.
    /// Example: black gives (16, 128, 128); pure green (0, 255, 0) gives Y 144, U 54, V 34.
    /// </summary>
    private static void RgbToYuv(byte r, byte g, byte b, out byte y, out byte u, out byte v)
    {
        int yy = (66 * r + 129 * g + 25 * b + 128) >> 8;
        int uu = (-38 * r - 74 * g + 112 * b + 128) >> 8;
        int vv = (112 * r - 94 * g - 18 * b + 128) >> 8;

        y = (byte)Math.Clamp(yy + 16, 0, 255);
        u = (byte)Math.Clamp(uu + 128, 0, 255);
        v = (byte)Math.Clamp(vv + 128, 0, 255);
    }

    /// <summary>
    /// Adds a blur over the opening seconds and a vignette over the closing seconds, each lasting
    /// min(1.5, duration / 3). The duration comes from the cut, or else the full duration; zero
    /// leaves baseFilter unchanged. Example: 3 s gives blur for 0–1 s and vignette from 2 s; 60 s
    /// gives 0–1.5 s and from 58.5 s.
    /// </summary>
    private string BuildVideoFilter(string baseFilter, double cutStartSec, double cutEndSec, double fullDurationSec)
    {
        double segmentDuration = cutEndSec > cutStartSec
            ? cutEndSec - cutStartSec
            : (fullDurationSec > 0 ? fullDurationSec : 0);

        double fadeInSec = segmentDuration <= 0 ? 0 : Math.Min(1.5, segmentDuration / 3.0);
        double fadeOutSec = segmentDuration <= 0 ? 0 : Math.Min(1.5, segmentDuration / 3.0);
        if (segmentDuration <= 0)
            return baseFilter;

        double fadeOutStartSec = Math.Max(0, segmentDuration - fadeOutSec);
        var filters = new List<string>();
        // A blank or "null" base filter is left out, since the added filters stand on their own.
        if (!string.IsNullOrWhiteSpace(baseFilter) && !string.Equals(baseFilter, "null", StringComparison.OrdinalIgnoreCase))
            filters.Add(baseFilter.Trim());
        // InvariantCulture keeps a decimal point in the filter expressions under any locale.
        filters.Add("gblur=sigma=8:enable='between(t,0," + fadeInSec.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")'");
        filters.Add("vignette=enable='gte(t," + fadeOutStartSec.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")'");
        return string.Join(",", filters);
    }

    /// <summary>
    /// Reads the widget layout through WidgetHelper from the input file name.
    /// </summary>
    private List<WidgetConfig> GetWidgetConfig(string resxPath, string input_filename)
    {
        return Helpers.WidgetHelper.GetConfig(input_filename);
    }
    /// <summary>
    /// Per-stream filter graph endpoints, plus the packet and frame reused while encoding that
    /// stream's filtered output.
    /// </summary>
    private struct FilteringContext
    {
        public unsafe AVFilterContext* buffersink_ctx;
        public unsafe AVFilterContext* buffersrc_ctx;
        public unsafe AVFilterGraph* filter_graph;

        public unsafe AVPacket* enc_pkt;
        public unsafe AVFrame* filtered_frame;
    }

    private struct SegPts
    {
        public long Start;
        public long End;
        public long OutBase;
    }

    /// <summary>
    /// Per-stream codec state; next_pts and packet_pts, with int flags where nonzero means valid,
    /// feed ResolveTimestamp for frames that carry no timestamps.
    /// </summary>
    private struct StreamContext
    {
        public unsafe AVCodecContext* dec_ctx;
        public unsafe AVCodecContext* enc_ctx;
        public unsafe AVFrame* dec_frame;
        public long next_pts;
        public long packet_pts;
        public int has_next_pts;
        public int has_packet_pts;
    }

    /// <summary>
    /// Set only on the children created by ExecuteOrdered, holding the whole sequence length in
    /// seconds; null otherwise, so the timer falls back to totalKeptSeconds.
    /// </summary>
    private double? _orderedTimerDuration;
}
