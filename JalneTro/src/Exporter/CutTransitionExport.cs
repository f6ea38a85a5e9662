/*
 * Replaces timeline frames that fall inside a cut transition with a blended frame. Apply looks for
 * a transition whose half-open [Start, End) range holds the time. It converts the pixels to BGRA
 * in a reused staging buffer, lets CutTransitionDrawing paint the effect, then converts the result
 * back into the output frame's own pixel format. Kinds that use both clips ignore the input frame
 * and decode both sides of the cut from two TransitionFrameStream instances, which PrepareWindow
 * opens once per cut and frame size and ClearWindow disposes once no transition is active. Dispose
 * frees the two scaler contexts and any open streams.
 */
using FFmpeg.AutoGen;
using JalneTro.Helpers;
using JalneTro.Models;

namespace JalneTro.Exporter;

/// <summary>
/// Carries both sides of a cut for export. This exporter owns a small seek window around each
/// cut instead of rereading whole videos inside the encoding loop.
/// </summary>
sealed unsafe class CutTransitionExport : IDisposable
{
    /// <summary>
    /// Extra slack added after the last aligned row of the staging buffer.
    /// </summary>
    private const int BufferPadding = 64;

    private readonly string path;
    private readonly IReadOnlyList<TimedCutTransition> transitions;
    private readonly CancellationToken token;

    private SwsContext* toBgra;
    private SwsContext* fromBgra;
    /// <summary>
    /// BGRA working frame with 32-byte-aligned rows; it grows on demand, never shrinks, and is
    /// reused across frames.
    /// </summary>
    private byte[] staging = [];
    /// <summary>
    /// Identifies the cut and frame size that the open streams belong to; it is null whenever no
    /// streams are open.
    /// </summary>
    private (TimedCutTransition cut, int width, int height)? window;
    private TransitionFrameStream? outgoing;
    private TransitionFrameStream? incoming;
    /// <summary>
    /// Tightly packed BGRA copy of the second clip's frame at width*4 bytes per row; PrepareWindow
    /// grows it and it never shrinks.
    /// </summary>
    private byte[] other = [];

    public CutTransitionExport(string path, IReadOnlyList<TimedCutTransition> transitions,
        CancellationToken token)
    {
        this.path = path;
        this.transitions = transitions;
        this.token = token;
    }

    public bool Apply(AVFrame* input, AVFrame* output, TimeSpan timelineTime)
    {
        // The break relies on transitions being ordered by Start, because once one starts after
        // the time, no later one can hold it. Only the first transition whose range covers the
        // time is applied.
        foreach (var transition in transitions)
        {
            if (timelineTime < transition.Start) break;
            if (timelineTime >= transition.End) continue;

            var width = input->width;
            var height = input->height;
            var progress = transition.Progress(timelineTime);
            // Unpadded size of one BGRA frame, used to slice the second clip's buffer.
            var frameByteCount = checked(width * height * 4);
            // Rows are padded up to a multiple of 32 bytes: width 1001 gives 4004 bytes, which
            // rounds to 4032, while width 1920 gives exactly 7680.
            var rowBytes = checked((width * 4 + 31) / 32 * 32);
            var requiredBytes = checked(rowBytes * height + BufferPadding);
            if (staging.Length < requiredBytes) staging = new byte[requiredBytes];

            var inputPixelFormat = (AVPixelFormat)input->format;
            // sws_getCachedContext returns the existing context when sizes and formats match, so
            // these only rebuild when the input size or pixel format changes; one context converts
            // to BGRA, the other converts back.
            toBgra = ffmpeg.sws_getCachedContext(toBgra, width, height, inputPixelFormat,
                width, height, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
            fromBgra = ffmpeg.sws_getCachedContext(fromBgra, width, height,
                AVPixelFormat.AV_PIX_FMT_BGRA, width, height, inputPixelFormat, ffmpeg.SWS_BILINEAR,
                null, null, null);
            if (toBgra == null || fromBgra == null)
                throw new InvalidOperationException("Could not convert video pixels for the transition.");

            // Staging is pinned so the native scaler and the drawing code can write into it
            // through a pointer.
            fixed (byte* stagingPointer = staging)
            {
                byte_ptrArray4 destination = default;
                int_array4 rowStride = default;
                destination[0] = stagingPointer;
                rowStride[0] = rowBytes;
                ReadOnlySpan<byte> second = default;

                if (transition.Settings.UsesBothClips)
                {
                    PrepareWindow(transition, width, height);
                    // Before the midpoint the outgoing clip supplies the staging frame, and from
                    // 0.5 on the incoming clip does; the other clip fills the second buffer, which
                    // unlike staging has unpadded rows.
                    var currentIsIncomingClip = progress >= 0.5;
                    var currentTime = transition.SampleTime(currentIsIncomingClip, progress);
                    var otherTime = transition.SampleTime(!currentIsIncomingClip, progress);
                    var currentStream = currentIsIncomingClip ? incoming! : outgoing!;
                    var otherStream = currentIsIncomingClip ? outgoing! : incoming!;
                    var current = currentStream.At(currentTime);
                    current.CopyTo(stagingPointer, width, height, rowBytes, currentTime);
                    fixed (byte* otherPointer = other)
                    {
                        var otherFrame = otherStream.At(otherTime);
                        otherFrame.CopyTo(otherPointer, width, height, width * 4, otherTime);
                    }
                    // Only the first frameByteCount bytes belong to this frame, since other may
                    // still be larger from an earlier, bigger size.
                    second = other.AsSpan(0, frameByteCount);
                }
                else
                {
                    // Single-clip kinds draw on the input frame itself. A short row count means
                    // part of the frame was not converted, so the export fails instead of emitting
                    // a partial frame.
                    if (ffmpeg.sws_scale(toBgra, input->data, input->linesize, 0, height,
                            destination, rowStride) != height)
                        throw new InvalidOperationException("Could not read all transition pixels.");
                }

                // In the single-clip case, second stays empty.
                CutTransitionDrawing.Apply(stagingPointer, width, height, rowBytes, second,
                    transition.Settings.Kind, progress);

                if (ffmpeg.sws_scale(fromBgra, destination, rowStride, 0, height,
                        output->data, output->linesize) != height)
                    throw new InvalidOperationException("Could not write all transition pixels.");
            }
            // At most one transition is applied per frame.
            return true;
        }

        // No transition covers this time, so streams from the last window are closed; false tells
        // the caller nothing was written to output.
        if (window is not null) ClearWindow();
        return false;
    }

    // A transition-sized window is small, allocated on demand, and disposed as the timeline
    // leaves it.
    private void PrepareWindow(TimedCutTransition cut, int width, int height)
    {
        // Open streams are reused while the same cut and frame size repeat, so consecutive frames
        // of one transition do not reopen the video.
        if (window is not null && window.Value.cut == cut && window.Value.width == width &&
            window.Value.height == height) return;
        ClearWindow();
        // The boolean picks the side of the cut: false feeds the outgoing stream and true the
        // incoming one, both decoded at the output frame size.
        outgoing = new TransitionFrameStream(path, cut, false, width, height, token);
        incoming = new TransitionFrameStream(path, cut, true, width, height, token);
        var byteCount = checked(width * height * 4);
        if (other.Length < byteCount) other = new byte[byteCount];
        window = (cut, width, height);
    }

    private void ClearWindow()
    {
        window = null;
        incoming?.Dispose();
        outgoing?.Dispose();
        incoming = null;
        outgoing = null;
    }

    public void Dispose()
    {
        ClearWindow();
        // The scaler contexts are class fields, so their addresses are pinned before each one is
        // freed.
        fixed (SwsContext** toPointer = &toBgra) ffmpeg.sws_freeContext(*toPointer);
        fixed (SwsContext** fromPointer = &fromBgra) ffmpeg.sws_freeContext(*fromPointer);
    }
}
