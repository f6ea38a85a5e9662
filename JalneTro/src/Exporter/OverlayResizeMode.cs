/*
 * Overlay sizing choice, internal to this assembly: contain or cover.
 */
namespace JalneTro.Exporter
{
    internal enum OverlayResizeMode
    {
        Contain = 0,
        Cover = 1,
    }
}
