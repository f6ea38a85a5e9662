/*
 * Builds gallery entries for the sticker images, each with a PNG preview and default Image widget
 * properties, and forwards sticker queries to StickerArtwork. Gallery yields lazily, so each
 * sticker is loaded and cropped only as the caller enumerates it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia.Media.Imaging;
using SkiaSharp;
using JalneTro.Models;
using JalneTro.Rendering;

namespace JalneTro.Factories;

internal static class DesktopStickers
{
	private const string Prefix = "sticker:";

	internal static IEnumerable<WidgetItem> Gallery()
	{
		foreach (var name in StickerArtwork.Names)
		{
			var source = Prefix + name;
			using var bitmap = Load(source);
			if (bitmap is null)
				continue;
			// Stickers that report frames are previewed from a fixed 168 by 108 top-left region.
			// Others use the whole bitmap, and a failed crop skips the sticker.
			var animated = FrameCount(source) > 0;
			var sourceWidth = animated ? 168 : bitmap.Width;
			var sourceHeight = animated ? 108 : bitmap.Height;
			using var poster = new SKBitmap();
			if (!bitmap.ExtractSubset(poster, new(0, 0, sourceWidth, sourceHeight)))
				continue;
			// Width is fixed at 128 and height keeps the aspect ratio with a floor of 64; 168 by
			// 108 gives 128 * 108 / 168 ≈ 82.29.
			var height = Math.Max(64, 128.0 * sourceHeight / sourceWidth);
			yield return new()
			{
				Name = name,
				Type = "Image",
				Preview = ToAvalonia(poster),
				Props = new()
				{
					new() { Name = "Width", Value = "128" },
					new() { Name = "Height", Value = height.ToString(CultureInfo.CurrentCulture) },
					new() { Name = "Opacity", Value = "1" },
					new() { Name = "Image", Value = source }
				}
			};
		}
	}

	internal static bool IsSticker(string source) => StickerArtwork.IsSticker(source);

	internal static int FrameCount(string source) => StickerArtwork.FrameCount(source);

	internal static SKBitmap? Load(string source) => StickerArtwork.Load(source);

	internal static Bitmap ToAvalonia(SKBitmap bitmap)
	{
		// Going through PNG bytes gives Avalonia its own bitmap, so the caller may dispose the
		// SKBitmap afterwards.
		using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
		using var stream = encoded.AsStream();
		return new Bitmap(stream);
	}
}
