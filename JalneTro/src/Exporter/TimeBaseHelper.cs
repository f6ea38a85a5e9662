/*
 * Converts seconds to FFmpeg timestamps and back for a given time base; 1.5 s at 1/1000 becomes
 * 1500.
 */
namespace JalneTro.Exporter;

internal static class TimeBaseHelper
{
    public static long SecondsToPts(double seconds, FFmpeg.AutoGen.AVRational timeBase)
        => (long)(seconds * (double)timeBase.den / timeBase.num);

    public static double PtsToSeconds(long pts, FFmpeg.AutoGen.AVRational timeBase)
        => (double)pts * timeBase.num / timeBase.den;
}
