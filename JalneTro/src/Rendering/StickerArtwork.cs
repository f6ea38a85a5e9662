using Avalonia.Media.Imaging;
using SkiaSharp;
using System.Reflection;
using System.Text.Json;

namespace JalneTro.Rendering;

/// <summary>
/// Resolves "sticker:&lt;name&gt;" sources against a catalogue read once from the embedded
/// catalog.json.
/// </summary>
public static class StickerArtwork
{
    private const string Prefix = "sticker:";
    private const string Resource = "JalneTro.Stickers.";

    private static readonly Dictionary<string, Sticker> Catalog = LoadCatalog();

    public static IEnumerable<string> Names => Catalog.Keys;

    public static SKRect SourceRect(string source, int width, int height, double seconds)
    {
        var frames = FrameCount(source);
        // Non-stickers and zero-frame stickers use the whole image.
        if (frames == 0)
            return new SKRect(0, 0, width, height);
        // Frames play at 25 per second and loop, 8 per row in 168x108 cells. For example, 1.0 s
        // with 30 frames gives frame 25, at left 168 and top 324. The 1e-7 keeps exact frame
        // boundaries from rounding down a frame, and negative times are treated as 0.
        var frame = (int)(Math.Floor(Math.Max(0, seconds) * 25 + 1e-7) % frames);
        var left = frame % 8 * 168;
        var top = frame / 8 * 108;
        return new SKRect(left, top, left + 168, top + 108);
    }

    /// <summary>
    /// The prefix match is ordinal and case-sensitive, and null gives false.
    /// </summary>
    public static bool IsSticker(string? source) =>
        source?.StartsWith(Prefix, StringComparison.Ordinal) == true &&
        Catalog.ContainsKey(source[Prefix.Length..]);

    public static int FrameCount(string? source) =>
        IsSticker(source) ? Catalog[source![Prefix.Length..]].Frames : 0;

    public static SKBitmap? Load(string? source)
    {
        if (!IsSticker(source))
            return null;
        var sticker = Catalog[source![Prefix.Length..]];
        var name = sticker.Asset;
        if (name != null)
        {
            using var stream = typeof(StickerArtwork).Assembly.GetManifestResourceStream(
                Resource + name + ".png");
            // Returns null when the PNG resource is missing. Each call decodes a new bitmap for
            // the caller.
            return stream == null ? null : SKBitmap.Decode(stream);
        }

        // Stickers without an asset are drawn at 128x128. Each layer is a colour followed by SVG
        // path data, painted in order so later layers cover earlier ones.
        var bitmap = new SKBitmap(128, 128);
        using var canvas = new SKCanvas(bitmap);
        using var paint = new SKPaint { IsAntialias = true };
        canvas.Clear(SKColors.Transparent);
        foreach (var layer in sticker.Layers ?? [])
        {
            using var path = SKPath.ParseSvgPathData(layer[1]);
            path.FillType = SKPathFillType.EvenOdd;
            paint.Color = SKColor.Parse(layer[0]);
            canvas.DrawPath(path, paint);
        }
        if (!string.IsNullOrEmpty(sticker.Title))
        {
            using var typeface = SKTypeface.FromFamilyName("sans-serif", SKFontStyle.Bold);
            using var font = new SKFont(typeface, sticker.Size);
            var measured = font.MeasureText(sticker.Title);
            paint.Color = SKColor.Parse(sticker.Ink ?? "#FFFFFF");
            // Fit longer labels within the 106 px safe width.
            if (measured > 106)
                font.ScaleX = 106 / measured;
            canvas.DrawText(sticker.Title, sticker.X, sticker.Y, SKTextAlign.Center, font, paint);
        }
        return bitmap;
    }

    private static Dictionary<string, Sticker> LoadCatalog()
    {
        using var stream = typeof(StickerArtwork).Assembly.GetManifestResourceStream(
            Resource + "catalog.json")!;
        var collection = JsonSerializer.Deserialize<Sticker[]>(stream, JsonSerializerOptions.Web) ??
            Array.Empty<Sticker>();
        var catalog = new Dictionary<string, Sticker>(StringComparer.Ordinal);
        // Names are ordinal keys, and a duplicate name makes Add throw, which fails the static
        // initialisation.
        foreach (var sticker in collection)
            catalog.Add(sticker.Name, sticker);
        return catalog;
    }

    private sealed record Sticker(
        string Name,
        string? Asset,
        int Frames,
        string? Ink,
        string? Title,
        float Size,
        float X,
        float Y,
        string[][]? Layers);
}
