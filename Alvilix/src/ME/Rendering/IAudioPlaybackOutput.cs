namespace Alvilix.ME.Rendering
{
    /// <summary>
    /// A sound device queue taking interleaved 16-bit stereo at <see cref="Constants.AudioSampleRate"/>.
    /// </summary>
    internal interface IAudioPlaybackOutput : IDisposable
    {
        /// <summary>True when another chunk fits.</summary>
        bool HasSpace { get; }
        /// <summary>Queues one chunk; false when it was not taken.</summary>
        bool Enqueue(ReadOnlySpan<short> stereo);
        void SetVolume(double volume);
        /// <summary>Starts the device once audio is queued.</summary>
        void Start();
        /// <summary>Drops queued audio; false when the device must be recreated.</summary>
        bool TryFlush();
    }
}
