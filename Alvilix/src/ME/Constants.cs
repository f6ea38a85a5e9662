using FFmpeg.AutoGen;

namespace Alvilix.ME
{
    /// <summary>
    /// The formats decoded media is converted to: 48 kHz 16-bit stereo audio and BGRA pictures.
    /// </summary>
    internal static class Constants
    {
        internal const int AudioSampleRate = 48000;
        internal const int AudioBitsPerSample = 16;
        internal const int AudioChannelCount = 2;
        internal const AVSampleFormat AudioSampleFormat = AVSampleFormat.AV_SAMPLE_FMT_S16;
        internal const AVPixelFormat VideoPixelFormat = AVPixelFormat.AV_PIX_FMT_BGRA;
    }
}
