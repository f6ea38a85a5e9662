/*
 * Converts seconds to and from timestamps measured in time-base units of num/den seconds; 1.5 s at
 * 1/90000 gives 135000, truncated toward zero.
 */
using FFmpeg.AutoGen;

namespace JalneTro.Exporter;

internal static class TimeBaseHelper
{
    public static long SecondsToPts(double seconds, AVRational timeBase)
    {
        return (long)((seconds * timeBase.den) / timeBase.num);
    }

    public static double PtsToSeconds(long pts, AVRational timeBase)
    {
        return (double)pts * timeBase.num / timeBase.den;
    }
}
