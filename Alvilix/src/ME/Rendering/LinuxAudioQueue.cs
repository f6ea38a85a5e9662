/*
 * Plays interleaved 16-bit PCM through the default ALSA device, opened non-blocking, so no call
 * waits for the sound card. Each accepted chunk is scaled by the volume and kept in `pending`
 * until the device takes it. `HasSpace`, `Enqueue` and the two internal paths all drain it through
 * `WritePending`. Playback begins only once `Start` has been called and at least one frame has
 * been written. An underrun re-prepares the device and clears `primed`, so the next successful
 * write starts playback again.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Alvilix.ME.Rendering;

[SupportedOSPlatform("linux")]
internal sealed class LinuxAudioQueue : IAudioPlaybackOutput
{
    private const string Alsa = "libasound.so.2";
    private const int Playback = 0;
    private const int NonBlocking = 1;
    private const int Interleaved = 3;
    private const int Signed16LittleEndian = 2;
    private const int Signed16BigEndian = 3;
    private const int Prepared = 2;
    /// <summary>
    /// ALSA reports failures as negative errno values; these two are matched before `Check` turns
    /// any other negative result into an exception.
    /// </summary>
    private const int BufferNotReady = -11;
    private const int Underrun = -32;
    private const int LatencyMicroseconds = 30000;

    /// <summary>
    /// Frames of device buffer never counted as writable. For example, a 2048-frame buffer with
    /// chunks totalling 1536 frames reserves 512; chunks larger than the buffer reserve 0.
    /// </summary>
    private readonly nint reservedFrames;
    private nint device;
    /// <summary>
    /// Holds one chunk of samples. `pendingStart`..`pendingEnd` is the part the device has not
    /// taken yet, and equal indices mean it is drained.
    /// </summary>
    private readonly short[] pending;
    private int pendingStart;
    private int pendingEnd;
    private double volume = 1;
    private bool playRequested;
    private bool primed;

    internal LinuxAudioQueue()
    {
        Check(snd_pcm_open(out device, "default", Playback, NonBlocking), "Open ALSA playback");
        try
        {
            // The native byte order is chosen so the `short` samples can be passed as they are.
            // The `1` lets ALSA resample if the device lacks the rate.
            Check(snd_pcm_set_params(device,
                BitConverter.IsLittleEndian ? Signed16LittleEndian : Signed16BigEndian, Interleaved,
                Constants.AudioChannelCount, Constants.AudioSampleRate, 1, LatencyMicroseconds),
                "Configure ALSA playback");
            Check(snd_pcm_get_params(device, out nuint bufferSize, out _), "Read ALSA buffer size");
            // Keeps no more than the playback's chunks queued, so latency stays what it expects.
            reservedFrames = Math.Max(0, (nint)bufferSize -
                ClockedAudioPlayback.BufferCount * ClockedAudioPlayback.BufferFrames);
            pending = new short[ClockedAudioPlayback.BufferFrames * Constants.AudioChannelCount];
        }
        catch
        {
            // Closes the handle opened above before the exception propagates.
            Dispose();
            throw;
        }
    }

    public bool HasSpace
    {
        get
        {
            WritePending();
            // Reports space only when the previous chunk has fully reached the device and more
            // frames fit beyond the reserve.
            return pendingStart == pendingEnd && WritableFrames() > 0;
        }
    }

    public bool Enqueue(ReadOnlySpan<short> stereo)
    {
        // A chunk is rejected if it is empty, larger than `pending`, not made of whole frames, or
        // arrives while the previous chunk is still waiting.
        if (stereo.IsEmpty || stereo.Length > pending.Length ||
            stereo.Length % Constants.AudioChannelCount != 0 || pendingStart != pendingEnd)
            return false;
        for (int i = 0; i < stereo.Length; i++)
            pending[i] = (short)(stereo[i] * volume);
        pendingStart = 0;
        pendingEnd = stereo.Length;
        WritePending();
        return true;
    }

    public void SetVolume(double gain) =>
        volume = double.IsFinite(gain) ? Math.Clamp(gain, 0, 1) : 0;

    public void Start()
    {
        playRequested = true;
        StartWhenPrimed();
    }

    public bool TryFlush()
    {
        // Discards queued audio and returns the device to the prepared state, so `Start` must be
        // called again before playback resumes.
        Check(snd_pcm_drop(device), "Drop queued ALSA audio");
        Check(snd_pcm_prepare(device), "Prepare ALSA playback");
        pendingStart = pendingEnd = 0;
        playRequested = primed = false;
        return true;
    }

    public void Dispose()
    {
        if (device == 0) return;
        snd_pcm_drop(device);
        snd_pcm_close(device);
        device = 0;
    }

    private unsafe void WritePending()
    {
        int frames = (pendingEnd - pendingStart) / Constants.AudioChannelCount;
        if (frames == 0)
            return;
        nint available = WritableFrames();
        if (available == 0)
            return;
        // If 480 frames are pending and 200 are writable, 200 are written and `pendingStart` moves
        // ahead by 200 × channels samples.
        nuint count = (nuint)Math.Min(frames, available);
        fixed (short* data = &pending[pendingStart])
        {
            nint written = snd_pcm_writei(device, data, count);
            if (written == Underrun)
                RecoverUnderrun();
            else if (written != BufferNotReady)
            {
                Check(written, "Write ALSA audio");
                pendingStart += checked((int)written * Constants.AudioChannelCount);
                // Any frame written counts as primed, which lets `StartWhenPrimed` start the
                // stream.
                primed |= written > 0;
            }
        }
        StartWhenPrimed();
    }

    private nint WritableFrames()
    {
        nint available = snd_pcm_avail_update(device);
        if (available == Underrun)
        {
            RecoverUnderrun();
            return 0;
        }
        if (available == BufferNotReady)
            return 0;
        Check(available, "Read ALSA buffer availability");
        // If 700 frames are free and 512 are reserved, 188 are reported.
        return available <= reservedFrames ? 0 : available - reservedFrames;
    }

    private void RecoverUnderrun()
    {
        Check(snd_pcm_prepare(device), "Recover ALSA playback after an underrun");
        primed = false;
    }

    private void StartWhenPrimed()
    {
        // Only a stream in the prepared state can be started. A stream that is already running is
        // left alone.
        if (!playRequested || !primed || snd_pcm_state(device) != Prepared)
            return;
        int result = snd_pcm_start(device);
        if (result == Underrun)
        {
            RecoverUnderrun();
            return;
        }
        Check(result, "Start ALSA playback");
    }

    private static void Check(nint result, string operation)
    {
        if (result >= 0)
            return;
        // The checked cast makes a code outside `int` range throw instead of wrapping.
        string? message = Marshal.PtrToStringAnsi(snd_strerror(checked((int)result)));
        throw new InvalidOperationException($"{operation} failed: {message ?? result.ToString()}.");
    }

    [DllImport(Alsa)]
    private static extern int snd_pcm_open(
        out nint pcm, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        int stream, int mode);

    [DllImport(Alsa)]
    private static extern int snd_pcm_set_params(
        nint pcm, int format, int access,
        uint channels, uint rate, int resample, uint latency);

    [DllImport(Alsa)]
    private static extern int snd_pcm_get_params(
        nint pcm, out nuint bufferSize, out nuint periodSize);

    [DllImport(Alsa)]
    private static extern nint snd_pcm_avail_update(nint pcm);

    [DllImport(Alsa)]
    private static extern unsafe nint snd_pcm_writei(
        nint pcm, short* buffer, nuint frames);

    [DllImport(Alsa)]
    private static extern int snd_pcm_state(nint pcm);

    [DllImport(Alsa)]
    private static extern int snd_pcm_start(nint pcm);

    [DllImport(Alsa)]
    private static extern int snd_pcm_drop(nint pcm);

    [DllImport(Alsa)]
    private static extern int snd_pcm_prepare(nint pcm);

    [DllImport(Alsa)]
    private static extern int snd_pcm_close(nint pcm);

    [DllImport(Alsa)]
    private static extern nint snd_strerror(int error);
}
