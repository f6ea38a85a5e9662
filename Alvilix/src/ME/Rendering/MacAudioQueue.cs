/*
 * Plays 16-bit stereo PCM through an AudioToolbox output queue using three fixed buffers. Free
 * buffers wait in a concurrent queue. `Enqueue` takes one, fills it and hands it to the audio
 * queue, and `BufferCompleted` returns it once played. This callback may run on the audio queue's
 * own thread, so free buffers are kept in a `ConcurrentQueue`. `HasSpace` therefore means a buffer
 * has been returned.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Alvilix.ME.Rendering;

internal sealed class MacAudioQueue : IAudioPlaybackOutput
{
    private const string AudioToolbox =
        "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";
    private const uint LinearPcm = 0x6c70636d;
    private const uint SignedPacked = 0x0c;
    private const uint VolumeParameter = 1;
    /// <summary>
    /// Two channels of two bytes each.
    /// </summary>
    private const uint bytesPerFrame = 4;
    private const int bufferCount = 3;
    private const int bytesPerBuffer = 960;

    private readonly ConcurrentQueue<nint> available = new();
    /// <summary>
    /// The delegate passed to native code is kept in a field so it is not collected while the queue
    /// can still call it.
    /// </summary>
    private readonly OutputCallback callback;
    private nint queue;
    /// <summary>
    /// The starting value -1 lies outside 0..1, so the first `SetVolume` always reaches the queue.
    /// </summary>
    private float volume = -1;

    internal MacAudioQueue()
    {
        callback = BufferCompleted;
        StreamDescription format = new()
        {
            SampleRate = Constants.AudioSampleRate,
            FormatId = LinearPcm,
            FormatFlags = SignedPacked,
            BytesPerPacket = bytesPerFrame,
            FramesPerPacket = 1,
            BytesPerFrame = bytesPerFrame,
            ChannelsPerFrame = 2,
            BitsPerChannel = 16
        };
        Check(AudioQueueNewOutput(
            ref format, callback, 0, 0, 0, 0, out queue),
            "AudioQueueNewOutput");
        try
        {
            for (int i = 0; i < bufferCount; i++)
            {
                Check(AudioQueueAllocateBuffer(
                    queue, (uint)(bytesPerBuffer * 2), out nint buffer),
                    "AudioQueueAllocateBuffer");
                available.Enqueue(buffer);
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public bool HasSpace => !available.IsEmpty;

    internal float GetVolume()
    {
        Check(AudioQueueGetParameter(queue, VolumeParameter,
            out float value), "AudioQueueGetParameter");
        return value;
    }

    public unsafe bool Enqueue(ReadOnlySpan<short> stereo)
    {
        // Returns false when all three buffers are still playing; the caller must retry later.
        if (stereo.IsEmpty || !available.TryDequeue(out nint buffer))
            return false;
        var queueBuffer = (QueueBuffer*)buffer;
        var data = new Span<short>(
            (void*)queueBuffer->Data,
            checked((int)queueBuffer->Capacity) / sizeof(short));
        // A span longer than the 960-sample capacity makes `CopyTo` throw after the buffer has
        // already been taken from the free list.
        stereo.CopyTo(data);
        // Only this byte count is played, so a shorter chunk leaves the rest of the buffer unused.
        queueBuffer->Size = checked((uint)(stereo.Length * sizeof(short)));
        Check(AudioQueueEnqueueBuffer(queue, buffer, 0, 0),
            "AudioQueueEnqueueBuffer");
        return true;
    }

    public void SetVolume(double gain)
    {
        float value = double.IsFinite(gain)
            ? (float)Math.Clamp(gain, 0, 1)
            : 0;
        // Skips the native call when the clamped value has not changed.
        if (value == volume)
            return;
        Check(AudioQueueSetParameter(queue, VolumeParameter, value),
            "AudioQueueSetParameter");
        volume = value;
    }

    public void Start() =>
        Check(AudioQueueStart(queue, 0), "AudioQueueStart");

    // macOS has no directional audio flush API. This output keeps very small buffers instead.
    public bool TryFlush() => false;

    public void Dispose()
    {
        if (queue != 0)
        {
            // The `1` requests immediate disposal, which stops playback without waiting for queued
            // buffers.
            AudioQueueDispose(queue, 1);
            queue = 0;
        }
        // Keeps the callback delegate reachable until the queue that could call it is gone.
        GC.KeepAlive(callback);
    }

    private void BufferCompleted(nint client, nint audioQueue, nint buffer) =>
        available.Enqueue(buffer);

    private static void Check(int result, string operation)
    {
        if (result != 0)
            throw new InvalidOperationException(
                $"{operation} failed with macOS audio status {result}.");
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void OutputCallback(nint client, nint queue, nint buffer);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueNewOutput(
        ref StreamDescription format, OutputCallback callback,
        nint client, nint runLoop, nint runLoopMode,
        uint flags, out nint queue);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueAllocateBuffer(
        nint queue, uint size, out nint buffer);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueEnqueueBuffer(
        nint queue, nint buffer,
        uint packetDescriptions, nint descriptions);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueStart(
        nint queue, nint startTime);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueSetParameter(
        nint queue, uint parameter, float value);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueGetParameter(
        nint queue, uint parameter, out float value);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueDispose(nint queue, byte immediate);

    [StructLayout(LayoutKind.Sequential)]
    private struct StreamDescription
    {
        public double SampleRate;
        public uint FormatId;
        public uint FormatFlags;
        public uint BytesPerPacket;
        public uint FramesPerPacket;
        public uint BytesPerFrame;
        public uint ChannelsPerFrame;
        public uint BitsPerChannel;
        public uint Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QueueBuffer
    {
        public uint Capacity;
        public nint Data;
        public uint Size;
    }
}
