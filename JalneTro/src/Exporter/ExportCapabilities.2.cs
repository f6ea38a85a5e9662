/*
 * Reports which optional encoders the loaded FFmpeg build provides, probing by codec ID for PNG
 * and by encoder name for VP9 and ProRes. Every property read queries FFmpeg again, and any
 * exception thrown during a probe counts as unsupported.
 */
using FFmpeg.AutoGen;

namespace JalneTro.Exporter;

internal static class ExportCapabilities
{
    public static bool SupportsPng => HasEncoder(AVCodecID.AV_CODEC_ID_PNG);

    public static bool SupportsWebMAlpha => HasEncoder("libvpx-vp9");

    public static bool SupportsProRes4444 => HasEncoder("prores_ks");

    private static unsafe bool HasEncoder(AVCodecID codecId)
    {
        try
        {
            return ffmpeg.avcodec_find_encoder(codecId) != null;
        }
        catch
        {
            return false;
        }
    }

    private static unsafe bool HasEncoder(string name)
    {
        try
        {
            return ffmpeg.avcodec_find_encoder_by_name(name) != null;
        }
        catch
        {
            return false;
        }
    }
}
