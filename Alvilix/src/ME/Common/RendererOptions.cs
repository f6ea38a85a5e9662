namespace Alvilix.ME.Common;

/// <summary>
/// Provides playback options for the video renderer
/// </summary>
public sealed class RendererOptions
{
    /// <summary>
    /// Gets or sets a value indicating whether to use legacy audio output instead of DirectSound.
    /// </summary>
    public bool UseLegacyAudioOut { get; set; }

    /// <summary>
    /// DirectSound device
    /// </summary>
    public DirectSoundDeviceInfo DirectSoundDevice { get; set; } = Library.DefaultDirectSoundDevice;

    /// <summary>
    /// Legacy audio device
    /// </summary>
    public LegacyAudioDeviceInfo LegacyAudioDevice { get; set; } = Library.DefaultLegacyAudioDevice;

    /// <summary>
    /// Gets or sets a value indicating whether to disable audio synchronization.
    /// </summary>
    public bool AudioDisableSync { get; set; }

    /// <summary>
    /// Gets or sets the limit of the video refresh rate.
    /// </summary>
    public int VideoRefreshRateLimit { get; set; }

    /// <summary>
    /// Gets or sets the image type produced by the video renderer.
    /// </summary>
    public VideoRendererImageType VideoImageType { get; set; }

}
