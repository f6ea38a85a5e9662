/*
 * Sets up the shared media environment for MediaElementTests. The constructor points ALSA at a
 * null device, wraps the audio output so that played samples are counted, and loads FFmpeg. It
 * then encodes the test clip by piping 50 PNG frames and a sine tone into the ffmpeg tool, and
 * only after that starts the headless Avalonia session that Run dispatches tests onto. Dispose
 * ends the session and deletes the clip's folder. TestInputStream feeds a file to the engine
 * through its custom-input callbacks.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Alvilix.ME;
using Alvilix.ME.Common;
using Alvilix.ME.Rendering;
using Avalonia;
using Avalonia.Headless;
using SkiaSharp;

namespace Alvilix.Tests;

/// <summary>
/// Avalonia running headless, FFmpeg from Lib/9.0.2, ALSA's null device as the sound card, and a
/// 2 s 320x240 25 fps h264/aac video whose frame n is grey level 5n.
/// </summary>
public sealed class MediaFixture : IDisposable
{
    public MediaFixture()
    {
        // ALSA reads its configuration from the native environment.
        var alsa = Path.Combine(Path.GetTempPath(), "alvilix-alsa-null.conf");
        // The null PCM type makes ALSA's default device discard all sound, so the tests need no
        // sound card.
        File.WriteAllText(alsa, "pcm.!default { type null }\n");
        setenv("ALSA_CONFIG_PATH", alsa, 1);
        // Set before any element opens, so every audio output the renderer creates is wrapped and
        // counts into AudioSamples.
        AudioRenderer.OutputFactory = () => new CountingOutput(AudioRenderer.CreatePlatformOutput(), this);
        Library.LoadFFmpegAsync().Wait();
        Folder = Directory.CreateTempSubdirectory("alvilix-media").FullName;
        VideoPath = Path.Combine(Folder, "clip.mp4");
        var ffmpegTool = Path.Combine(Library.FFmpegDirectory, "ffmpeg");
        // image2pipe reads the PNGs from standard input at 25 fps, and lavfi adds a 2 s 440 Hz
        // tone. -qp 0 encodes the frames losslessly, and -shortest ends the file with the shorter
        // input. 50 frames at 25 fps give the 2 s clip.
        var encoder = Process.Start(new ProcessStartInfo(ffmpegTool,
            "-hide_banner -loglevel error -y -f image2pipe -framerate 25 -c:v png -i - " +
            "-f lavfi -i sine=frequency=440:duration=2:sample_rate=44100 " +
            $"-c:v libx264 -qp 0 -pix_fmt yuv420p -c:a aac -shortest \"{VideoPath}\"")
        { RedirectStandardInput = true })!;
        // Disposing the input stream closes ffmpeg's standard input and ends its image input;
        // without this, WaitForExit below would wait forever.
        using (var input = encoder.StandardInput.BaseStream)
            for (var frame = 0; frame < 50; frame++)
            {
                using var bitmap = new SKBitmap(320, 240);
                // Frame n is filled with grey 5n, so the last frame, 49, is 245 and still fits in
                // a byte.
                bitmap.Erase(new SKColor((byte)(frame * 5), (byte)(frame * 5), (byte)(frame * 5)));
                bitmap.Encode(SKEncodedImageFormat.Png, 100).SaveTo(input);
            }
        encoder.WaitForExit();
        Session = HeadlessUnitTestSession.StartNew(typeof(MediaFixture));
    }

    /// <summary>
    /// HeadlessUnitTestSession.StartNew looks up this static builder on the type it is given. With
    /// UseHeadlessDrawing off, Skia really renders, so the frame bitmaps hold pixels the tests can
    /// read.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Application>().UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public string Folder { get; }
    public string VideoPath { get; }
    public HeadlessUnitTestSession Session { get; }
    /// <summary>
    /// A public field rather than a property, so that Interlocked can take it by ref from the
    /// wrapped output and from the tests.
    /// </summary>
    public long AudioSamples;

    /// <summary>
    /// Dispatch takes a function with a result, so the test is wrapped to return a dummy 0.
    /// </summary>
    public Task Run(Func<Task> test) => Session.Dispatch(async () => { await test(); return 0; }, CancellationToken.None);

    public void Dispose()
    {
        Session.Dispose();
        Directory.Delete(Folder, true);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>The sound device queue, counting the samples that reach it.</summary>
    private sealed class CountingOutput(IAudioPlaybackOutput device, MediaFixture owner) : IAudioPlaybackOutput
    {
        public bool HasSpace => device.HasSpace;
        public bool Enqueue(ReadOnlySpan<short> stereo)
        {
            var taken = device.Enqueue(stereo);
            // Counts individual shorts, left and right values alike, and only when the device
            // accepted the block.
            if (taken) Interlocked.Add(ref owner.AudioSamples, stereo.Length);
            return taken;
        }
        public void SetVolume(double volume) => device.SetVolume(volume);
        public void Start() => device.Start();
        public bool TryFlush() => device.TryFlush();
        public void Dispose() => device.Dispose();
    }
}

/// <summary>A file read through the engine's custom input, as the app's FileInputStream does.</summary>
public sealed unsafe class TestInputStream(string path) : IMediaInputStream
{
    private readonly FileStream file = File.OpenRead(path);
    public Uri StreamUri { get; } = new(new Uri(path).ToString().Replace("file://", "customfile://"));
    public bool CanSeek => true;
    public int ReadBufferLength => 16384;
    public InputStreamInitializing OnInitializing => null;
    public InputStreamInitialized OnInitialized => null;
    public int Read(void* opaque, byte* target, int length) => file.Read(new Span<byte>(target, length));
    /// <summary>
    /// AVSEEK_SIZE asks for the stream's total size and is answered with the file length; any other
    /// whence is used as an offset from the start of the file.
    /// </summary>
    public long Seek(void* opaque, long offset, int whence) => whence == FFmpeg.AutoGen.ffmpeg.AVSEEK_SIZE ? file.Length : file.Seek(offset, SeekOrigin.Begin);
    public void Dispose() => file.Dispose();
}
