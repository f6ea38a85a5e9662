/*
 * Names ten transition styles between cuts, from dissolve to page flip.
 */
namespace JalneTro.Models;

public enum CutTransitionKind
{
    Dissolve,
    DipToBlack,
    WhiteFlash,
    Push,
    Wipe,
    Zoom,
    Spin,
    MotionBlur,
    Glitch,
    PageFlip
}
