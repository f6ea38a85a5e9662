/*
 * Packs sampled frames from one clip range into a single buffer. Each frame from
 * Utilities.ReadClipTitleFrames is encoded as a JPEG at quality 76 and written with a 4-byte
 * little-endian length in front. The method returns null unless the reader reports success and
 * ClipTitleProtocol.IsValidFrames accepts the packed bytes.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using Alvilix.ME;
using SkiaSharp;
using JalneTro.Accounts;

namespace JalneTro.Helpers;

/// <summary>Decodes the selected segment only and packs a bounded set of JPEG samples.</summary>
internal static class ClipTitleFrames
{
    internal static byte[]? Read(string source, TimeSpan start, TimeSpan end, CancellationToken cancellation)
    {
        using var output = new MemoryStream();
        return Utilities.ReadClipTitleFrames(source, start.TotalSeconds, end.TotalSeconds, (pixels, width, height) =>
        {
            using var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            // The callback's pixels are BGRA with 4 bytes per pixel, and checked makes an
            // oversized frame throw instead of overflowing.
            Marshal.Copy(pixels, 0, bitmap.GetPixels(), checked(width * height * 4));
            using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 76);
            // Each sample is capped at 98304 bytes, and throwing here abandons the whole read.
            if (data is null || data.Size > 98304)
                throw new InvalidDataException("Could not encode a clip sample.");
            Span<byte> size = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(size, (int)data.Size);
            output.Write(size);
            data.SaveTo(output);
        }, cancellation) && output.TryGetBuffer(out var bytes) &&
            ClipTitleProtocol.IsValidFrames(bytes.AsSpan()) ? output.ToArray() : null;
    }
}
