/*
 * Snaps angles within 3° of a multiple of 90° onto it, then wraps the result into [-180, 180).
 */
namespace JalneTro.Rendering;

public static class OverlayRotation
{
    public static double SnapToAxis(double angle)
    {
        var nearest = Math.Round(angle / 90) * 90;
        var snapped = Math.Abs(angle - nearest) <= 3 ? nearest : angle;
        return ((snapped + 180) % 360 + 360) % 360 - 180;
    }
}
