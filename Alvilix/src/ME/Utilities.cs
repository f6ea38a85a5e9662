/*
 * Reads 16-bit PCM samples from byte buffers, offers small ordinal string and hex helpers, and
 * pulls still frames out of video files through FFmpeg. The FFmpeg paths share one pattern: open
 * the input, pick the best video stream, open a decoder, seek backward to a keyframe, then decode
 * forward until a frame's time, taken relative to the stream start, reaches the wanted second.
 * TryDecodeClosestFrameAtTarget does that search for the thumbnail and clip-frame readers, while
 * CutFrameReader keeps one demuxer and decoder open across calls for a sequential read between two
 * times. Chosen frames are scaled with a SwsContext into caller or pooled buffers and handed to
 * Avalonia bitmaps or callbacks. Every FFmpeg object a method allocates is released in its finally
 * block or in Dispose.
 */
namespace Alvilix.ME
{
    using Avalonia;
    using Avalonia.Media.Imaging;
    using Avalonia.Platform;
    using Alvilix.ME.Common;
    using Alvilix.ME.Container;
    using FFmpeg.AutoGen;
    using System;
    using System.Buffers;
    using System.Buffers.Binary;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Provides various utility functions
    /// </summary>
    public static unsafe partial class Utilities
    {
        /// <summary>
        /// Returns the absolute value of the 16-bit sample at offset, so the result is in 0..32767.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static short GetAudioSampleAmplitude(this byte[] buffer, int offset)
        {
            var amplitude = buffer.GetAudioSample(offset);
            // short.MinValue (-32768) has no positive short counterpart, so it is reported as
            // short.MaxValue instead of being passed to Abs.
            if (amplitude != short.MinValue)
                return short.Abs(amplitude);

            return short.MaxValue;
        }

        /// <summary>
        /// Normalises the amplitude to 0.0..1.0; for example, a sample of -16384 gives 16384 /
        /// 32767 ≈ 0.50002, and -32768 gives exactly 1.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double GetAudioSampleLevel(this byte[] buffer, int offset)
        {
            return buffer.GetAudioSampleAmplitude(offset) / Convert.ToDouble(short.MaxValue);
        }

        /// <summary>
        /// Writes the sample in the host's byte order, which mirrors GetAudioSample's use of
        /// BitConverter.ToInt16, so a value written here reads back unchanged on the same machine.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void PutAudioSample(this byte[] buffer, int offset, short value)
        {
            // On little-endian hosts 0x1234 is stored as [0x34, 0x12]; for -2 (0xFFFE) the
            // arithmetic shift gives -1, whose byte cast is 0xFF, and the low byte is 0xFE.
            if (BitConverter.IsLittleEndian)
            {
                buffer[offset] = (byte)(value & 0x00FF);
                buffer[offset + 1] = (byte)(value >> 8);
            }
            else
            {
                buffer[offset] = (byte)(value >> 8);
                buffer[offset + 1] = (byte)(value & 0x00FF);
            }
        }

        /// <summary>
        /// Reads two bytes at offset in host byte order; offset must leave at least two bytes in
        /// the buffer or BitConverter throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static short GetAudioSample(this byte[] buffer, int offset)
        {
            return BitConverter.ToInt16(buffer, offset);
        }

        /// <summary>
        /// Convert.ToInt32 rounds half to even before multiplying back: 7.5 with multiple 5 gives
        /// 1.5 → 2 → 10, while 12.5 gives 2.5 → 2 → 10.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double ToMultipleOf(this double value, double multiple)
        {
            return Convert.ToInt32(value / multiple) * multiple;
        }

        /// <summary>
        /// Decodes a NUL-terminated UTF-8 byte string from native memory; a null pointer gives null
        /// and a leading NUL gives an empty string.
        /// </summary>
        public static string PtrToStringUTF8(byte* stringAddress)
        {
            if (stringAddress == null)
                return null;

            if (*stringAddress == 0)
                return string.Empty;

            // Counts bytes up to the terminator, so for the bytes 'a', 'b', 0 the length is 2 and
            // the terminator itself is not decoded.
            int len = 0;
            while (stringAddress[len] != 0)
                ++len;

            // The bytes are copied into a stack buffer of exactly len bytes before decoding, so
            // nothing past the terminator is read.
            byte* bytes = stackalloc byte[len];

            Buffer.MemoryCopy(stringAddress, bytes, len, len);

            return Encoding.UTF8.GetString(bytes, len);
        }

        /// <summary>
        /// Replaces with ordinal (culture-insensitive) matching; a null source gives null instead
        /// of throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ReplaceOrdinal(this string source, string find, string replace)
        {
            return source?.Replace(find, replace, StringComparison.Ordinal);
        }

        /// <summary>
        /// Ordinal substring test; a null source is reported as not containing anything.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ContainsOrdinal(this string source, string find)
        {
            return source != null && source.IndexOf(find, StringComparison.Ordinal) > -1;
        }

        /// <summary>
        /// One-pass decoder that emits many thumbnails (default 35) without re-opening
        /// the file per thumbnail.
        /// </summary>
        public static void GetImages(string sourceFile, string dirToSave, int outWidth, int outHeight, int desiredCount = 35)
        {
            // Ensures the output folder exists before any decoding starts; an existing folder is
            // left as it is.
            Directory.CreateDirectory(dirToSave);

            AVFormatContext* pFmtCtx = null;
            AVCodecContext* pDec = null;
            AVCodec* pCodec = null;
            AVPacket* pkt = null;
            AVFrame* prevFrame = null;
            AVFrame* curFrame = null;
            SwsContext* sws = null;
            byte* scaled = null;

            // Stays -1 until av_find_best_stream returns the chosen stream's index, which then
            // also filters packets during the decode loop.
            int videoIndex = -1;

            try
            {
                // ----- Open file -----
                int ret = ffmpeg.avformat_open_input(&pFmtCtx, sourceFile, null, null);
                if (ret < 0 || pFmtCtx == null)
                    throw new ApplicationException($"avformat_open_input failed: {ret}");

                ret = ffmpeg.avformat_find_stream_info(pFmtCtx, null);
                if (ret < 0)
                    throw new ApplicationException($"avformat_find_stream_info failed: {ret}");

                // Also returns the decoder for that stream through pCodec, so a stream with no
                // available decoder is rejected here.
                ret = ffmpeg.av_find_best_stream(pFmtCtx, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &pCodec, 0);
                if (ret < 0 || pCodec == null)
                    throw new ApplicationException("No suitable video stream/decoder found.");

                videoIndex = ret;
                AVStream* pStream = pFmtCtx->streams[videoIndex];

                // ----- Open decoder -----
                pDec = ffmpeg.avcodec_alloc_context3(pCodec);
                if (pDec == null)
                    throw new ApplicationException("avcodec_alloc_context3 failed.");

                ret = ffmpeg.avcodec_parameters_to_context(pDec, pStream->codecpar);
                if (ret < 0)
                    throw new ApplicationException($"avcodec_parameters_to_context failed: {ret}");

                // Frame and slice threading keep H.264/H.265 decoding fast.
                pDec->thread_count = Math.Max(1, Environment.ProcessorCount / 2);
                pDec->thread_type = ffmpeg.FF_THREAD_FRAME | ffmpeg.FF_THREAD_SLICE;

                ret = ffmpeg.avcodec_open2(pDec, pCodec, null);
                if (ret < 0)
                    throw new ApplicationException($"avcodec_open2 failed: {ret}");

                // tb converts stream PTS units to seconds; startPts lets every frame time be
                // measured from the stream's own start, falling back to 0 when the stream reports
                // none.
                double tb = ffmpeg.av_q2d(pStream->time_base);
                long startPts = (pStream->start_time != ffmpeg.AV_NOPTS_VALUE) ? pStream->start_time : 0L;

                // A duration of 0 (unknown) makes every target collapse to 0 s.
                double totalSec = EstimateTotalSeconds(pFmtCtx, pStream);

                // At least one thumbnail is always produced as a target, even if desiredCount is
                // zero or negative.
                int count = Math.Max(1, desiredCount);
                var targets = BuildThumbnailTargets(totalSec, count);

                // prevFrame and curFrame are the two bracketing frames that
                // TryDecodeClosestFrameAtTarget fills; they are reused for every target.
                pkt = ffmpeg.av_packet_alloc();
                prevFrame = ffmpeg.av_frame_alloc();
                curFrame = ffmpeg.av_frame_alloc();
                if (pkt == null || prevFrame == null || curFrame == null)
                    throw new ApplicationException("FFmpeg allocation failed.");

                // One SwsContext for the whole job, bilinear scaling to BGRA.
                sws = ffmpeg.sws_getContext(
                    pDec->width, pDec->height, pDec->pix_fmt,
                    outWidth, outHeight, AVPixelFormat.AV_PIX_FMT_BGRA,
                    ffmpeg.SWS_BILINEAR, null, null, null);
                if (sws == null)
                    throw new ApplicationException("sws_getContext failed.");

                // BGRA uses 4 bytes per pixel, so a 160×90 thumbnail needs a stride of 640 and a
                // buffer of 57,600 bytes, reused for every thumbnail.
                int scaledStride = outWidth * 4;
                scaled = (byte*)ffmpeg.av_malloc((ulong)(scaledStride * outHeight));
                if (scaled == null)
                    throw new ApplicationException("av_malloc failed for scaled buffer.");

                // Each target is searched from its own seek, so targets are processed
                // independently and in ascending time order.
                for (int i = 0; i < targets.Length; i++)
                {
                    if (!TryDecodeClosestFrameAtTarget(
                            pFmtCtx, pDec, pkt, prevFrame, curFrame, videoIndex,
                            startPts, tb, targets[i],
                            out bool pickPrev, out double chosenSec))
                    {
                        // A target that cannot be decoded is skipped, so the index numbers in the
                        // saved file names can have gaps.
                        continue;
                    }

                    // Scales whichever of the two bracketing frames was judged closest to the
                    // target into the shared BGRA buffer.
                    ScaleFrame(pickPrev ? prevFrame : curFrame, sws, scaled, scaledStride);

                    SaveFrameAsThumbFast(scaled, scaledStride, dirToSave, outWidth, outHeight, index: i, chosenTimeSec: chosenSec);
                }
            }
            finally
            {
                // Releases everything in roughly reverse order of allocation; each check lets a
                // failure part-way through setup release only what was created.
                if (scaled != null) ffmpeg.av_free(scaled);
                if (sws != null) ffmpeg.sws_freeContext(sws);
                if (pkt != null) ffmpeg.av_packet_free(&pkt);
                if (curFrame != null) ffmpeg.av_frame_free(&curFrame);
                if (prevFrame != null) ffmpeg.av_frame_free(&prevFrame);
                if (pDec != null) ffmpeg.avcodec_free_context(&pDec);
                if (pFmtCtx != null) ffmpeg.avformat_close_input(&pFmtCtx);
            }
        }

        /// <summary>
        /// Scales every row of src into a single-plane packed destination (plane 0 only), which
        /// suits BGRA and GRAY8 outputs.
        /// </summary>
        private static void ScaleFrame(AVFrame* src, SwsContext* sws, byte* scaledBuffer, int scaledStride)
        {
            // The remaining three plane pointers and strides stay zeroed because packed formats
            // use plane 0 only.
            byte_ptrArray4 dstPtrs = default;
            int_array4 dstStrides = default;
            dstPtrs[0] = scaledBuffer;
            dstStrides[0] = scaledStride;

            var rc = ffmpeg.sws_scale(sws, src->data, src->linesize, 0, src->height, dstPtrs, dstStrides);
            // sws_scale returns the height of the output slice it wrote, so zero or a negative
            // value is treated as a failure.
            if (rc <= 0)
                throw new ApplicationException("sws_scale failed.");
        }

        /// <summary>
        /// Wraps the scaled BGRA buffer as a premultiplied 96 DPI Avalonia bitmap and saves it
        /// under a name built from the thumbnail index and the chosen frame time.
        /// </summary>
        private static void SaveFrameAsThumbFast(
            byte* scaledBuffer, int scaledStride,
            string dirToSave, int outWidth, int outHeight,
            int index, double chosenTimeSec)
        {
            // Files are named by thumbnail index and millisecond timestamp.
            long ms = (long)Math.Round(chosenTimeSec * 1000.0);
            // Negative times are clamped so the zero-padded number in the file name never gets a
            // minus sign.
            if (ms < 0) ms = 0;

            // For example, index 7 at 12.3456 s rounds to 12346 ms and gives
            // t_0007_000000012346.jpg, so names sort by index and then time.
            string filename = Path.Combine(dirToSave, $"t_{index:D4}_{ms:D12}.jpg");

            // The bitmap reads from the unmanaged scaled buffer, which is overwritten by the next
            // thumbnail, so it is saved and disposed before the loop continues.
            using var bmp = new Bitmap(
                PixelFormat.Bgra8888,
                AlphaFormat.Premul,
                (IntPtr)scaledBuffer,
                new PixelSize(outWidth, outHeight),
                new Avalonia.Vector(96, 96),
                scaledStride);

            bmp.Save(filename);
        }

        // Calculate evenly-spaced target times across the media duration.
        // If duration is unknown (<=0), we'll just target 0.
        private static double[] BuildThumbnailTargets(double totalSec, int count)
        {
            // Keeps the last target slightly before the reported duration, where a frame is more
            // likely to exist.
            double eps = 0.001;

            var arr = new double[count];

            // A single thumbnail always targets the start of the media.
            if (count == 1)
            {
                arr[0] = 0.0;
                return arr;
            }

            // With totalSec = 10 and eps = 0.001, end is 9.999; a duration of 0 or less gives end
            // 0.
            double end = (totalSec > 0) ? Math.Max(0.0, totalSec - eps) : 0.0;

            // For count = 5 and end = 9.999 the targets are 0, 2.49975, 4.9995, 7.49925 and 9.999,
            // so the first and last thumbnails sit at the two ends.
            for (int i = 0; i < count; i++)
            {
                // Evenly spaced including both ends (if end==0, all collapse to 0)
                arr[i] = (end == 0.0) ? 0.0 : (i * end / (count - 1));
            }

            return arr;
        }

        /// <summary>
        /// Seeks back to the nearest preceding keyframe then decodes forward until the target
        /// time, picking whichever of the two bracketing frames is closest. `direction` controls
        /// which side wins ties/always: -1 = always the last frame at or before target (clip start,
        /// never includes a frame from before the cut), +1 = always the first frame at or after
        /// target (clip end, never includes a frame from past the cut), 0 = closest of the pair.
        /// </summary>
        private static bool TryDecodeClosestFrameAtTarget(
            AVFormatContext* fmt,
            AVCodecContext* dec,
            AVPacket* pkt,
            AVFrame* prev,
            AVFrame* cur,
            int videoIndex,
            long startPts,
            double timeBase,
            double targetSec,
            out bool pickPrev,
            out double chosenTimeSec,
            CancellationToken cancellation = default,
            int direction = 0)
        {
            // These defaults are what callers see when the method returns false.
            pickPrev = false;
            chosenTimeSec = 0;

            // Drops any frame data left from a previous target, because both frames are reused
            // across calls.
            ffmpeg.av_frame_unref(prev);
            ffmpeg.av_frame_unref(cur);

            // Seek near target time (stream time base)
            long target_ts = startPts + SecondsToStreamPts(targetSec, timeBase);
            // Only applies when the target lies after the stream start; for a target of exactly
            // startPts there is no earlier timestamp to back off to.
            if (direction < 0 && target_ts > startPts)
            {
                // Decode a tiny run-up from the keyframe so the last presented frame is exact,
                // instead of landing on an intra frame that sits slightly past the cut point.
                target_ts -= 1;
            }

            // With AVSEEK_FLAG_BACKWARD the demuxer lands on a keyframe at or before target_ts;
            // for direction 0 any position up to long.MaxValue is allowed, otherwise the seek must
            // not land past the target.
            int ret = ffmpeg.avformat_seek_file(fmt, videoIndex, long.MinValue, target_ts,
                direction == 0 ? long.MaxValue : target_ts, ffmpeg.AVSEEK_FLAG_BACKWARD);
            // If the range seek fails, a plain backward seek to the same timestamp is tried before
            // giving up.
            if (ret < 0)
            {
                ret = ffmpeg.av_seek_frame(fmt, videoIndex, target_ts, ffmpeg.AVSEEK_FLAG_BACKWARD);
                if (ret < 0)
                    return false;
            }

            // best effort (not critical)
            ffmpeg.avcodec_flush_buffers(dec);

            // got records whether any frame has been decoded since the seek; prevT is the time of
            // the last frame that lies before the target.
            int got = 0;
            double prevT = 0.0;

            // Decode forward until we're at/after target
            while (ffmpeg.av_read_frame(fmt, pkt) >= 0)
            {
                try
                {
                    // Cancellation is checked once per packet; the exception leaves through the
                    // finally blocks, so the packet and the caller's FFmpeg objects are still
                    // released.
                    cancellation.ThrowIfCancellationRequested();
                    // Packets from other streams are skipped; the finally block still unreferences
                    // them.
                    if (pkt->stream_index != videoIndex)
                        continue;

                    // EAGAIN means the decoder must hand out frames first; it is tolerated here
                    // because the receive loop below drains those frames.
                    ret = ffmpeg.avcodec_send_packet(dec, pkt);
                    if (ret < 0 && ret != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                        throw new ApplicationException($"avcodec_send_packet failed: {ret}");

                    while (true)
                    {
                        ret = ffmpeg.avcodec_receive_frame(dec, cur);
                        // EAGAIN means the decoder needs another packet, so control goes back to
                        // reading.
                        if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                            break;
                        if (ret == ffmpeg.AVERROR_EOF)
                            break;
                        if (ret < 0)
                            throw new ApplicationException($"avcodec_receive_frame failed: {ret}");

                        // Frame time in seconds measured from the stream start, so it compares
                        // directly with targetSec.
                        double t = FrameTimeSec(cur, startPts, timeBase);

                        // The first frame after the seek is usually the keyframe, and it becomes
                        // the fallback candidate even if it lies after the target.
                        if (got == 0)
                        {
                            ffmpeg.av_frame_unref(prev);
                            ffmpeg.av_frame_ref(prev, cur);
                            prevT = t;
                            got = 1;

                            if (t >= targetSec)
                            {
                                // We're already at/after target on the keyframe itself
                                pickPrev = false;
                                chosenTimeSec = t;
                                return true;
                            }
                        }
                        else
                        {
                            // Frames still before the target replace prev, so prev always holds
                            // the latest frame that lies before the target.
                            if (t < targetSec)
                            {
                                ffmpeg.av_frame_unref(prev);
                                ffmpeg.av_frame_ref(prev, cur); // keep previous < target
                                prevT = t;
                                continue;
                            }

                            // t >= target, choose based on direction. "Closest" can land on a
                            // frame slightly PAST the clip boundary, which for a cut start/end
                            // then bleeds into the neighbouring source; one direction or the
                            // other keeps cut frames within the cut without nudging into the
                            // previous/next part.
                            double dPrev = Math.Abs(targetSec - prevT);
                            double dCur = Math.Abs(t - targetSec);

                            // For a target of 2.00 s with prevT 1.96 and t 2.02, dPrev equals
                            // dCur, so direction 0 picks prev because ties favour the earlier
                            // frame; with t 2.01 it would pick cur. direction +1 always takes cur
                            // and -1 always takes prev.
                            pickPrev = direction < 0 || (direction == 0 && dPrev <= dCur);
                            chosenTimeSec = pickPrev ? prevT : t;
                            return true;
                        }
                    }
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns and continue,
                    // so the packet is always unreferenced before the next read or before
                    // returning.
                    ffmpeg.av_packet_unref(pkt);
                }
            }

            // EOF → drain decoder
            ret = ffmpeg.avcodec_send_packet(dec, null);
            // A null packet puts the decoder into draining mode so frames it still holds are
            // handed out; EOF from a decoder that is already draining is accepted too.
            if (ret >= 0 || ret == ffmpeg.AVERROR_EOF)
            {
                while (true)
                {
                    ret = ffmpeg.avcodec_receive_frame(dec, cur);
                    // Any end or error during draining stops the search and falls through to the
                    // prev fallback below.
                    if (ret == ffmpeg.AVERROR_EOF || ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret < 0)
                        break;

                    double t = FrameTimeSec(cur, startPts, timeBase);

                    // While draining, a first frame past the target ends the search at once only
                    // for direction +1; otherwise it becomes the fallback and draining continues.
                    if (got == 0)
                    {
                        ffmpeg.av_frame_unref(prev);
                        ffmpeg.av_frame_ref(prev, cur);
                        prevT = t;
                        got = 1;

                        if (direction > 0 && t >= targetSec)
                        {
                            chosenTimeSec = t;
                            return true;
                        }
                    }
                    else
                    {
                        if (t < targetSec)
                        {
                            ffmpeg.av_frame_unref(prev);
                            ffmpeg.av_frame_ref(prev, cur);
                            prevT = t;
                            continue;
                        }

                        // Same choice as in the main loop: the closer frame wins for direction 0,
                        // with ties going to prev.
                        double dPrev = Math.Abs(targetSec - prevT);
                        double dCur = Math.Abs(t - targetSec);
                        pickPrev = direction < 0 || (direction == 0 && dPrev <= dCur);
                        chosenTimeSec = pickPrev ? prevT : t;
                        return true;
                    }
                }
            }

            // If we decoded at least one frame but never crossed target (can happen near the end),
            // fall back to prev.
            if (got == 1)
            {
                // The last frame decoded before the target is returned, so a target beyond the
                // last frame yields the final available frame.
                pickPrev = true;
                chosenTimeSec = prevT;
                return true;
            }

            // Reached only when no frame could be decoded after the seek.
            return false;
        }

        /// <summary>
        /// Converts seconds to stream time-base units; with a time base of 1/90000, 2.5 s becomes
        /// 225000. A zero or negative time or time base gives 0.
        /// </summary>
        private static long SecondsToStreamPts(double seconds, double timeBase)
        {
            // A target at or before zero always maps to the stream start.
            if (timeBase <= 0 || seconds <= 0) return 0;
            return (long)Math.Round(seconds / timeBase);
        }

        /// <summary>
        /// Returns a frame's presentation time in seconds relative to start_pts, falling back from
        /// best_effort_timestamp to pts.
        /// </summary>
        private static double FrameTimeSec(AVFrame* f, long start_pts, double timeBase)
        {
            // Prefer best_effort_timestamp
            long pts = (f->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE) ? f->best_effort_timestamp : f->pts;
            // Frames with no timestamp are treated as being at time 0.
            if (pts == ffmpeg.AV_NOPTS_VALUE) return 0.0;

            // For a time base of 1/1000, start_pts 500 and pts 2500, t is 2.0 s; frames before the
            // stream start are clamped to 0.
            double t = (pts - start_pts) * timeBase;
            return (t < 0) ? 0.0 : t;
        }

        /// <summary>
        /// Returns the duration in seconds, or 0 when neither the stream nor the container reports
        /// one.
        /// </summary>
        private static double EstimateTotalSeconds(AVFormatContext* fmt_ctx, AVStream* st)
        {
            // Prefer stream duration if available
            if (st->duration != ffmpeg.AV_NOPTS_VALUE)
            {
                double tb = ffmpeg.av_q2d(st->time_base);
                return Math.Max(0.0, st->duration * tb);
            }

            // Else fall back to container duration (AV_TIME_BASE)
            if (fmt_ctx->duration != ffmpeg.AV_NOPTS_VALUE)
            {
                // The container duration is in AV_TIME_BASE units (microseconds), so 12,500,000
                // becomes 12.5 s.
                return Math.Max(0.0, (double)fmt_ctx->duration / ffmpeg.AV_TIME_BASE);
            }

            return 0.0;
        }

        /// <summary>
        /// Returns a single preview bitmap scaled to outWidth, or null when no video frame could be
        /// loaded.
        /// </summary>
        public static Bitmap GetImage(string sourceFile, int outWidth = 130)
        {
            // With skip 3, frames are only collected once four decode passes have produced frames,
            // so the preview comes from slightly after the first frames.
            var blocks = LoadBlocks(sourceFile, Common.MediaType.Video, 1, skip: 3);

            return ImageFromFrame(blocks, outWidth);
        }

        /// <summary>
        /// Converts the block at index to a bitmap of outWidth pixels wide whose height keeps the
        /// source aspect ratio.
        /// </summary>
        private static Bitmap ImageFromFrame(MediaBlockBuffer blocks, int outWidth, int index = 0)
        {
            if (blocks != null && blocks.Count > 0)
            {
                var clone = (VideoBlock)blocks[index];
                IntPtr ptr = clone.Buffer;

                var originalStride = clone.PixelWidth;
                var frameHeight = clone.PixelHeight;
                // PixelWidth is used as the source width, so a 1920×1080 frame at outWidth 130
                // gives 130 × 1080 / 1920 = 73.125, rounded to 73; the height is at least 1.
                var outHeight = Math.Max(1, (int)Math.Round((double)(outWidth * frameHeight) / originalStride));

                using (var writeableBitmap = Overlay.ImageFromPtr(ptr, originalStride, frameHeight))
                {
                    using (var locked = writeableBitmap.Lock())
                    {
                        // Each row is 4 bytes per pixel, matching the Bgra8888 format used below.
                        int rowBytes = 4 * originalStride;

                        var image = new Bitmap(
                            PixelFormat.Bgra8888,
                            AlphaFormat.Premul,
                            locked.Address,
                            new PixelSize(originalStride, frameHeight),
                            new Avalonia.Vector(96, 96),
                            rowBytes);

                        // The full-size bitmap is built over the locked pixels and then scaled
                        // with high-quality interpolation to the requested size before the lock is
                        // released.
                        return image.CreateScaledBitmap(new PixelSize(outWidth, outHeight), BitmapInterpolationMode.HighQuality);
                    }
                }
            }

            // A null or empty block buffer gives null.
            return null;
        }

        /// <summary>
        /// Loads a media file's audio or video blocks
        /// </summary>
        /// <param name="mediaSource">The source.</param>
        /// <param name="sourceType">The source type.</param>
        /// <param name="count">The maximum count.</param>
        /// <exception cref="MediaContainerException">Stream not found</exception>
        internal static MediaBlockBuffer LoadBlocks(string mediaSource, Common.MediaType sourceType, int count = 0, int skip = -1, bool withInterval = false)
        {
            // A null, empty or whitespace-only path is rejected before any container is created.
            if (string.IsNullOrWhiteSpace(mediaSource))
                throw new ArgumentNullException("mediaSource");

            using (var container = new MediaContainer(mediaSource))
            {
                container.Initialize();
                // The options are set after Initialize and before Open; only the video stream is
                // enabled, whatever sourceType asks for.
                container.MediaOptions.IsAudioDisabled = true;
                container.MediaOptions.IsVideoDisabled = false;
                container.MediaOptions.IsSubtitleDisabled = true;

                container.Open();

                // The seekable component must be of the requested type, otherwise there is nothing
                // to collect blocks from.
                if (container.Components.Seekable == null || container.Components.SeekableMediaType != sourceType)
                {
                    throw new MediaContainerException($"Could not find a stream of type '{sourceType}' to load blocks from");
                }

                // The initial capacity only avoids regrowth for large requests; the list grows
                // past it if needed.
                List<MediaFrame> frames = new(8192);
                var readPacketCount = 0;
                double durationSec = container.MediaInfo.Duration.TotalSeconds;
                double timePart = 0;
                // timePart is the spacing between sampled frames when withInterval is set: 100 s
                // and count 3 gives Math.Round(33.33) = 33 s, while 100 s and count 200 keeps the
                // fraction 0.5 s.
                if (count > durationSec)
                {
                    timePart = durationSec / count;
                }
                else
                {
                    timePart = Math.Round(durationSec / count);
                }
                var partMilli = TimeSpan.FromSeconds(timePart);
                var lastMilli = TimeSpan.Zero;

                // Reads and decodes one step at a time until enough frames are collected or the
                // stream ends without producing frames.
                while (true)
                {
                    container.Read();
                    var packetFrames = container.Decode();

                    foreach (var t in packetFrames)
                    {
                        if (t.MediaType != sourceType)
                            continue;

                        if (!withInterval)
                        {
                            // Without withInterval, frames are taken only once readPacketCount
                            // exceeds skip; the default skip of -1 takes frames from the first
                            // pass.
                            if (readPacketCount > skip)
                                frames.Add(t);
                        }
                        else
                        {
                            // With withInterval, one frame is taken at or after each checkpoint,
                            // then the container seeks ahead by timePart to the next checkpoint.
                            if (t.StartTime >= lastMilli)
                            {
                                frames.Add(t);
                                lastMilli = lastMilli.Add(partMilli);
                                container.Seek(lastMilli);
                            }
                        }
                    }

                    // Stops at end of stream once a pass yields no frames, or as soon as count
                    // frames are held; one pass can overshoot count, since every matching frame
                    // from it is added.
                    if ((packetFrames.Count <= 0 && container.IsAtEndOfStream)
                        || frames.Count >= count)
                        break;

                    // Only passes that produced frames advance the counter that skip is compared
                    // against.
                    if (packetFrames.Count > 0)
                        readPacketCount++; // increment the reading sequence count
                }

                // Blocks are built while the container is still open because Add is given the
                // container along with each frame.
                var blocks = new MediaBlockBuffer(frames.Count, sourceType);

                foreach (var frame in frames)
                    blocks.Add(frame, container);

                frames.Clear();
                // The container is closed explicitly before the using block disposes it.
                container.Close();
                return blocks;
            }
        }

        /// <summary>
        /// Computes the picture number.
        /// </summary>
        /// <param name="streamStartTime">The stream start time.</param>
        /// <param name="pictureStartTime">The picture start time.</param>
        /// <param name="frameRate">The frame rate.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static long ComputePictureNumber(TimeSpan streamStartTime, TimeSpan pictureStartTime, AVRational frameRate)
        {
            // TimeSpan.MinValue marks an unknown time and is treated as 0.
            var streamStart = streamStartTime == TimeSpan.MinValue ? 0 : streamStartTime.Ticks;
            var pictureStart = pictureStartTime == TimeSpan.MinValue ? 0 : pictureStartTime.Ticks;

            // Pictures stamped before the stream start are counted as the first picture.
            if (pictureStart < streamStart)
                pictureStart = streamStart;

            var pictureTimeOffset = TimeSpan.FromTicks(pictureStart - streamStart);

            // Picture numbers start at 1: a picture 2 s in at 30000/1001 fps gives 2 × 30000 /
            // 1001 ≈ 59.94, rounded to 60, plus 1 = 61.
            var timeNumber = 1 + Math.Round((pictureTimeOffset.TotalSeconds * frameRate.num) / frameRate.den, 0, MidpointRounding.ToEven);
            return (long)timeNumber;
        }

        /// <summary>
        /// Computes the smtpe time code.
        /// </summary>
        /// <param name="pictureNumber">The picture number.</param>
        /// <param name="frameRate">The frame rate.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static string ComputeSmtpeTimeCode(long pictureNumber, AVRational frameRate)
        {
            // Turns the 1-based picture number into the zero-based frame number that FFmpeg
            // timecodes expect; values of int.MaxValue or more wrap by modulo so they fit an int.
            var originalPictureNumber = pictureNumber - 1;
            var pictureNumber32 =
                Convert.ToInt32(originalPictureNumber >= int.MaxValue ? originalPictureNumber % int.MaxValue : originalPictureNumber);

            // The timecode struct is allocated with av_malloc and initialised for the frame rate
            // with no flags and a start frame of 0.
            var timeRep = Marshal.SizeOf(typeof(AVTimecode));
            var avTimeCode = (AVTimecode*)ffmpeg.av_malloc(Convert.ToUInt64(timeRep));
            ffmpeg.av_timecode_init(avTimeCode, frameRate, 0, 0, null);

            // Adjust the NTSC framenumber
            var framenum = (frameRate.num == 30000 && frameRate.den == 1001) ?
                ffmpeg.av_timecode_adjust_ntsc_framenum2(pictureNumber32, Convert.ToInt32(avTimeCode->fps)) :
                pictureNumber32;

            // For 30000/1001 the frame number is first adjusted for NTSC drop-frame counting
            // before the SMPTE value is built.
            var ptrSmtpe = ffmpeg.av_timecode_get_smpte_from_framenum(avTimeCode, framenum);
            // AV_TIMECODE_STR_SIZE is FFmpeg's buffer size for a formatted timecode string.
            var buffer = (byte*)ffmpeg.av_malloc(ffmpeg.AV_TIMECODE_STR_SIZE);
            ffmpeg.av_timecode_make_smpte_tc_string(buffer, ptrSmtpe, 1);
            // The text is copied into a managed string before the native buffer is freed below.
            var result = Marshal.PtrToStringAnsi((IntPtr)buffer);

            // Both native allocations are freed only after the string has been copied out.
            ffmpeg.av_free(avTimeCode);
            ffmpeg.av_free(buffer);

            return result;
        }

        /// <summary>
        /// Look for the first occurrence of a presentation time.
        /// To do this, you need to pass an item that has a timestamp on it.
        /// </summary>
        /// <typeparam name="TItem">The type of the item.</typeparam>
        /// <typeparam name="TComparable">The type of the comparable.</typeparam>
        /// <param name="items">The items.</param>
        /// <param name="value">The value.</param>
        /// <returns>
        ///   <para>
        /// Such object or -1 if not found.
        ///   </para>
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static int StartIndexOf<TItem, TComparable>(this IList<TItem> items, TComparable value)
            where TItem : IComparable<TComparable>
        {
            // Binary search over items sorted ascending; it returns the largest index whose item
            // compares at or below value, or -1 when the first item is already above value.
            var lastIndex = items.Count;

            if (lastIndex <= 0)
                return -1;

            // A single-item list returns 0 without any comparison.
            if (lastIndex == 1)
                return 0;

            var first = 0;
            var last = lastIndex - 1;

            // Gives -1 unless the first item compares at or below value.
            if (items[first].CompareTo(value) > 0)
                return -1;

            // A value at or past the last item maps to the last index.
            if (items[last].CompareTo(value) <= 0)
                return last;


            // The loop keeps items[first] at or below value and items[last] above it, narrowing
            // until the two are adjacent; equal items move first rightward, so a run of equal
            // items resolves to its last element.
            while (last - first > 1)
            {
                var center = first + (last - first) / 2;
                var item = items[center];

                if (item.CompareTo(value) > 0)
                    last = center;
                else
                    first = center;
            }

            // For times [0, 10, 20, 30] and value 25 the search ends with first 2 and last 3, and
            // this scan returns 2.
            for (int i = last; i >= first; i--)
            {
                var item = items[i];

                if (item.CompareTo(value) <= 0)
                    return i;
            }

            return -1;
        }

        /// <summary>  
        /// Converts a hexadecimal string to a byte array  
        /// </summary>  
        internal static byte[] HexToBytes(this string hexString)
        {
            // Each pair of hex digits becomes one byte, so "0A1F" gives {0x0A, 0x1F}; a null
            // string throws on Length.
            if (hexString.Length % 2 != 0)
            {
                throw new ArgumentException("The binary key cannot have an odd number of digits: " + hexString);
            }

            byte[] HexAsBytes = new byte[hexString.Length / 2];
            for (int index = 0; index < HexAsBytes.Length; index++)
            {
                string byteValue = hexString.Substring(index * 2, 2);
                // byte.Parse with HexNumber accepts upper- or lower-case digits and throws
                // FormatException on any other character.
                HexAsBytes[index] = byte.Parse(byteValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return HexAsBytes;
        }

        /// <summary>
        /// Read samples-per-second decoded grayscale frames from a clip without writing them to disk.
        /// The callback receives both scene/cut geometry buffers and tiny luma buffers for structural salience.
        /// </summary>
        public static void ReadStoryFrames(
            string path,
            double duration,
            int samplesPerSecond,
            int imageSize,
            int lumaWidth,
            int lumaHeight,
            Action<int, byte[], byte[]> consume,
            CancellationToken cancellation)
        {
            // Decodes the clip once from the start and hands one frame per sample slot to consume:
            // the sample index, a square BGRA buffer and a GRAY8 buffer.
            AVFormatContext* inputContext = null;
            AVCodecContext* decoder = null;
            AVCodec* codec = null;
            AVPacket* packet = null;
            AVFrame* frame = null;
            AVDictionary* options = null;
            SwsContext* geometryScaler = null;
            SwsContext* lumaScaler = null;
            // Both buffers are reused for every callback, so consume must copy anything it keeps
            // before returning; the square BGRA buffer ignores the source aspect ratio.
            var geometryFrame = new byte[imageSize * imageSize * 4];
            var lumaFrame = new byte[lumaWidth * lumaHeight];

            try
            {
                // The protocol whitelist limits this input to local file access.
                ffmpeg.av_dict_set(&options, "protocol_whitelist", "file", 0);
                RequireStoryDecode(ffmpeg.avformat_open_input(&inputContext, path, null, &options), "open video");
                RequireStoryDecode(ffmpeg.avformat_find_stream_info(inputContext, null), "read video streams");
                var streamIndex = ffmpeg.av_find_best_stream(inputContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0);
                RequireStoryDecode(streamIndex, "find video");
                if (codec == null)
                    throw new InvalidOperationException("No decoder is available for this video.");

                var stream = inputContext->streams[streamIndex];
                decoder = ffmpeg.avcodec_alloc_context3(codec);
                packet = ffmpeg.av_packet_alloc();
                frame = ffmpeg.av_frame_alloc();
                if (decoder == null || packet == null || frame == null)
                    throw new InvalidOperationException("Cannot allocate video analysis buffers.");

                RequireStoryDecode(ffmpeg.avcodec_parameters_to_context(decoder, stream->codecpar), "configure decoder");
                // Decoding uses half the cores, kept between 1 and 4 threads.
                decoder->thread_count = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
                RequireStoryDecode(ffmpeg.avcodec_open2(decoder, codec, null), "start decoder");

                var timeBase = ffmpeg.av_q2d(stream->time_base);
                // Frame times are measured from the stream's start_time, or from 0 when the stream
                // reports none.
                var origin = stream->start_time == ffmpeg.AV_NOPTS_VALUE ? 0L : stream->start_time;
                var nextSample = 0;
                // duration 10.4 s at 2 samples per second gives 20 slots, numbered 0 to 19.
                var totalSamples = (int)Math.Floor(duration * samplesPerSecond);
                var endOfInput = false;

                // Reading stops at end of input or once every sample slot has been filled.
                while (!endOfInput && nextSample < totalSamples)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var read = ffmpeg.av_read_frame(inputContext, packet);
                    // Only AVERROR_EOF marks the end; any other negative read result throws below.
                    endOfInput = read == ffmpeg.AVERROR_EOF;
                    if (!endOfInput)
                    {
                        RequireStoryDecode(read, "read frame packet");
                        if (packet->stream_index != streamIndex)
                        {
                            ffmpeg.av_packet_unref(packet);
                            continue;
                        }
                    }

                    // At end of input a null packet switches the decoder to draining, so the
                    // frames it still holds are received in the loop below.
                    var submit = ffmpeg.avcodec_send_packet(decoder, endOfInput ? null : packet);
                    ffmpeg.av_packet_unref(packet);
                    RequireStoryDecode(submit, "decode packet");

                    // Frames are drained until the decoder needs more input or every slot has been
                    // filled.
                    while (nextSample < totalSamples)
                    {
                        var receive = ffmpeg.avcodec_receive_frame(decoder, frame);
                        if (receive == ffmpeg.AVERROR(ffmpeg.EAGAIN) || receive == ffmpeg.AVERROR_EOF)
                            break;

                        RequireStoryDecode(receive, "decode video frame");
                        var timestamp = frame->best_effort_timestamp;
                        // Frames without a best-effort timestamp cannot be placed in a slot and
                        // are dropped.
                        if (timestamp == ffmpeg.AV_NOPTS_VALUE)
                            continue;

                        // The frame time is rounded to the nearest slot: at 2 samples per second,
                        // a frame at 1.26 s gives floor(2.52 + 0.5) = 3.
                        var frameSample = (int)Math.Floor((timestamp - origin) * timeBase * samplesPerSecond + 0.5);
                        // Frames landing on a slot already served are dropped; slots that no frame
                        // rounds to are left out, so sample indices can jump.
                        if (frameSample < nextSample)
                            continue;
                        // A frame past the last slot ends the whole read, and setting endOfInput
                        // stops the outer loop too.
                        if (frameSample >= totalSamples)
                        {
                            endOfInput = true;
                            break;
                        }

                        cancellation.ThrowIfCancellationRequested();
                        // Each scaler is passed by reference so the same SwsContext variables
                        // serve every frame and are freed in the finally block.
                        ConfigureStoryScaler(ref geometryScaler, frame, imageSize, imageSize, AVPixelFormat.AV_PIX_FMT_BGRA);
                        ConfigureStoryScaler(ref lumaScaler, frame, lumaWidth, lumaHeight, AVPixelFormat.AV_PIX_FMT_GRAY8);
                        // The managed buffers are pinned only for the duration of the two scale
                        // calls.
                        fixed (byte* geometry = geometryFrame, luma = lumaFrame)
                        {
                            ScaleFrame(frame, geometryScaler, geometry, imageSize * 4);
                            ScaleFrame(frame, lumaScaler, luma, lumaWidth);
                        }

                        // nextSample then moves past the served slot, so each slot reaches consume
                        // at most once.
                        consume(frameSample, geometryFrame, lumaFrame);
                        nextSample = frameSample + 1;
                    }
                }
            }
            finally
            {
                // Releases everything, including objects left null by an early failure.
                ffmpeg.av_dict_free(&options);
                ffmpeg.sws_freeContext(geometryScaler);
                ffmpeg.sws_freeContext(lumaScaler);
                ffmpeg.av_frame_free(&frame);
                ffmpeg.av_packet_free(&packet);
                ffmpeg.avcodec_free_context(&decoder);
                ffmpeg.avformat_close_input(&inputContext);
            }
        }

        /// <summary>
        /// Read four frames spread across a clip, scaled so that the longer side is 384 pixels.
        /// </summary>
        public static bool ReadClipTitleFrames(
            string path,
            double start,
            double end,
            Action<byte[], int, int> consume,
            CancellationToken cancellation)
        {
            // Targets 10%, 35%, 65% and 90% of [start, end] with direction 0; because no clamp is
            // applied, the longer side becomes 384 even when the source is smaller.
            return ReadSelectedFrames(path, start, end, [.1, .35, .65, .9], 384, 0, consume, cancellation);
        }

        /// <summary>
        /// Decode the clip frame on the selected side of a cut: the first frame at or after the
        /// start, or the last frame before the end.
        /// </summary>
        public static bool ReadCutBoundaryFrame(
            string path,
            double start,
            double end,
            bool leading,
            int maxDimension,
            Action<byte[], int, int> consume,
            CancellationToken cancellation)
        {
            // Clamp without enlarging so thumbnails keep their aspect ratio and bounded memory use.
            return ReadSelectedFrames(path, start, end, leading ? [0] : [1], maxDimension, leading ? 1 : -1,
                consume, cancellation);
        }

        /// <summary>
        /// Decodes one frame per normalised position within [start, end] and hands each one to
        /// consume scaled to maxDimension. It returns false on an invalid range, a missing decoder,
        /// a failed search or a frame out of order; frames already passed to consume before that
        /// stay delivered.
        /// </summary>
        private static bool ReadSelectedFrames(
            string path,
            double start,
            double end,
            double[] positions,
            int maxDimension,
            int direction,
            Action<byte[], int, int> consume,
            CancellationToken cancellation)
        {
            AVFormatContext* inputContext = null;
            AVCodecContext* decoder = null;
            AVCodec* codec = null;
            AVPacket* packet = null;
            AVFrame* current = null;
            AVFrame* fallback = null;
            AVDictionary* options = null;
            SwsContext* scaler = null;
            // Grown on demand and reused for every position, so consume receives a buffer that may
            // be longer than width × height × 4.
            byte[] frameBytes = null;

            try
            {
                ffmpeg.av_dict_set(&options, "protocol_whitelist", "file", 0);
                RequireStoryDecode(ffmpeg.avformat_open_input(&inputContext, path, null, &options), "open video");
                RequireStoryDecode(ffmpeg.avformat_find_stream_info(inputContext, null), "read video streams");
                var streamIndex = ffmpeg.av_find_best_stream(inputContext, AVMediaType.AVMEDIA_TYPE_VIDEO,
                    -1, -1, &codec, 0);
                RequireStoryDecode(streamIndex, "find video");
                // A missing decoder or an empty or negative range returns false; the finally block
                // still closes the input that was opened.
                if (codec == null || start < 0 || start >= end)
                    return false;

                var stream = inputContext->streams[streamIndex];
                decoder = ffmpeg.avcodec_alloc_context3(codec);
                packet = ffmpeg.av_packet_alloc();
                current = ffmpeg.av_frame_alloc();
                fallback = ffmpeg.av_frame_alloc();
                if (decoder == null || packet == null || current == null || fallback == null)
                    throw new InvalidOperationException("Cannot allocate clip frame buffers.");

                RequireStoryDecode(ffmpeg.avcodec_parameters_to_context(decoder, stream->codecpar), "configure decoder");
                // Boundary reads use two decoder threads; spread reads use half the cores, between
                // 1 and 4.
                decoder->thread_count = direction == 0 ? Math.Clamp(Environment.ProcessorCount / 2, 1, 4) : 2;
                RequireStoryDecode(ffmpeg.avcodec_open2(decoder, codec, null), "start decoder");

                var timeBase = ffmpeg.av_q2d(stream->time_base);
                var origin = stream->start_time == ffmpeg.AV_NOPTS_VALUE ? 0L : stream->start_time;
                // Each chosen time must be strictly later than the previous one, so two positions
                // that resolve to the same frame fail the whole call.
                double previous = double.NegativeInfinity;
                foreach (var normalized in positions)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // For start 10 and end 20, position 0.35 targets 13.5 s.
                    var target = start + normalized * (end - start);
                    if (!TryDecodeClosestFrameAtTarget(inputContext, decoder, packet, fallback, current, streamIndex,
                            origin, timeBase, target, out var pickPrev, out var chosenTime, cancellation, direction) ||
                        chosenTime < start - .000001 || chosenTime >= end || chosenTime <= previous)
                    {
                        // A chosen frame before start (with a tolerance of 1 microsecond) or at or
                        // after end is rejected, so every frame returned lies inside [start, end).
                        return false;
                    }

                    previous = chosenTime;
                    // fallback plays the prev role in the search, so pickPrev selects it.
                    var source = pickPrev ? fallback : current;
                    // 1920×1080 with maxDimension 384 gives scale 0.2 and 384×216; for boundary
                    // reads the scale is capped at 1, so a 640×360 source with maxDimension 1920
                    // stays 640×360.
                    var scale = maxDimension / (double)Math.Max(source->width, source->height);
                    if (direction != 0)
                        scale = Math.Min(1.0, scale);
                    // Dimensions are rounded down to even numbers with a minimum of 2; a computed
                    // width of 853 becomes 852.
                    var width = Math.Max(2, (int)(source->width * scale) & ~1);
                    var height = Math.Max(2, (int)(source->height * scale) & ~1);
                    ConfigureStoryScaler(ref scaler, source, width, height, AVPixelFormat.AV_PIX_FMT_BGRA);
                    // 64 spare bytes are added beyond the packed BGRA size of width × height × 4.
                    var required = width * height * 4 + 64;
                    if (frameBytes == null || frameBytes.Length < required)
                        frameBytes = new byte[required];
                    fixed (byte* output = frameBytes)
                        ScaleFrame(source, scaler, output, width * 4);
                    // consume receives the real width and height and must read only the first
                    // width × height × 4 bytes.
                    consume(frameBytes, width, height);
                }

                return true;
            }
            finally
            {
                // The scaler and both frames are freed here, whatever path left the try.
                ffmpeg.av_dict_free(&options);
                ffmpeg.sws_freeContext(scaler);
                ffmpeg.av_frame_free(&current);
                ffmpeg.av_frame_free(&fallback);
                ffmpeg.av_packet_free(&packet);
                ffmpeg.avcodec_free_context(&decoder);
                ffmpeg.avformat_close_input(&inputContext);
            }
        }

        /// <summary>
        /// Treats any negative FFmpeg result as an error and names the action in the message; zero
        /// or positive results, such as a stream index, pass through.
        /// </summary>
        private static void RequireStoryDecode(int result, string action)
        {
            if (result < 0)
                throw new InvalidOperationException($"Cannot {action} ({result}).");
        }

        /// <summary>
        /// Sequentially decodes source frames between two times. One demuxer/decoder serves
        /// every frame, avoiding the per-frame demux, seek and decoder setup cost.
        /// </summary>
        public sealed unsafe class CutFrameReader : IDisposable
        {
            /// <summary>
            /// The native objects are owned by this reader and freed only in Dispose.
            /// </summary>
            private AVFormatContext* input;
            private AVCodecContext* decoder;
            private AVPacket* packet;
            private AVFrame* frame;
            private SwsContext* scaler;
            /// <summary>
            /// Fixed at construction: the stream being read, its start timestamp and time base, and
            /// the [start, end) window in seconds.
            /// </summary>
            private readonly int streamIndex;
            private readonly long origin;
            private readonly double timeBase;
            private readonly double start;
            private readonly double end;
            /// <summary>
            /// Set once a null packet has been sent at end of input, so no more packets are read.
            /// </summary>
            private bool draining;
            /// <summary>
            /// Once set, MoveNext returns false without touching the decoder.
            /// </summary>
            private bool finished;
            /// <summary>
            /// Time of the current frame in seconds from the stream start; it is set by MoveNext
            /// and MoveToNearest.
            /// </summary>
            public double Time { get; private set; }
            /// <summary>
            /// Width and Height read the current frame, so they are meaningful only after MoveNext
            /// or MoveToNearest has returned true.
            /// </summary>
            public int Width => frame->width;
            public int Height => frame->height;

            /// <summary>
            /// Opens the file, prepares a two-thread decoder and seeks backward to a keyframe at or
            /// before start; frames before start are discarded later by MoveNext.
            /// </summary>
            public CutFrameReader(string path, TimeSpan start, TimeSpan end)
            {
                this.start = start.TotalSeconds;
                this.end = end.TotalSeconds;
                AVDictionary* options = null;
                AVFormatContext* openedInput = null;
                try
                {
                    ffmpeg.av_dict_set(&options, "protocol_whitelist", "file", 0);
                    var open = ffmpeg.avformat_open_input(&openedInput, path, null, &options);
                    // The field is assigned before the result is checked, so Dispose in the catch
                    // block can close a context that the open call left behind.
                    input = openedInput;
                    RequireStoryDecode(open, "open transition video");
                    RequireStoryDecode(ffmpeg.avformat_find_stream_info(input, null), "read transition streams");
                    AVCodec* codec = null;
                    streamIndex = ffmpeg.av_find_best_stream(input, AVMediaType.AVMEDIA_TYPE_VIDEO,
                        -1, -1, &codec, 0);
                    RequireStoryDecode(streamIndex, "find transition video");
                    var stream = input->streams[streamIndex];
                    origin = stream->start_time == ffmpeg.AV_NOPTS_VALUE ? 0 : stream->start_time;
                    timeBase = ffmpeg.av_q2d(stream->time_base);
                    decoder = ffmpeg.avcodec_alloc_context3(codec);
                    packet = ffmpeg.av_packet_alloc();
                    frame = ffmpeg.av_frame_alloc();
                    if (decoder == null || packet == null || frame == null)
                        throw new InvalidOperationException("Cannot allocate transition decoder buffers.");
                    RequireStoryDecode(ffmpeg.avcodec_parameters_to_context(decoder, stream->codecpar),
                        "configure transition decoder");
                    decoder->thread_count = 2;
                    RequireStoryDecode(ffmpeg.avcodec_open2(decoder, codec, null), "start transition decoder");
                    // A zero start reads from the beginning without seeking.
                    if (start > TimeSpan.Zero)
                    {
                        // With a time base of 1/1000 and start 2.5 s the seek target is origin +
                        // 2500, and the backward flag lands on the preceding keyframe.
                        var target = origin + (long)Math.Floor(this.start / timeBase);
                        RequireStoryDecode(ffmpeg.av_seek_frame(input, streamIndex, target, ffmpeg.AVSEEK_FLAG_BACKWARD),
                            "seek to transition");
                    }
                }
                catch
                {
                    // Releases whatever was allocated before the failure and rethrows the original
                    // exception; the options dictionary is freed by the finally block on every
                    // path.
                    Dispose();
                    throw;
                }
                finally { ffmpeg.av_dict_free(&options); }
            }

            /// <summary>
            /// Advances to the next frame whose time lies in [start, end) and returns false once a
            /// frame at or past end appears or the input is exhausted.
            /// </summary>
            public bool MoveNext(CancellationToken token)
            {
                while (!finished)
                {
                    token.ThrowIfCancellationRequested();
                    // Receiving before reading lets frames already held by a threaded decoder come
                    // out before more packets are fed in.
                    var received = ffmpeg.avcodec_receive_frame(decoder, frame);
                    if (received >= 0)
                    {
                        Time = FrameTimeSec(frame, origin, timeBase);
                        // A tolerance of 1 microsecond keeps a frame stamped a hair before start
                        // from being skipped by rounding.
                        if (Time + .000001 >= start)
                        {
                            // A frame at or past end (with the same tolerance) finishes the reader
                            // and is not returned.
                            finished = Time >= end - .000001;
                            return !finished;
                        }
                        continue;
                    }
                    // After draining, any further empty result means the decoder has nothing left.
                    if (received == ffmpeg.AVERROR_EOF || draining)
                        break;
                    // EAGAIN only means the decoder needs input; any other negative result throws.
                    if (received != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                        RequireStoryDecode(received, "decode transition frame");
                    int read;
                    bool videoPacket;
                    // Reads until one video packet has been submitted or end of input is reached;
                    // packets from other streams are released without decoding.
                    do
                    {
                        token.ThrowIfCancellationRequested();
                        read = ffmpeg.av_read_frame(input, packet);
                        if (read == ffmpeg.AVERROR_EOF)
                        {
                            // At end of input a null packet is sent so the decoder hands out its
                            // buffered frames on the next receive.
                            draining = true;
                            RequireStoryDecode(ffmpeg.avcodec_send_packet(decoder, null), "drain transition decoder");
                            break;
                        }
                        RequireStoryDecode(read, "read transition packet");
                        videoPacket = packet->stream_index == streamIndex;
                        // Only video packets go to the decoder; each packet is unreferenced right
                        // after submission either way.
                        var submit = videoPacket ? ffmpeg.avcodec_send_packet(decoder, packet) : 0;
                        ffmpeg.av_packet_unref(packet);
                        if (videoPacket)
                            RequireStoryDecode(submit, "submit transition packet");
                    }
                    while (!videoPacket);
                }
                // Every path that leaves the loop marks the reader finished, so later calls return
                // false at once.
                finished = true;
                return false;
            }

            /// <summary>
            /// Position on the frame whose presentation time is closest to the requested boundary.
            /// </summary>
            public bool MoveToNearest(TimeSpan target, CancellationToken token)
            {
                // `frame` is reused by the decoder, therefore keep an independent copy.
                var previous = ffmpeg.av_frame_alloc();
                // The copy holds the last frame before the target while the decoder refills the
                // shared frame.
                if (previous == null)
                    throw new InvalidOperationException("Cannot allocate the source preview frame.");
                try
                {
                    var requested = target.TotalSeconds;
                    // Negative infinity makes previousDistance infinite, so when the first frame
                    // is already at or past the target it is kept.
                    var previousTime = double.NegativeInfinity;
                    while (MoveNext(token))
                    {
                        if (Time >= requested)
                        {
                            // For a target of 2.00 s with frames at 1.98 and 2.03, 0.03 > 0.02, so
                            // the earlier frame is restored; on a tie the later frame is kept.
                            var nextDistance = Time - requested;
                            var previousDistance = requested - previousTime;
                            if (nextDistance > previousDistance)
                                break;
                            return true;
                        }
                        // av_frame_move_ref hands the frame data to previous and leaves frame
                        // empty for the decoder to reuse.
                        ffmpeg.av_frame_unref(previous);
                        ffmpeg.av_frame_move_ref(previous, frame);
                        previousTime = Time;
                    }
                    // No frame was seen before the reader ran out, so there is nothing to position
                    // on.
                    if (double.IsNegativeInfinity(previousTime))
                        return false;
                    // Restore that previous frame so every subsequent API sees the same state as the
                    // stream reader, including Width/Height and CopyBgra.
                    ffmpeg.av_frame_unref(frame);
                    // The later frame in frame is dropped, so a following MoveNext continues after
                    // it rather than returning it again.
                    ffmpeg.av_frame_move_ref(frame, previous);
                    Time = previousTime;
                    return true;
                }
                finally { ffmpeg.av_frame_free(&previous); }
            }

            /// <summary>
            /// Scales the current frame into buffer as tightly packed BGRA; the buffer must hold at
            /// least width × height × 4 bytes.
            /// </summary>
            public void CopyBgra(byte[] buffer, int width, int height)
            {
                ConfigureStoryScaler(ref scaler, frame, width, height, AVPixelFormat.AV_PIX_FMT_BGRA);
                fixed (byte* output = buffer)
                    ScaleFrame(frame, scaler, output, width * 4);
            }

            /// <summary>
            /// Frees the scaler, frame, packet, decoder and input in that order.
            /// </summary>
            public void Dispose()
            {
                ffmpeg.sws_freeContext(scaler);
                scaler = null;
                // The fields are pinned so the FFmpeg free functions can set them to null, which
                // leaves nothing to free on a second Dispose call.
                fixed (AVFormatContext** inputRef = &input) fixed (AVCodecContext** decoderRef = &decoder)
                fixed (AVPacket** packetRef = &packet) fixed (AVFrame** frameRef = &frame)
                {
                    ffmpeg.av_frame_free(frameRef);
                    ffmpeg.av_packet_free(packetRef);
                    ffmpeg.avcodec_free_context(decoderRef);
                    ffmpeg.avformat_close_input(inputRef);
                }
            }
        }
    }
}
