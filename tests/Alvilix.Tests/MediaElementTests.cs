/*
 * Exercises MediaElement end to end against the fixture's two-second clip. Every test runs through
 * media.Run on the headless UI thread and opens the clip through TestInputStream. State, events
 * and the picture are checked by reading the grey level at the centre of the current bitmap, which
 * maps straight to a frame number because frame n is grey 5n. Until polls for a condition because
 * opening, playback and seeking complete asynchronously.
 */
using Alvilix.ME;
using Alvilix.ME.Common;

namespace Alvilix.Tests;

/// <summary>
/// IClassFixture shares one MediaFixture across every test here, so the clip is encoded and the
/// headless session started only once.
/// </summary>
public sealed class MediaElementTests(MediaFixture media) : IClassFixture<MediaFixture>
{
    /// <summary>
    /// Polls every 20 ms, up to 5 s by default, then asserts the condition once more, so a timeout
    /// fails the test instead of returning quietly.
    /// </summary>
    private static async Task Until(Func<bool> done, int milliseconds = 5000)
    {
        for (var waited = 0; !done() && waited < milliseconds; waited += 20)
            await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>The grey level at the centre of the picture on screen.</summary>
    private static unsafe int Grey(MediaElement element)
    {
        // Row 120 and column 160 are the centre of the 320x240 picture. With four bytes per pixel
        // this reads the pixel's first byte, which for a grey frame matches its other colour
        // bytes.
        using var frame = element.ViewModel.BitmapImage!.Lock();
        return ((byte*)frame.Address)[120 * frame.RowBytes + 160 * 4];
    }

    private async Task<MediaElement> OpenAsync()
    {
        var element = new MediaElement();
        Assert.True(await element.Open(new TestInputStream(media.VideoPath)));
        // Waits for a bitmap as well as IsOpen, because Grey dereferences BitmapImage without a
        // null check.
        await Until(() => element.IsOpen && element.ViewModel.BitmapImage != null);
        return element;
    }

    [Fact]
    public Task Open_ReportsTheVideosFacts() => media.Run(async () =>
    {
        var element = new MediaElement();
        MediaOpeningEventArgs opening = null;
        var opened = 0;
        element.MediaOpening += (_, e) => opening = e;
        element.MediaOpened += (_, _) => opened++;
        var notices = new HashSet<string>();
        ((System.ComponentModel.INotifyPropertyChanged)element).PropertyChanged += (_, e) => notices.Add(e.PropertyName!);
        Assert.True(await element.Open(new TestInputStream(media.VideoPath)));
        await Until(() => opened == 1);
        Assert.Equal("video", opening.Info.Streams[element.VideoStreamIndex].CodecTypeName);
        Assert.Equal(2, element.NaturalDuration!.Value.TotalSeconds, 1);
        Assert.Equal((320, 240), (element.NaturalVideoWidth, element.NaturalVideoHeight));
        Assert.Equal(25, element.VideoFrameRate);
        Assert.Equal("h264", element.VideoCodec);
        Assert.True(element.HasVideo && element.HasAudio && element.IsSeekable);
        Assert.Equal(MediaPlaybackState.Stop, element.MediaState);
        // The first frame is grey 0; the range allows a small encoding error.
        Assert.InRange(Grey(element), 0, 3);
        await element.Close();
        Assert.False(element.IsOpen);
        Assert.Superset(new HashSet<string> { "IsOpen", "MediaState", "CanPause", "IsChanging", "IsSeekable" }, notices);
    });

    [Fact]
    public Task PlayAndPause_AdvanceFramesAndSound() => media.Run(async () =>
    {
        var element = await OpenAsync();
        var frames = 0;
        element.DataFrameRendered += (_, _) => frames++;
        // The count is read before Play, so a larger count afterwards proves that sound reached
        // the device during playback.
        var samples = Interlocked.Read(ref media.AudioSamples);
        Assert.True(await element.Play());
        Assert.Equal(MediaPlaybackState.Play, element.MediaState);
        await Task.Delay(800);
        Assert.True(await element.Pause());
        Assert.False(element.IsPlaying);
        Assert.Equal(MediaPlaybackState.Pause, element.MediaState);
        var paused = element.ActualPosition!.Value;
        // 800 ms at normal speed should be near 0.8 s; the range 0.5 to 1.2 s allows for start-up
        // and scheduling delay.
        Assert.InRange(paused.TotalSeconds, 0.5, 1.2);
        // 0.8 s at 25 fps is about 20 frames; 10 to 30 allows the same slack.
        Assert.InRange(frames, 10, 30);
        Assert.True(Interlocked.Read(ref media.AudioSamples) > samples);
        await Task.Delay(200);
        // After 200 ms in the paused state the position must not have moved.
        Assert.Equal(paused, element.ActualPosition);
        await element.Close();
    });

    [Fact]
    public Task Play_RunsToTheEnd() => media.Run(async () =>
    {
        var element = await OpenAsync();
        var ended = 0;
        element.MediaEnded += (_, _) => ended++;
        // At four times speed the 2 s clip ends in about 0.5 s, well within Until's 5 s.
        element.SpeedRatio = 4;
        await element.Play();
        await Until(() => ended == 1);
        Assert.True(element.HasMediaEnded);
        // The last frame, 49, is grey 245; the range allows ±3.
        Assert.InRange(Grey(element), 242, 248);
        await element.Close();
    });

    /// <summary>
    /// Worked cases: 1.0 s × 25 fps gives frame 25. For 1.5 s, frame 37 starts at 1.48 s and is
    /// still showing. For 9.0 s, which lies past the 2 s end, the target settles on the last frame,
    /// 49. Each expected grey is frame × 5, and each expected FramePosition is frame × 0.04 s.
    /// </summary>
    [Theory]
    [InlineData(1.0, 25)]
    [InlineData(1.5, 37)]
    [InlineData(9.0, 49)]
    public Task Seek_ShowsTheFrameAtTheTarget(double seconds, int frame) => media.Run(async () =>
    {
        var element = await OpenAsync();
        var sought = 0;
        element.SeekingEnded += (_, _) => sought++;
        Assert.True(await element.Seek(TimeSpan.FromSeconds(seconds)));
        await Until(() => sought == 1 && Math.Abs(Grey(element) - frame * 5) <= 3);
        Assert.Equal(frame * 0.04, element.FramePosition.TotalSeconds, 3);
        await element.Close();
    });

    [Fact]
    public Task SeekPlaybackCut_JumpsOnlyToThePreparedCut() => media.Run(async () =>
    {
        var element = await OpenAsync();
        // No cut has been prepared yet, so the jump is refused.
        Assert.False(await element.SeekPlaybackCut(TimeSpan.FromSeconds(1.2)));
        element.SetPlaybackCutLookahead(TimeSpan.FromSeconds(1.2));
        var jumped = false;
        // Retries every 20 ms, up to 100 times (about 2 s), until the lookahead has prepared the
        // cut.
        for (var tries = 0; !jumped && tries < 100; tries++)
        {
            await Task.Delay(20);
            jumped = await element.SeekPlaybackCut(TimeSpan.FromSeconds(1.2));
        }
        Assert.True(jumped);
        // 1.2 s is frame 30, which is grey 150.
        await Until(() => Math.Abs(Grey(element) - 150) <= 3);
        Assert.Equal(1.2, element.ActualPosition!.Value.TotalSeconds, 3);
        await element.Close();
    });

    [Fact]
    public Task RotateAsync_TurnsThePicture() => media.Run(async () =>
    {
        var element = await OpenAsync();
        Assert.True(await element.RotateAsync(90));
        // A 90° turn swaps the reported size from 320x240 to 240x320.
        await Until(() => element.NaturalVideoWidth == 240);
        Assert.Equal(320, element.NaturalVideoHeight);
        await element.Close();
    });

    [Fact]
    public Task Open_HardwareThatCantStart_FailsQuietlyForTheSoftwareRetry() => media.Run(async () =>
    {
        var element = new MediaElement();
        var failures = 0;
        var hardware = true;
        element.MediaFailed += (_, _) => failures++;
        // MediaOpening runs on each Open. The first Open offers only a MediaCodec device and is
        // expected to fail. The second offers no hardware candidates and must succeed, and neither
        // Open may raise MediaFailed.
        element.MediaOpening += (_, e) => e.Options.VideoHardwareCandidates = hardware
            ? [new HardwareDeviceInfo(FFmpeg.AutoGen.AVHWDeviceType.AV_HWDEVICE_TYPE_MEDIACODEC)] : [];
        Assert.False(await element.Open(new TestInputStream(media.VideoPath)));
        await element.Close();
        hardware = false;
        Assert.True(await element.Open(new TestInputStream(media.VideoPath)));
        await Until(() => element.IsOpen);
        Assert.Equal(0, failures);
        await element.Close();
    });

    [Fact]
    public Task GetFrameThumbnail_SavesAScaledFrame() => media.Run(() =>
    {
        var path = Path.Combine(media.Folder, "thumb.png");
        FrameExtractor.GetFrameThumbnail(media.VideoPath, path);
        using var thumbnail = new Avalonia.Media.Imaging.Bitmap(path);
        // 960x720 is three times the 320x240 source in each direction.
        Assert.Equal(new Avalonia.PixelSize(960, 720), thumbnail.PixelSize);
        return Task.CompletedTask;
    });

    [Fact]
    public Task Open_NoVideo_FailsThroughMediaFailed() => media.Run(async () =>
    {
        var path = Path.Combine(media.Folder, "notes.mp4");
        File.WriteAllText(path, "not a video");
        var element = new MediaElement();
        Exception failure = null;
        element.MediaFailed += (_, e) => failure = e.ErrorException;
        // A text file given by Uri makes Open return false, and the failure is reported later
        // through MediaFailed, hence the wait.
        Assert.False(await element.Open(new Uri(path)));
        await Until(() => failure != null);
        Assert.False(element.IsOpen);
    });
}
