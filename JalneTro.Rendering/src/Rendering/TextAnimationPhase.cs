/*
 * Names three text animation phases: in, out and loop.
 */
namespace JalneTro.Rendering;

public enum TextAnimationPhase
{
    In,
    Out,
    Loop
}
