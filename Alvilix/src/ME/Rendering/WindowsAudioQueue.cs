/*
 * Plays PCM through NAudio's WASAPI player in shared, event-driven mode on the default multimedia
 * render device. The player pulls samples from a 30 ms `BufferedWaveProvider` that `Enqueue`
 * fills. Failures reported by the player's stop event are stored and rethrown by `HasSpace`, and
 * so also surface through `Enqueue`.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Alvilix.ME.Rendering;

[SupportedOSPlatform("windows")]
internal sealed class WindowsAudioQueue : IAudioPlaybackOutput
{
    private readonly MMDevice device;
    private readonly WasapiPlayer player;
    private readonly BufferedWaveProvider buffer = new(
        new WaveFormat(
            Constants.AudioSampleRate,
            Constants.AudioBitsPerSample,
            Constants.AudioChannelCount),
        TimeSpan.FromMilliseconds(30));
    /// <summary>
    /// One chunk is 480 frames; `HasSpace` demands room for a whole chunk.
    /// </summary>
    private static readonly int BytesPerChunk =
        480 * Constants.AudioChannelCount * sizeof(short);
    /// <summary>
    /// The starting value -1 lies outside 0..1, so the first `SetVolume` always reaches the player.
    /// </summary>
    private float gain = -1;
    private Exception? playbackError;

    internal WindowsAudioQueue()
    {
        using var enumerator = new MMDeviceEnumerator();
        device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        WasapiPlayer? created = null;
        try
        {
            created = new WasapiPlayerBuilder()
                .WithDevice(device)
                .WithSharedMode()
                .WithEventSync()
                .WithLatency(20)
                .WithMmcssThreadPriority("Audio")
                .Build();
            created.Init(buffer);
            created.PlaybackStopped += (_, args) =>
            {
                // The stop event may fire on another thread, so the error is published with a
                // volatile write.
                if (args.Exception != null)
                    Volatile.Write(ref playbackError, args.Exception);
            };
            player = created;
        }
        catch
        {
            // Releases whatever was created before the failure, then rethrows.
            created?.Dispose();
            device.Dispose();
            throw;
        }
    }

    public bool HasSpace
    {
        get
        {
            var failure = Volatile.Read(ref playbackError);
            if (failure != null)
                throw new InvalidOperationException("Windows audio playback stopped.", failure);
            return buffer.BufferLength - buffer.BufferedBytes >= BytesPerChunk;
        }
    }

    public bool Enqueue(ReadOnlySpan<short> stereo)
    {
        // Goes through `HasSpace`, so a stored playback failure throws here rather than returning
        // false.
        if (stereo.IsEmpty || !HasSpace)
            return false;
        buffer.AddSamples(MemoryMarshal.AsBytes(stereo));
        return true;
    }

    public void SetVolume(double volume)
    {
        float level = double.IsFinite(volume) ? (float)Math.Clamp(volume, 0, 1) : 0;
        if (level == gain)
            return;
        // Sets the same level on two channels.
        player.StreamVolume.SetAllVolumes([level, level]);
        gain = level;
    }

    internal float GetVolume() => player.StreamVolume.GetChannelVolume(0);

    internal long PlayedBytes => player.GetPosition();

    public void Start() => player.Play();

    public bool TryFlush()
    {
        player.Stop();
        buffer.ClearBuffer();
        // Reports false if the player had already stopped with an error.
        return Volatile.Read(ref playbackError) == null;
    }

    public void Dispose()
    {
        player.Dispose();
        device.Dispose();
    }
}
