namespace JalneTro.Models;

/// <summary>
/// Where a story title sits on the frame, on a three-by-three grid.
/// </summary>
public enum StoryTitlePosition
{
    TopLeft = 0,
    TopCenter = 1,
    TopRight = 2,
    CenterLeft = 3,
    Center = 4,
    CenterRight = 5,
    BottomLeft = 6,
    BottomCenter = 7,
    BottomRight = 8,
    // Other names some callers use for the same places.
    Top = TopCenter,
    MiddleLeft = CenterLeft,
    CenterCenter = Center,
    MiddleRight = CenterRight,
}
