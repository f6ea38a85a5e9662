// Stands in for the OpenStreetMap tile server (tile.openstreetmap.org/{z}/{x}/{y}.png, used by the
// ZenvaTia route previews and the circle map): every valid tile is a blank 256×256 PNG in the preview's
// map colour, sent with Access-Control-Allow-Origin (the circle map loads tiles with crossOrigin='anonymous').
using System.IO.Compression;

namespace JalneTro.StandIns;

static class MapTiles
{
    static readonly byte[] Blank = Png(256, 256, 0x12, 0x21, 0x37);

    public static void Map(WebApplication app) =>
        app.MapGet("/{z:int}/{x:int}/{y:int}.png", (int z, int x, int y, HttpResponse response) =>
        {
            response.Headers.AccessControlAllowOrigin = "*";
            return z is < 0 or > 19 || x < 0 || y < 0 || x >= 1 << z || y >= 1 << z ? Results.NotFound() : Results.File(Blank, "image/png");
        });

    /// <summary>An 8-bit RGB PNG of one colour.</summary>
    static byte[] Png(int width, int height, byte r, byte g, byte b)
    {
        var raw = new byte[height * (1 + width * 3)];
        for (var row = 0; row < height; row++)
            for (var col = 0; col < width; col++)
            {
                var at = row * (1 + width * 3) + 1 + col * 3;
                raw[at] = r; raw[at + 1] = g; raw[at + 2] = b;
            }
        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true)) zlib.Write(raw);
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2; // 8 bits, truecolour
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream png, string type, byte[] body)
    {
        Span<byte> number = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, body.Length);
        png.Write(number);
        var typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
        png.Write(typed);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typed));
        png.Write(number);
    }

    static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var value in bytes)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
