/*
 * Pairs an overlay bitmap with the rectangles changed on it.
 */
using System.Collections.Generic;

using Avalonia.Media.Imaging;

using SkiaSharp;

namespace JalneTro.Exporter;

internal readonly record struct OverlayFrame(
    WriteableBitmap Bitmap,
    IReadOnlyList<SKRectI> DirtyBounds);
