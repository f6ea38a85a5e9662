/*
 * Draws each transition kind onto a clip frame in place, given progress from 0 to 1 across the cut
 * window. ApplyPacked checks a packed array, pins it and forwards to the pointer overload, which
 * picks one of three paths. Dip and flash blend toward a solid colour. Push, page flip, motion
 * blur, zoom, spin and glitch resample a copy of the frame, and push and page flip also read the
 * opposite frame. Cross dissolve and wipe blend toward the opposite frame with one weight per
 * column.
 */
using System.Buffers;
using System.Runtime.CompilerServices;

namespace JalneTro.Models;

/// <summary>Draws a cut transition onto an already-decoded clip frame, using a
/// decoded BGRA frame of the opposite clip at the same instant where needed.
/// <c>opposite</c> is a tightly packed <c>width × height</c> BGRA frame.</summary>
public static class CutTransitionDrawing
{
    /// <summary>
    /// Passes no isRgba, so the frame is treated as BGRA.
    /// </summary>
    public static unsafe void Apply(nint pixels, int width, int height, int stride,
        System.ReadOnlySpan<byte> opposite, CutTransitionKind kind, double progress)
        => Apply((byte*)pixels, width, height, stride, opposite, kind, progress);

    /// <summary>Applies a transition to a tightly packed frame. A malformed frame
    /// or an unknown kind leaves <paramref name="pixels"/> untouched.</summary>
    public static unsafe void ApplyPacked(byte[] pixels, int width, int height,
        System.ReadOnlySpan<byte> opposite, CutTransitionKind kind, double progress, bool isRgba = false)
    {
        // The long product keeps a large width times height from overflowing the size check.
        if (width <= 0 || height <= 0 || (long)width * height * 4 != pixels.Length ||
            !System.Enum.IsDefined(kind))
            return;
        // Packed rows make the stride width times four.
        fixed (byte* p = pixels)
            Apply(p, width, height, width * 4, opposite, kind,
                System.Math.Clamp(progress, 0, 1), isRgba);
    }

    /// <summary>Mutates <paramref name="pixels"/> in place.</summary>
    public static unsafe void Apply(byte* pixels, int width, int height, int stride,
        System.ReadOnlySpan<byte> opposite, CutTransitionKind kind, double progress, bool isRgba = false)
    {
        // True for the second half of the window, where the drawn frame is treated as the incoming
        // clip.
        var incoming = progress >= 0.5;
        // A triangle that peaks at 1 at mid-cut; progress 0.25 gives 0.5.
        var ease = 1 - System.Math.Abs(2 * progress - 1);   // 0 at both ends of the window
        var weight = (int)System.Math.Round(progress * 256);

        // These kinds need no opposite frame.
        if (kind is CutTransitionKind.DipToBlack or CutTransitionKind.WhiteFlash)
        {
            var other = kind == CutTransitionKind.WhiteFlash ? 255 : 0;
            // The 2.5 power sharpens the flash: at ease 0.5 the flash mix is 45 while the dip mix
            // is 128.
            var mix = (int)System.Math.Round(
                System.Math.Pow(ease, kind == CutTransitionKind.WhiteFlash ? 2.5 : 1) * 256);
            // The colour has alpha 0, but BlendPixel keeps the frame's own alpha.
            var colour = (uint)(other * 0x010101);
            for (var y = 0; y < height; y++)
            {
                var row = (uint*)(pixels + y * stride);
                for (var x = 0; x < width; x++)
                    row[x] = BlendPixel(row[x], colour, mix);
            }
            return;
        }

        if (kind is not (CutTransitionKind.CrossDissolve or CutTransitionKind.Wipe))
        {
            var reveal = kind is CutTransitionKind.Push or CutTransitionKind.PageFlip;
            var wide = width * height * 4;
            // Push and page flip read the opposite frame and return untouched if its size is
            // wrong.
            if (reveal && opposite.Length != wide) return;
            var snapshot = ArrayPool<byte>.Shared.Rent(wide);
            try
            {
                // Samples come from this unpadded copy, so writing the frame in place cannot feed
                // back into later reads.
                for (var y = 0; y < height; y++)
                    new System.ReadOnlySpan<byte>(pixels + y * stride, width * 4)
                        .CopyTo(snapshot.AsSpan(y * width * 4));
                // This is the width still revealed. Width 100 at progress 0.25 gives 75.
                var shift = System.Math.Clamp((int)System.Math.Round(width * (1 - progress)), 0, width);
                var tilt = kind == CutTransitionKind.Spin ? ease * (incoming ? -0.38 : 0.38) : 0;
                // Dividing sin and cos by this zoom samples nearer the centre, which magnifies the
                // image. Zoom reaches 1.75 at mid-cut, while spin scales by its own tilt.
                var zoom = kind == CutTransitionKind.Zoom ? 1 + ease * 0.75 : 1 + System.Math.Abs(tilt) * 1.7;
                var sin = System.Math.Sin(tilt) / zoom;
                var cos = System.Math.Cos(tilt) / zoom;
                var split = (int)System.Math.Round(width * ease * 0.045);
                // The sign flips for RGBA so the outer channels move the same way whatever their
                // byte order.
                var channelShift = (int)System.Math.Round(width * ease * 0.014) * (isRgba ? -1 : 1);
                for (var y = 0; y < height; y++)
                {
                    var row = pixels + y * stride;
                    var dy = y - (height - 1) * 0.5;
                    // Every third band of height/13 rows is shifted by split. The Max guards
                    // frames shorter than 13 rows.
                    var stripSplit = kind == CutTransitionKind.Glitch && y / System.Math.Max(1, height / 13) % 3 == 1
                        ? split : 0;
                    for (var x = 0; x < width; x++)
                    {
                        var dst = row + x * 4;
                        if (reveal)
                        {
                            var revealed = x < shift;
                            // Width 100, shift 75: x 0 reads column 25 and x 80 reads column 5.
                            var srcX = revealed ? x + width - shift : x - shift;
                            // Page flip stretches the revealed strip over the whole source width.
                            if (kind == CutTransitionKind.PageFlip && revealed)
                                srcX = x * width / System.Math.Max(1, shift);
                            // The revealed part shows the current frame in the first half and the
                            // opposite frame in the second. At progress 1 the shift is 0, so the
                            // whole frame comes from the copy.
                            var src = revealed != incoming ? snapshot.AsSpan() : opposite;
                            var i = (y * width + srcX) * 4;
                            // Darkens the revealed strip toward its right edge, by at most 85
                            // times progress 256ths.
                            var curl = kind == CutTransitionKind.PageFlip && revealed
                                ? (int)System.Math.Round(85 * progress * (x + 1) / System.Math.Max(1, shift)) : 0;
                            for (var channel = 0; channel < 3; channel++)
                                dst[channel] = Mix(src[i + channel], 0, curl);
                        }
                        else
                        {
                            var dx = x - (width - 1) * 0.5;
                            // Rotates by tilt about the centre and scales by the zoom, then clamps
                            // so corners repeat edge pixels.
                            var sx = System.Math.Clamp(
                                (int)System.Math.Round((width - 1) * 0.5 + dx * cos - dy * sin) + stripSplit,
                                0, width - 1);
                            var sy = System.Math.Clamp(
                                (int)System.Math.Round((height - 1) * 0.5 + dx * sin + dy * cos),
                                0, height - 1);
                            var i = (sy * width + sx) * 4;
                            for (var channel = 0; channel < 3; channel++)
                            {
                                var mixed = snapshot[i + channel];
                                if (kind == CutTransitionKind.MotionBlur)
                                {
                                    var left = (sy * width + System.Math.Max(0, sx - split)) * 4;
                                    var right = (sy * width + System.Math.Min(width - 1, sx + split)) * 4;
                                    // A 1-2-1 horizontal blur with taps split pixels apart.
                                    mixed = (byte)((snapshot[left + channel] + 2 * mixed + snapshot[right + channel]) / 4);
                                }
                                else if (kind == CutTransitionKind.Glitch)
                                {
                                    // Channels 0 and 2 move by opposite offsets, while channel 1
                                    // stays put.
                                    var channelX = System.Math.Clamp(sx + (channel - 1) * channelShift, 0, width - 1);
                                    mixed = snapshot[(sy * width + channelX) * 4 + channel];
                                }
                                dst[channel] = mixed;
                            }
                        }
                        // Only colour channels were written, so alpha is forced opaque.
                        dst[3] = 255;
                    }
                }
            }
            finally { ArrayPool<byte>.Shared.Return(snapshot); }
            return;
        }

        if (opposite.Length != width * height * 4) return;

        var shape = System.Math.Max(1, width / 32);
        // The edge travels from -shape to width + shape, so it starts and ends off-frame.
        var threshold = progress * (width + shape * 2) - shape;
        var weights = ArrayPool<int>.Shared.Rent(width);
        try
        {
            for (var x = 0; x < width; x++)
            {
                // The weight ramps over 2 × shape pixels and is 128 where x equals the threshold.
                var revealed = kind == CutTransitionKind.Wipe ? (int)System.Math.Clamp(
                    (threshold - x) * 128 / shape + 128, 0, 256) : weight;
                // In the second half the weights are inverted, which keeps the mix continuous: 128
                // at mid-cut on both sides.
                weights[x] = incoming ? 256 - revealed : revealed;
            }
            fixed (byte* oppositePixels = &opposite.GetPinnableReference())
            {
                for (var y = 0; y < height; y++)
                {
                    var row = (uint*)(pixels + y * stride);
                    // The opposite frame is packed, so its row offset is y × width pixels, not the
                    // stride.
                    var other = (uint*)((int*)oppositePixels + y * width);
                    for (var x = 0; x < width; x++)
                        row[x] = BlendPixel(row[x], other[x], weights[x]);
                }
            }
        }
        finally { ArrayPool<int>.Shared.Return(weights); }
    }

    /// <summary>Alpha-blends two packed BGRA pixels with a weight in 256ths
    /// (0 = all <paramref name="from"/>, 256 = all <paramref name="to"/>).</summary>
    public static uint BlendPixel(uint from, uint to, int weight)
    {
        var w = (uint)weight;
        // Red and blue share one lane; 255 × 256 stays below 65536, so neither carries into the
        // other. Adding 0x80 rounds.
        var rb = ((from & 0x00FF00FFu) * (256 - w) + (to & 0x00FF00FFu) * w + 0x00800080u)
            >> 8 & 0x00FF00FFu;
        var g = ((from >> 8 & 0xFF) * (256 - w) + (to >> 8 & 0xFF) * w + 128) >> 8 << 8;
        return from & 0xFF000000u | rb | g;
    }

    /// <summary>
    /// Mix(200, 0, 64) gives 38528 &gt;&gt; 8, which is 150.
    /// </summary>
    private static byte Mix(int from, int to, int weight) =>
        (byte)((from * (256 - weight) + to * weight + 128) >> 8);
}
