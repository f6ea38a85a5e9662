/*
 * Names ten video effect kinds, from camera shake to soft glow.
 */
namespace JalneTro.Models;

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
    SoftGlow
}
