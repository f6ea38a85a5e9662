/*
 * Probes the loaded FFmpeg libraries for optional encoders on every property read, and treats any
 * exception as the encoder being absent.
 */
using FFmpeg.AutoGen;

namespace JalneTro.Exporter;

/// <summary>Capability probes avoid exposing an option a user's FFmpeg build cannot honor.</summary>
internal static unsafe class ExportCapabilities
{
    public static bool SupportsPng => HasEncoder(AVCodecID.AV_CODEC_ID_PNG);

    /// <summary>
    /// These look up encoders by name rather than by codec id, so the build must include that
    /// specific encoder.
    /// </summary>
    public static bool SupportsWebMAlpha => HasEncoder("libvpx-vp9");
    public static bool SupportsProRes4444 => HasEncoder("prores_ks");

    private static bool HasEncoder(AVCodecID codecId)
    {
        try { return ffmpeg.avcodec_find_encoder(codecId) != null; }
        catch { return false; }
    }

    private static bool HasEncoder(string name)
    {
        try { return ffmpeg.avcodec_find_encoder_by_name(name) != null; }
        catch { return false; }
    }
}
