/*
 * Story frame shapes: keep the source ratio, or use one of four fixed ratios.
 */
namespace JalneTro.Models;

public enum StoryAspectRatio
{
    Source = 0,
    Landscape16x9 = 1,
    Square1x1 = 2,
    Portrait4x5 = 3,
    Vertical9x16 = 4,
}
