/*
 * Decides whether a grant unlocks clean exports, and keeps other exports within a 1920 by 1080 box
 * in either orientation by checking or scaling frame sizes.
 */
namespace JalneTro.Accounts;

public static class ExportAccess
{
    public const int FreeLongEdge = 1920;
    public const int FreeShortEdge = 1080;

    public static bool IsClean(Entitlement? grant)
    {
        // Only the pro or ultimate plans pass, and only with both export features; a null grant or
        // a null feature list fails.
        if (grant is not { Plan: "pro" or "ultimate", Features: { } features }) return false;
        return features.Contains("export") && features.Contains("export.clean");
    }

    public static bool IsFreeResolution(int width, int height)
    {
        if (width <= 0 || height <= 0) return false;
        return Math.Max(width, height) <= FreeLongEdge && Math.Min(width, height) <= FreeShortEdge;
    }

    public static bool CanExportResolution(int width, int height, bool verifiedPro)
    {
        if (width <= 0 || height <= 0) return false;
        return verifiedPro || IsFreeResolution(width, height);
    }

    public static (int Width, int Height) FitFreeResolution(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        double ratio = Math.Min(1, Math.Min((double)FreeLongEdge / Math.Max(width, height), (double)FreeShortEdge / Math.Min(width, height)));
        // Both sides shrink by one ratio and never grow, then round down to even, with a minimum
        // of 2: 3840x2160 gives 1920x1080, and 1001x500 gives 1000x500.
        return (Math.Max(2, (int)(width * ratio) / 2 * 2), Math.Max(2, (int)(height * ratio) / 2 * 2));
    }
}
