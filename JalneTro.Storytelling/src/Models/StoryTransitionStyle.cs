/*
 * Story transition choices: a hard cut or a dip to black.
 */
namespace JalneTro.Models;

public enum StoryTransitionStyle
{
    Cut = 0,
    DipToBlack = 1,
}
