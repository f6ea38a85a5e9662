using Alvilix.ME.Diagnostics;
using Alvilix.ME.Engine;

namespace Alvilix.ME.Rendering
{
    /// <summary>
    /// Plays the engine's audio blocks on the clock through the sound device queue of this OS.
    /// </summary>
    internal sealed class AudioRenderer : IDisposable
    {
        private readonly MediaEngine engine;
        private readonly ClockedAudioPlayback playback;
        private bool deviceWorked;

        /// <summary>Creates the device queue; the engine uses <see cref="CreatePlatformOutput"/>.</summary>
        internal static Func<IAudioPlaybackOutput> OutputFactory { get; set; } = CreatePlatformOutput;

        public AudioRenderer(MediaEngine engine)
        {
            this.engine = engine;
            var factory = OutputFactory;
            playback = new ClockedAudioPlayback(engine, () =>
            {
                var output = factory();
                deviceWorked = true;
                return output;
            }, OnDeviceError);
        }

        internal static IAudioPlaybackOutput CreatePlatformOutput()
        {
            if (OperatingSystem.IsWindows())
                return new WindowsAudioQueue();
            if (OperatingSystem.IsMacOS())
                return new MacAudioQueue();
            if (OperatingSystem.IsLinux())
                return new LinuxAudioQueue();
            throw new InvalidOperationException("No audio output on this platform.");
        }

        public void Prepare() => playback.Prepare();

        public void Update(TimeSpan clockPosition) => playback.Update(clockPosition);

        public void Reset() => playback.Reset();

        public void Dispose() => playback.Dispose();

        private void OnDeviceError(string message)
        {
            Logging.LogWarning(this, Aspects.AudioRenderer, "Audio output failed: " + message);
            // Only a device that had worked counts as stopped; one that never opened is not
            // reported again and again.
            if (!deviceWorked)
                return;
            deviceWorked = false;
            engine.Parent.RaiseAudioDeviceStopped();
        }
    }
}
