/*
 * Builds MP4 files in memory from raw box and GPMF KLV bytes, then checks the telemetry reader
 * against them. Mp4Builder assembles boxes, nests and a 'meta' track whose sample table points
 * into mdat; its Ride method supplies a three-second ride with GPS5, a no-fix second, GPS9 and a
 * gyroscope. The tests cover export to GPX and reading back through GpxParser, speed for sync,
 * motion from the gyroscope or the GPS heading, and files without GPS. Each test instance works in
 * its own temp folder, which Dispose deletes.
 */
using System.Buffers.Binary;
using System.Text;
using Alvilix.MP4Reader;

namespace Alvilix.Tests;

/// <summary>Builds a small MP4 holding only the boxes a GPMF reader needs.</summary>
internal static class Mp4Builder
{
    static byte[] Cat(IEnumerable<byte[]> parts) => [.. parts.SelectMany(part => part)];
    /// <summary>
    /// Each value is cut to 32 bits and written big-endian, as box fields and GPMF integers are
    /// stored.
    /// </summary>
    internal static byte[] Ints(params long[] values) =>
        Cat(values.Select(value => { var bytes = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)value); return bytes; }));
    /// <summary>
    /// The box size counts the 8-byte header of size and four-character type plus every part.
    /// </summary>
    internal static byte[] Box(string type, params byte[][] parts) => [.. Ints(8 + parts.Sum(part => part.Length)), .. Encoding.ASCII.GetBytes(type), .. Cat(parts)];
    /// <summary>
    /// Writes the key, the type character, the struct size, a 16-bit big-endian repeat count and
    /// the data, then pads to a 4-byte boundary. -length &amp; 3 is that padding: 9 bytes such as
    /// "lllllllSS" get 3, and 16 bytes get 0.
    /// </summary>
    internal static byte[] Klv(string key, char type, int size, int repeat, byte[] data) =>
        [.. Encoding.ASCII.GetBytes(key), (byte)type, (byte)size, (byte)(repeat >> 8), (byte)repeat, .. data, .. new byte[-data.Length & 3]];
    /// <summary>
    /// A nest has type 0 with size 1, so its repeat is its byte length; the 16-bit repeat limits a
    /// nest to 65535 bytes.
    /// </summary>
    internal static byte[] Nest(string key, params byte[][] entries) { var data = Cat(entries); return Klv(key, '\0', 1, data.Length, data); }
    /// <summary>
    /// mdhd gives a timescale of 1000 and a duration of 3000, i.e. 3 s. hdlr holds version and
    /// flags, a zero field, the handler type, 12 reserved bytes and an empty name.
    /// </summary>
    static byte[] Track(string handler, params byte[][] table) => Box("trak", Box("mdia",
        Box("mdhd", Ints(0, 0, 0, 1000, 3000, 0)), Box("hdlr", Ints(0, 0), Encoding.ASCII.GetBytes(handler), Ints(0, 0, 0), [0]),
        Box("minf", Box("stbl", table))));

    /// <summary>One second per payload, all in one chunk; a 'vide' track comes first; no 'meta' track when payloads is empty.</summary>
    internal static byte[] File(params byte[][] payloads)
    {
        // stts gives every sample 1000 ticks, one second. stsc puts all samples in chunk 1, and
        // stsz lists each payload's size. stco places that chunk at offset 8, just past the mdat
        // header.
        var meta = payloads.Length == 0 ? [] : Track("meta", Box("stsd", Ints(0, 1), Box("gpmd", new byte[8])),
            Box("stts", Ints(0, 1, payloads.Length, 1000)), Box("stsc", Ints(0, 1, 1, payloads.Length, 1)),
            Box("stsz", Ints([0, 0, payloads.Length, .. payloads.Select(payload => (long)payload.Length)])),
            Box("stco", Ints(0, 1, 8)));
        // mdat is written first at offset 0, which is what makes the chunk offset 8 point at the
        // first payload.
        return [.. Box("mdat", payloads), .. Box("moov", Track("vide"), meta)];
    }

    /// <summary>
    /// The days from 2000-01-01 to the ride's date, as GPS9's sixth field counts them. With the
    /// seventh field, 45002500 ms after midnight, this places the first GPS9 fix at 12:30:02.5.
    /// </summary>
    static readonly int Days = (new DateTime(2024, 5, 1) - new DateTime(2000, 1, 1)).Days;

    /// <summary>
    /// 0–1 s: GPS5 (47.0000, 10 m/s; 47.0001, 12 m/s) at 12:30:00 UTC, 3D fix, precision 150, and a gyroscope.
    /// 1–2 s: no fix. 2–3 s: GPS9 (47.0002, 14 m/s at 12:30:02.5; 47.0003, 16 m/s at 12:30:03), DOP 1.2.
    /// </summary>
    internal static byte[] Ride() => File(
        Nest("DEVC",
            Nest("STRM", Klv("GPSU", 'U', 16, 1, Encoding.ASCII.GetBytes("240501123000.000")), Klv("GPSF", 'L', 4, 1, Ints(3)),
                Klv("GPSP", 'S', 2, 1, [0, 150]), Klv("SCAL", 'l', 4, 5, Ints(10000000, 10000000, 1000, 1000, 100)),
                Klv("GPS5", 'l', 20, 2, Ints(470000000, 80000000, 400000, 10000, 1000, 470001000, 80000000, 401000, 12000, 1200))),
            // Yaw rates 0.5, 0.5, -1 and 0 rad/s on the third channel.
            Nest("STRM", Klv("SCAL", 's', 2, 1, [0, 100]), Klv("GYRO", 's', 6, 4, [0, 0, 0, 0, 0, 50, 0, 0, 0, 0, 0, 50, 0, 0, 0, 0, 255, 156, 0, 0, 0, 0, 0, 0]))),
        Nest("DEVC", Nest("STRM", Klv("GPSF", 'L', 4, 1, Ints(0)), Klv("GPS5", 'l', 20, 1, Ints(1, 1, 1, 1, 1)))),
        Nest("DEVC", Nest("STRM", Klv("TYPE", 'c', 9, 1, Encoding.ASCII.GetBytes("lllllllSS")),
            Klv("SCAL", 'l', 4, 9, Ints(10000000, 10000000, 1000, 1000, 100, 1, 1000, 100, 1)),
            Klv("GPS9", '?', 32, 2, [.. Ints(470002000, 80000000, 402000, 14000, 1400, Days, 45002500), 0, 120, 0, 3,
                .. Ints(470003000, 80000000, 403000, 16000, 1600, Days, 45003000), 0, 120, 0, 3]))));

    /// <summary>
    /// Creates the folder if needed and returns the written path; GpxParserTests uses it too.
    /// </summary>
    internal static string Write(string directory, string name, byte[] content)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name);
        System.IO.File.WriteAllBytes(path, content);
        return path;
    }
}

/// <summary>
/// Each instance gets its own temp folder, which Dispose removes with everything written into it.
/// </summary>
public class Mp4TelemetryTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "mp4-telemetry-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void ImportWritesTheCameraTrackAsGpxThatReadsBack()
    {
        using var stream = new MemoryStream(Mp4Builder.Ride());
        var reader = new MP4MetadataReader(stream);
        reader.ProcessGPMFTelemetry();
        var gpx = Path.Combine(folder, "ride.gpx");
        Directory.CreateDirectory(folder);

        Assert.True(Export.ExportToFile(reader, gpx, ExportFormat.GPX));
        var parser = new GpxParser(gpx, true);
        // The GPSU time of the first payload, which the GPS5 fixes' times are measured from.
        var start = new DateTime(2024, 5, 1, 12, 30, 0, DateTimeKind.Utc);
        // The no-fix second is left out.
        Assert.Equal(
            [(0.0, 0.0, 47.0, 8.0, 400.0, 36.0, 150.0, "3d", true), (0.5, 0.5, 47.0001, 8.0, 401.0, 43.2, 150, "3d", false),
             (2, 2.5, 47.0002, 8.0, 402.0, 50.4, 120, "3d", false), (2.5, 3, 47.0003, 8.0, 403.0, 57.6, 120, "3d", false)],
            parser.GetTelemetryData().Select(point => (point.MediaTime!.Value, (point.Time!.Value - start).TotalSeconds,
                Math.Round(point.Lat, 7), point.Lon, point.Alt, Math.Round(point.GroundSpeed, 6), Math.Round(point.HDOP, 6), point.GPSFix, point.StartsGpsSegment)));
        // Speeds are in km/h: 10, 12, 14 and 16 m/s × 3.6. HDOP above keeps GPSP's hundredths, so
        // the GPS9 DOP of 1.2 reads 120.
        Assert.Equal([(0, 36), (0.5, 43.2), (2, 50.4), (2.5, 57.6)], parser.EmbeddedSpeedSamples.Select(sample => (sample.Time, Math.Round(sample.Speed, 6))));
    }

    [Fact]
    public void SyncSpeedIsMetresPerSecondWithinTheDuration()
    {
        var path = Mp4Builder.Write(folder, "ride.mp4", Mp4Builder.Ride());
        // Here the values stay in m/s. The 2.5 s fix lies past the 2.2 s duration and is dropped,
        // and the no-fix second adds no sample.
        Assert.Equal([(0, 10), (0.5, 12), (2, 14)], MP4MetadataReader.ReadEmbeddedSpeedForSync(path, 2.2).Select(sample => (sample.Seconds, Math.Round(sample.Value, 9))));
    }

    [Fact]
    public void MotionIsGyroscopeYawInDegreesPerQuarterSecond()
    {
        using var stream = new MemoryStream(Mp4Builder.Ride());
        var motion = new MP4MetadataReader(stream).ReadMotion(0.6, CancellationToken.None);
        // The four gyro samples fall at 0, 0.25, 0.5 and 0.75 s, and the last lies past the 0.6 s
        // limit. 0.5 rad/s gives 28.648 and −1 rad/s gives −57.296, i.e. radians turned into
        // degrees.
        Assert.Equal([(0, 28.648), (0.25, 28.648), (0.5, -57.296)], motion.Select(reading => (reading.Time, Math.Round(reading.Turn!.Value, 3))));
    }

    [Fact]
    public void MotionFallsBackToTheGpsHeading()
    {
        // Due north, then north-east a third of a second later: 45° in 1/3 s.
        byte[] payload = Mp4Builder.Nest("DEVC", Mp4Builder.Nest("STRM", Mp4Builder.Klv("GPSF", 'L', 4, 1, Mp4Builder.Ints(3)),
            Mp4Builder.Klv("SCAL", 'l', 4, 5, Mp4Builder.Ints(10000000, 10000000, 1000, 1000, 100)),
            Mp4Builder.Klv("GPS5", 'l', 20, 3, Mp4Builder.Ints(0, 0, 0, 5000, 0, 10000, 0, 0, 5000, 0, 20000, 10000, 0, 5000, 0))));
        using var stream = new MemoryStream(Mp4Builder.File(payload));
        // The three fixes fall at 0, 1/3 and 2/3 s of the one-second payload; the 45° change over
        // 1/3 s works out to the asserted 135 per second.
        var motion = Assert.Single(new MP4MetadataReader(stream).ReadMotion(3, CancellationToken.None));
        // The third fix, at 2/3 s, falls in the quarter starting at 0.5 s.
        Assert.Equal((0.5, 135.0), (motion.Time, Math.Round(motion.Turn!.Value, 1)));
    }

    [Theory]
    [InlineData("video")]
    [InlineData("text")]
    public void AFileWithoutAGpsTrackExportsNothing(string kind)
    {
        // "video" gives an MP4 with only a 'vide' track and no 'meta' track; "text" gives bytes
        // that are no MP4 at all.
        var content = kind == "video" ? Mp4Builder.File() : Encoding.ASCII.GetBytes("not a movie at all");
        var path = Mp4Builder.Write(folder, "plain.mp4", content);
        using var stream = new MemoryStream(content);
        var reader = new MP4MetadataReader(stream);
        reader.ProcessGPMFTelemetry();

        Assert.False(Export.ExportToFile(reader, Path.Combine(folder, "plain.gpx"), ExportFormat.GPX));
        // A failed export must also leave no file behind.
        Assert.False(File.Exists(Path.Combine(folder, "plain.gpx")));
        Assert.Empty(MP4MetadataReader.ReadEmbeddedTelemetry(path));
        Assert.Empty(reader.ReadMotion(10, CancellationToken.None));
    }
}
