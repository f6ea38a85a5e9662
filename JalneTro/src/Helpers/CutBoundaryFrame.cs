/*
 * Holds one decoded frame at a cut transition as a packed buffer of four bytes per pixel, and
 * rescales it on demand. Read takes its time window from the transition: the incoming span for the
 * leading frame and the outgoing span otherwise. The pixels arrive from
 * Utilities.ReadCutBoundaryFrame through a callback.
 */
using System;
using System.Threading;
using Alvilix.ME;
using SkiaSharp;
using JalneTro.Models;

namespace JalneTro.Helpers;

internal sealed record CutBoundaryFrame(byte[] Pixels, int Width, int Height)
{
    public static CutBoundaryFrame Read(string path, TimedCutTransition transition,
        bool leading, int maxDimension, CancellationToken token)
    {
        var start = (leading ? transition.Settings.IncomingStart : transition.OutgoingStart).TotalSeconds;
        var end = (leading ? transition.IncomingEnd : transition.Settings.OutgoingEnd).TotalSeconds;
        CutBoundaryFrame? frame = null;
        Utilities.ReadCutBoundaryFrame(path, start, end, leading, maxDimension, (pixels, width, height) =>
        {
            // Copies only width*height*4 bytes into a new array, so the frame does not keep the
            // callback's buffer.
            frame = new CutBoundaryFrame(pixels.AsSpan(0, width * height * 4).ToArray(), width, height);
        }, token);
        return frame!;
    }

    public unsafe byte[] Resize(int width, int height)
    {
        // When the size is unchanged, the stored array itself is returned, not a copy.
        if (width == Width && height == Height) return Pixels;
        var output = new byte[width * height * 4];
        // Pinning lets the pixmaps wrap both arrays directly, and they are valid only inside this
        // block.
        fixed (byte* source = Pixels, target = output)
        {
            using var sourcePixmap = new SKPixmap(
                new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Opaque),
                (nint)source);
            using var targetPixmap = new SKPixmap(
                new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque),
                (nint)target);
            if (!sourcePixmap.ScalePixels(targetPixmap, new SKSamplingOptions(SKFilterMode.Linear)))
            {
                throw new InvalidOperationException("Could not size the transition frame.");
            }
        }
        return output;
    }
}
