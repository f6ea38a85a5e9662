/*
 * Export targets: a finished video with widgets, or transparent, chroma, matte and project-package
 * overlay outputs.
 */
namespace JalneTro.Exporter
{
    public enum ExportOutputKind
    {
        VideoWithWidgets = 0,
        TransparentPngSequence = 1,
        TransparentMov = 2,
        TransparentWebM = 3,
        ProRes4444 = 4,
        ChromaOverlay = 5,
        OverlayWithAlphaMatte = 6,
        ProjectPackage = 7,
        AlphaMatte = 8,
    }
}
