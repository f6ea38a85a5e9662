/*
 * Checks the pixel-level drawing of cut transitions and video effects on packed BGRA byte buffers,
 * the timing of a transition around its cut, and the reading of drone telemetry from SRT subtitle
 * files. Frames are built as rows of grey pixels, so one channel read back with Blues shows what
 * each column became. Transition tests pass the decoded frame and the opposite clip's frame to
 * CutTransitionDrawing.ApplyPacked, which writes into the first buffer in place. Effect tests
 * build a VideoEffectFrame for one moment and apply it the same way. The SRT tests write text to a
 * temporary file and parse it with DroneSrt.Read.
 */
using JalneTro.Models;
using JalneTro.Rendering;

namespace JalneTro.Rendering.Tests;

public class FrameTests
{
    /// <summary>A packed BGRA frame whose pixels are grey levels (alpha 255).</summary>
    static byte[] Frame(params byte[] greys) => [.. greys.SelectMany(g => new[] { g, g, g, (byte)255 })];
    /// <summary>
    /// Keeps bytes 0, 4, 8 and so on, the blue byte of each BGRA pixel, which equals the grey level
    /// for frames built by Frame.
    /// </summary>
    static byte[] Blues(byte[] frame) => [.. frame.Where((_, i) => i % 4 == 0)];

    [Fact]
    public void Cross_dissolve_between_two_frames_meets_at_the_cut()
    {
        var outgoing = Frame(0, 0);
        // At progress 0.25 the black outgoing row moves a quarter of the way toward white: 0 +
        // 0.25 × 255 = 63.75, stored as 64.
        CutTransitionDrawing.ApplyPacked(outgoing, 2, 1, Frame(255, 255), CutTransitionKind.CrossDissolve, 0.25);
        Assert.Equal(Frame(64, 64), outgoing);
        // After the cut the decoded frame is the incoming one and the opposite is outgoing.
        var incoming = Frame(255, 255);
        // At 0.75 the white incoming row keeps three quarters of its value, 0.75 × 255 = 191.25 →
        // 191. Both sides therefore give the same mix for a given progress and match at 0.5.
        CutTransitionDrawing.ApplyPacked(incoming, 2, 1, Frame(0, 0), CutTransitionKind.CrossDissolve, 0.75);
        Assert.Equal(Frame(191, 191), incoming);
    }

    /// <summary>
    /// At Push 0.25 the row has shifted one column left (0.25 × 4), and the incoming clip's first
    /// column, 50, enters on the right. At 0.75 it has shifted three columns, so only the outgoing
    /// clip's last column, 40, is left on the far left.
    /// </summary>
    [Theory]
    [InlineData(CutTransitionKind.Push, 0.25, new byte[] { 20, 30, 40, 50 })]
    [InlineData(CutTransitionKind.Push, 0.75, new byte[] { 40, 50, 60, 70 })]
    [InlineData(CutTransitionKind.PageFlip, 0.25, new byte[] { 10, 19, 28, 50 })]
    [InlineData(CutTransitionKind.Wipe, 0.5, new byte[] { 50, 60, 50, 40 })]
    [InlineData(CutTransitionKind.DipToBlack, 0.5, new byte[] { 0, 0, 0, 0 })]
    [InlineData(CutTransitionKind.WhiteFlash, 0.5, new byte[] { 255, 255, 255, 255 })]
    [InlineData(CutTransitionKind.Zoom, 0.5, new byte[] { 60, 60, 70, 70 })]
    public void Transitions_draw_the_expected_columns(CutTransitionKind kind, double progress, byte[] expected)
    {
        // Before the cut the frame is outgoing (10..40); after it, incoming (50..80).
        byte[] outgoing = [10, 20, 30, 40], incoming = [50, 60, 70, 80];
        // Below 0.5 the buffer holds the outgoing clip and the opposite frame is the incoming one.
        // At 0.5 and above the roles swap, as they do once drawing passes the cut.
        var frame = Frame(progress < 0.5 ? outgoing : incoming);
        CutTransitionDrawing.ApplyPacked(frame, 4, 1, Frame(progress < 0.5 ? incoming : outgoing), kind, progress);
        Assert.Equal(expected, Blues(frame));
    }

    [Theory]
    [InlineData(2, 1, 8, (CutTransitionKind)99)]
    [InlineData(3, 1, 8, CutTransitionKind.CrossDissolve)]
    [InlineData(2, 1, 4, CutTransitionKind.Push)]
    [InlineData(2, 1, 4, CutTransitionKind.Wipe)]
    public void Malformed_frames_and_unknown_kinds_are_left_alone(int width, int height, int opposite, CutTransitionKind kind)
    {
        var frame = Frame(1, 2);
        // Each case must leave the buffer as built: a kind value outside the enum, a width of 3
        // that does not fit the 8-byte two-pixel frame, or an opposite frame of 4 bytes where 8
        // are needed.
        CutTransitionDrawing.ApplyPacked(frame, width, height, new byte[opposite], kind, 0.5);
        Assert.Equal(Frame(1, 2), frame);
    }

    /// <summary>
    /// With weight 256 the colour bytes come entirely from the second pixel (0xFF0000), while the
    /// alpha byte 0x80 is kept from the first.
    /// </summary>
    [Fact]
    public void Blend_keeps_the_frames_alpha() =>
        Assert.Equal(0x80FF0000u, CutTransitionDrawing.BlendPixel(0x800000FFu, 0x00FF0000u, 256));

    [Fact]
    public void Timed_transition_is_centred_on_the_cut()
    {
        // The assertions below pin progress to 0 one second before the 10 s cut, 0.5 exactly at it
        // and 1 one second after.
        var cut = new TimedCutTransition(new(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(4), CutTransitionKind.Push, 1),
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(0.5), TimeSpan.Zero, TimeSpan.FromSeconds(30));
        Assert.Equal((0.0, 0.5, 1.0), (cut.Progress(TimeSpan.FromSeconds(9)), cut.Progress(TimeSpan.FromSeconds(10)), cut.Progress(TimeSpan.FromSeconds(11))));
        Assert.Equal(4.25, cut.SampleTime(true, 0.5), 9);
        Assert.Equal(19.75, cut.SampleTime(false, 0.5), 9);
        // A Push draws from both clips, so the settings report UsesBothClips.
        Assert.True(cut.Settings.UsesBothClips);
        Assert.Equal("Dip to Black", CutTransition.Name(CutTransitionKind.DipToBlack));
    }

    /// <summary>
    /// Builds the effect state at the given second from a single effect spanning zero to end
    /// seconds, 2 by default.
    /// </summary>
    static VideoEffectFrame At(VideoEffectKind kind, double intensity, double seconds, double end = 2) =>
        VideoEffectFrame.At([new(TimeSpan.Zero, TimeSpan.FromSeconds(end), new(kind, intensity))], TimeSpan.FromSeconds(seconds));

    [Fact]
    public void Black_and_white_effect_greys_a_frame_and_keeps_alpha()
    {
        byte[] pixels = [0, 100, 200, 128, 40, 40, 40, 255];
        At(VideoEffectKind.BlackAndWhite, 1, 1).ApplyPacked(pixels, 2, 1);
        // The coloured pixel (0, 100, 200) becomes grey 100 and keeps its alpha of 128, while the
        // pixel that is already grey stays at 40.
        Assert.Equal(new byte[] { 100, 100, 100, 128, 40, 40, 40, 255 }, pixels);
    }

    [Fact]
    public void Vignette_darkens_corners_and_spares_the_centre()
    {
        var frame = Frame([.. Enumerable.Repeat((byte)255, 9)]);
        At(VideoEffectKind.Vignette, 1, 0).ApplyPacked(frame, 3, 3);
        // Corners drop to 43 and edge midpoints to 133 while the centre keeps 255, so the
        // darkening grows with distance from the centre.
        Assert.Equal(new byte[] { 43, 133, 43, 133, 255, 133, 43, 133, 43 }, Blues(frame));
    }

    [Fact]
    public void Zoom_samples_towards_the_centre()
    {
        var frame = Frame(10, 20, 30, 40);
        (new VideoEffectFrame() with { Zoom = 2 }).ApplyPacked(frame, 4, 1);
        // With Zoom 2 the four output columns sample only the middle two source values, 20 and 30,
        // each one twice.
        Assert.Equal(new byte[] { 20, 20, 30, 30 }, Blues(frame));
    }

    [Fact]
    public void Pixelate_fills_blocks_from_their_centre()
    {
        var frame = Frame([.. Enumerable.Range(0, 400).Select(i => (byte)(i % 256))]);
        At(VideoEffectKind.Pixelate, 1, 0).ApplyPacked(frame, 20, 20);
        // Block (0,0) takes 21, the value at (1,1), and the block starting at column 2 takes 23,
        // the value at (3,1). Indices 0 and 20 are column 0 of rows 0 and 1; indices 2 and 22 are
        // column 2 of the same rows.
        var blues = Blues(frame);
        // Height 20 gives 2-pixel blocks, each filled from pixel (1, 1) of the block.
        Assert.Equal([21, 21, 23, 23], new[] { blues[0], blues[20], blues[2], blues[22] });
    }

    [Fact]
    public void Grain_is_the_same_on_either_drawing_path()
    {
        // Zoom 1 and a fixed seed make grain the only change and make it repeat identically in
        // both buffers.
        var grainOnly = new VideoEffectFrame() with { Zoom = 1, Grain = 35, Seed = 7 };
        byte[] fast = Frame([.. Enumerable.Repeat((byte)128, 64)]), full = (byte[])fast.Clone();
        grainOnly.ApplyPacked(fast, 8, 8);
        // Monochrome on a grey frame changes nothing but sends the pixels down the full path.
        (grainOnly with { Monochrome = 1 }).ApplyPacked(full, 8, 8);
        Assert.Equal(fast, full);
        // Grain of 35 must actually alter the flat grey frame, or the equality above would prove
        // nothing.
        Assert.NotEqual(Frame([.. Enumerable.Repeat((byte)128, 64)]), fast);
    }

    /// <summary>
    /// An effect spanning 0–2 s is active at 1.99 s but not at its 2 s end. A Flash 0.45 s in is
    /// already inactive, and a NaN intensity never activates.
    /// </summary>
    [Theory]
    [InlineData(VideoEffectKind.Flash, 1, 0.45, false)]
    [InlineData(VideoEffectKind.Vignette, 1, 2, false)]
    [InlineData(VideoEffectKind.Vignette, double.NaN, 1, false)]
    [InlineData(VideoEffectKind.SoftGlow, 0.5, 1.99, true)]
    public void Effects_cover_their_start_up_to_their_end(VideoEffectKind kind, double intensity, double seconds, bool active) =>
        Assert.Equal(active, At(kind, intensity, seconds).IsActive);

    [Fact]
    public void Overlapping_effects_combine_within_caps()
    {
        TimedVideoEffect Effect(VideoEffectKind kind) => new(TimeSpan.Zero, TimeSpan.FromSeconds(1), new(kind, 1));
        var frame = VideoEffectFrame.At([Effect(VideoEffectKind.Vignette), Effect(VideoEffectKind.Vignette),
            Effect(VideoEffectKind.CameraShake), Effect(VideoEffectKind.CameraShake), Effect(VideoEffectKind.Flash)], TimeSpan.Zero);
        // Two vignettes, two camera shakes and one flash, all at full intensity, stay within caps.
        // Vignette and flash stop at 0.92, and zoom reaches 1.1881, which is 1.09 × 1.09.
        Assert.Equal((0.92, 0.92), (frame.Vignette, frame.Flash));
        Assert.Equal(1.1881, frame.Zoom, 9);
        Assert.Equal("Black & White", new VideoEffectSettings(VideoEffectKind.BlackAndWhite, 1).Name);
    }

    [Fact]
    public void Inactive_effect_or_wrong_buffer_leaves_pixels_alone()
    {
        var frame = Frame(10, 20);
        // At 3 s the 0–2 s flash is over. The next call has a live flash, but width 3 does not fit
        // the two-pixel buffer.
        At(VideoEffectKind.Flash, 1, 3).ApplyPacked(frame, 2, 1);
        At(VideoEffectKind.Flash, 1, 0).ApplyPacked(frame, 3, 1);
        Assert.Equal(Frame(10, 20), frame);
    }

    /// <summary>
    /// Cue i starts at i/2 seconds plus 500 ms when i is odd, so cues fall at 0, 0.5 and 1 s, each
    /// lasting 33 ms.
    /// </summary>
    static string Srt(params string[] cues) => string.Concat(cues.Select((body, i) =>
        $"{i + 1}\n00:00:{i / 2:00},{i % 2 * 500:000} --> 00:00:{i / 2:00},{i % 2 * 500 + 33:000}\n{body}\n\n"));

    static DroneSample[]? Read(string text)
    {
        // DroneSrt.Read takes a path, so the text goes through a temporary file that is deleted
        // even when reading throws.
        var path = Path.GetTempFileName();
        try { File.WriteAllText(path, text); return DroneSrt.Read(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Drone_srt_gives_speed_altitude_and_climb()
    {
        var samples = Read(Srt(
            "<font size=\"28\">FrameCnt: 1 [latitude: 47.000000] [longitude: 8.0] [rel_alt: 10.0 abs_alt: 500.0]</font>",
            "FrameCnt: 16 [latitude: 47.0001] [longitude: 8.0] [rel_alt: 11.0 abs_alt: 501.0]",
            "FrameCnt: 31 [latitude: 47.0001] [longitude: 8.0] [rel_alt: 12.0 abs_alt: 502.0]"))!;
        Assert.Equal([0, 0.5, 1], samples.Select(s => s.Time));
        Assert.Equal([500, 501, 502], samples.Select(s => s.Altitude));
        // Between the first two cues latitude grows by 0.0001°, about 11.12 m, in 0.5 s. That is
        // 22.24 m/s, or 80.06 km/h. The third cue has not moved, so its speed is 0.
        Assert.Equal(80.06, samples[1].Speed, 2);
        Assert.Equal(0, samples[2].Speed);
        // Absolute altitude rises 1 m every 0.5 s, giving 2 m/s at every sample, the first one
        // included.
        Assert.Equal([2, 2, 2], samples.Select(s => s.VerticalSpeed!.Value));
    }

    [Fact]
    public void Drone_srt_reads_attitude_tags()
    {
        // F.PRY supplies pitch and roll as its first two angles, and V.S supplies vertical speed.
        // With no altitude tag, no sample has elevation.
        var samples = Read(Srt("F.PRY (-2.5°, 3.0°, 120°) V.S 1.5m/s", "F.PRY (4°, -7.5°, 121°) V.S -0.5m/s"))!;
        Assert.Equal([(-2.5, 3.0, 1.5), (4.0, -7.5, -0.5)], samples.Select(s => (s.AircraftPitch!.Value, s.AircraftRoll!.Value, s.VerticalSpeed!.Value)));
        Assert.All(samples, s => Assert.False(s.HasElevation));
    }

    [Fact]
    public void Drone_srt_rejects_files_without_flight_telemetry()
    {
        // Text that is not SRT, here GPX, gives null. SRT cues with no latitude or longitude raise
        // ArgumentException instead.
        Assert.Null(Read("  <?xml version=\"1.0\"?><gpx/>"));
        Assert.Throws<ArgumentException>(() => Read(Srt("FrameCnt: 1 [rel_alt: 10.0]", "[iso: 100] [rel_alt: 11.0]")));
    }
}
