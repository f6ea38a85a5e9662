using System.Text;
using Alvilix.Metrics;
using Alvilix.MP4Reader;

namespace Alvilix.Tests;

/// <summary>Through the shared <see cref="Telemetry.Instance"/>, so these run one after another.</summary>
public class TelemetryTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "telemetry-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>The cache layout playback reads: ride.mp4, resources/ride.gpx and the sidecar resources/ride.</summary>
    async Task<Telemetry> Load(byte[] video, string sidecar, Action<string, string>? writeGpx = null)
    {
        var videoPath = Mp4Builder.Write(folder, "ride.mp4", video);
        var resources = Path.Combine(folder, "resources");
        Mp4Builder.Write(resources, "ride", Encoding.UTF8.GetBytes(sidecar));
        writeGpx?.Invoke(videoPath, Path.Combine(resources, "ride.gpx"));
        var telemetry = Telemetry.Instance;
        telemetry.Reset();
        await telemetry.SetupTelemetryAsync(resources, videoPath);
        return telemetry;
    }

    static void Extract(string video, string gpx)
    {
        using var stream = File.OpenRead(video);
        var reader = new MP4MetadataReader(stream);
        reader.ProcessGPMFTelemetry();
        Export.ExportToFile(reader, gpx, ExportFormat.GPX);
    }

    [Fact]
    public async Task WidgetsFollowTheCameraTrackOnTheVideoClock()
    {
        var telemetry = await Load(Mp4Builder.Ride(), "{\"TelemetryOrigin\":\"Embedded\"}", Extract);
        telemetry.ComputeAt(TimeSpan.FromSeconds(2.2));
        Assert.Equal((TelemetryOrigin.Embedded, 50.4, 57.6), (telemetry.Origin, Math.Round(telemetry.CurrentSpeed!.Value, 6), Math.Round(telemetry.MaxSpeed, 6)));
    }

    [Theory]
    [InlineData("DerivedFromGpsPath", TelemetryOrigin.DerivedFromGpsPath)]
    [InlineData("NoSuchOrigin", TelemetryOrigin.Embedded)]
    public async Task SidecarOriginIsReadBackByName(string name, TelemetryOrigin origin)
    {
        var telemetry = await Load(Mp4Builder.Ride(), $"{{\"TelemetryOrigin\":\"{name}\",\"TelemetryOffsetSeconds\":2}}", Extract);
        Assert.Equal((origin, 2.0), (telemetry.Origin, telemetry.SyncOffset.TotalSeconds));
    }

    [Fact]
    public async Task AcceptedSpeedEstimatesFillTheGapDuringPlayback()
    {
        // One point a second, 5 m/s (18 km/h) until 3 s, then nothing until 10 m/s at 6 s; the track runs 1 s ahead.
        var points = string.Concat(new[] { 0, 1, 2, 3, 6, 7, 8, 9 }.Select(second =>
            $"<trkpt lat=\"47.{second:000}\" lon=\"8\"><time>2024-05-01T10:00:0{second}Z</time><speed>{(second < 6 ? 5 : 10)}</speed></trkpt>"));
        var telemetry = await Load(Mp4Builder.File(), "{\"TelemetryOrigin\":\"Gpx\",\"TelemetryOffsetSeconds\":1}",
            (_, gpx) => File.WriteAllText(gpx, $"<gpx><trk><trkseg>{points}</trkseg></trk></gpx>"));
        var gap = new EstimatedSpeedGap(2, 5, [18.0, 21, 24, 27, 30, 33, 36]);

        // Accepting the suggestion fills the gap during playback.
        Assert.True(telemetry.SetSpeedEstimates(telemetry.GetSpeedEnhancementSource(), [gap]));
        telemetry.ComputeAt(TimeSpan.FromSeconds(3.5));
        Assert.Equal((27.0, true), (Math.Round(telemetry.CurrentSpeed!.Value, 9), telemetry.IsCurrentSpeedEstimated));
    }
}
