/*
 * Serves decoded BGRA frames from the source window beside a cut as before/after pairs around a
 * requested time. The constructor reads the first two frames into two buffers. At then moves
 * forward only, reusing the older buffer for each new decode, so a sample returned earlier can
 * have its pixels overwritten later. If the window decodes nothing, one fallback boundary frame
 * serves as both frames. TransitionSample picks the nearer frame and copies it into strided
 * memory; its static At does the same pairing over an in-memory list.
 */
using static Alvilix.ME.Utilities;
using Alvilix.Models;
using JalneTro.Models;

namespace JalneTro.Helpers;

internal sealed class TransitionFrameStream : IDisposable
{
    private readonly CutFrameReader reader;
    private readonly CancellationToken token;
    private readonly int width, height;
    private TransitionSample.Frame before, after;
    private bool hasNext;

    public TransitionFrameStream(string path, TimedCutTransition cut, bool leading,
        int width, int height, CancellationToken token)
    {
        this.width = width;
        this.height = height;
        this.token = token;
        var (start, end) = cut.SourceWindow(leading);
        // Four bytes per pixel plus 64, with overflow checked: 1920×1080 needs 8,294,464 bytes.
        var capacity = checked(width * height * 4 + 64);
        var previous = new byte[capacity];
        var next = new byte[capacity];
        reader = new CutFrameReader(path, start, end);
        // The caller never receives the object if construction throws, so the reader is released
        // here.
        try
        {
            if (reader.MoveNext(token))
            {
                reader.CopyBgra(previous, width, height);
                before = new TransitionSample.Frame(reader.Time, previous);
                after = ReadNext(next);
            }
            else
            {
                // The fallback frame is stamped with the window start. hasNext stays false, so At
                // never advances past it.
                var fallback = CutBoundaryFrame.Read(path, cut, leading,
                    System.Math.Max(width, height), token) ??
                    throw new InvalidOperationException("The adjacent clip has no decodable boundary frame.");
                before = new TransitionSample.Frame(start.TotalSeconds, fallback.Resize(width, height));
                after = before;
            }
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    public TransitionSample At(double time)
    {
        // Moves forward until after is at or past time; a smaller time than before just returns
        // the current pair.
        while (hasNext && after.Time < time)
        {
            var recycled = before.Pixels;
            before = after;
            after = ReadNext(recycled);
        }
        return new TransitionSample(before, after);
    }

    private TransitionSample.Frame ReadNext(byte[] buffer)
    {
        hasNext = reader.MoveNext(token);
        // At the end of the stream both frames of the pair become the last decoded frame.
        if (!hasNext) return before;
        reader.CopyBgra(buffer, width, height);
        return new TransitionSample.Frame(reader.Time, buffer);
    }

    public void Dispose() => reader.Dispose();
}

internal readonly record struct TransitionSample(
    TransitionSample.Frame Before, TransitionSample.Frame After)
{
    internal readonly record struct Frame(double Time, byte[] Pixels);

    /// <summary>
    /// Writes whichever of the two packed BGRA frames lies nearer to time into destination, one
    /// row of width × 4 bytes every stride bytes.
    /// </summary>
    public unsafe void CopyTo(byte* destination, int width, int height, int stride, double time)
    {
        // When both frames are equally distant, Before is chosen.
        var pixels = System.Math.Abs(After.Time - time) < System.Math.Abs(time - Before.Time)
            ? After.Pixels : Before.Pixels;
        var row = width * 4;
        for (var y = 0; y < height; y++)
            pixels.AsSpan(y * row, row).CopyTo(new Span<byte>(destination + (long)y * stride, row));
    }

    public static TransitionSample At(List<Frame> frames, double time)
    {
        // With frame times 0, 0.04 and 0.08, a query of 0.05 gives index 2 and the pair (0.04,
        // 0.08). An index of 0 pairs the first frame with itself, and a time past the end pairs
        // the last frame with itself.
        var index = frames.FindIndex(frame => frame.Time >= time);
        if (index < 0)
            return new TransitionSample(frames[^1], frames[^1]);
        return new TransitionSample(frames[System.Math.Max(0, index - 1)], frames[index]);
    }
}
