namespace JalneTro.Models;

/// <summary>A per-pixel video effect kind.</summary>
public enum VideoEffectKind
{
    CameraShake,
    ZoomPunch,
    DirectionalBlur,
    FilmGrain,
    Flash,
    Pixelate,
    Vignette,
    Glitch,
    BlackAndWhite,
    SoftGlow,
}

/// <summary>A video effect: one kind and its intensity.</summary>
public sealed record VideoEffectSettings(VideoEffectKind Kind, double Intensity)
{
    /// <summary>
    /// Display label. Every defined kind has a case, so the fallback only shows the number of a
    /// value outside the enum.
    /// </summary>
    public string Name => Kind switch
    {
        VideoEffectKind.CameraShake => "Camera Shake",
        VideoEffectKind.ZoomPunch => "Zoom Punch",
        VideoEffectKind.DirectionalBlur => "Directional Blur",
        VideoEffectKind.FilmGrain => "Film Grain",
        VideoEffectKind.Flash => "Flash",
        VideoEffectKind.Pixelate => "Pixelate",
        VideoEffectKind.Vignette => "Vignette",
        VideoEffectKind.Glitch => "Glitch",
        VideoEffectKind.BlackAndWhite => "Black & White",
        VideoEffectKind.SoftGlow => "Soft Glow",
        _ => Kind.ToString(),
    };
}

/// <summary>A <see cref="VideoEffectSettings"/> over a time range from
/// <c>Start</c> to <c>End</c>.</summary>
public sealed record TimedVideoEffect(TimeSpan Start, TimeSpan End, VideoEffectSettings Settings);
