using Alvilix.MP4Reader;

namespace Alvilix.Tests;

public class GpxParserTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "gpx-parser-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    string Gpx(string points) => Mp4Builder.Write(folder, "track.gpx", System.Text.Encoding.UTF8.GetBytes(
        $"<gpx version=\"1.0\" xmlns=\"http://www.topografix.com/GPX/1/0\"><trk>{points}</trk></gpx>"));

    static string Point(double lat, int? second, int ele = 0, string extra = "") =>
        $"<trkpt lat=\"{lat.ToString(System.Globalization.CultureInfo.InvariantCulture)}\" lon=\"8\"><ele>{ele}</ele>{(second is { } s ? $"<time>2024-05-01T10:00:{s:00}Z</time>" : "")}{extra}</trkpt>";

    [Fact]
    public void StatisticsOfAKnownTrack()
    {
        // 0.001° of latitude is 111.195 m, so 10 s apart is 40.03 km/h. The untimed point is dropped,
        // the second segment's recorded 5 m/s is kept, and the jump to it is not distance.
        var parser = new GpxParser(Gpx("<trkseg>" + Point(47, 0, 100) + Point(47.001, 10, 120) + Point(46, null, 5000) + Point(47.002, 20, 90)
            + "</trkseg><trkseg>" + Point(48, 30, 95, "<extensions><gpxtpx:TrackPointExtension xmlns:gpxtpx=\"urn:tpx\"><gpxtpx:speed>5</gpxtpx:speed></gpxtpx:TrackPointExtension></extensions>") + "</trkseg>"));

        Assert.Equal([(40.03, true), (40.03, false), (40.03, false), (18.0, true)],
            parser.GetTelemetryData().Select(point => (Math.Round(point.GroundSpeed, 2), point.StartsGpsSegment)));
        Assert.Equal((120.0, 90.0, 40.03, 222.39),
            (parser.GetMaxAltitude(), parser.GetMinAltitude(), Math.Round(parser.GetMaxSpeed(), 2), Math.Round(parser.GetTotalDinstance(), 2)));
        Assert.Empty(parser.EmbeddedSpeedSamples);
    }

    [Fact]
    public void FallbackProviderIsAskedOnlyForWhatTheFileLacks()
    {
        var calls = 0;
        IReadOnlyList<KLV> Camera()
        {
            calls++;
            return [new KLV { MediaTime = 1, GroundSpeed = 30, Time = DateTime.UnixEpoch }, new KLV { MediaTime = 2, GroundSpeed = 40 }];
        }

        // No file: the camera's samples are the track and its speed.
        var missing = new GpxParser(Path.Combine(folder, "none.gpx"), true, Camera);
        Assert.Equal((2, 1), (missing.GetTelemetryData().Count, calls));
        Assert.Equal([(1, 30), (2, 40)], missing.EmbeddedSpeedSamples);

        // A track without video times keeps its points; only the speed comes from the camera.
        var path = Gpx("<trkseg>" + Point(47, 0) + Point(47.001, 10) + "</trkseg>");
        var track = new GpxParser(path, true, Camera);
        Assert.Equal((47.001, 2), (track.GetTelemetryData()[1].Lat, calls));
        Assert.Equal([(1, 30), (2, 40)], track.EmbeddedSpeedSamples);

        // Without embedded speed a usable file needs nothing from the camera.
        Assert.Empty(new GpxParser(path, false, Camera).EmbeddedSpeedSamples);
        Assert.Equal(2, calls);
    }
}
