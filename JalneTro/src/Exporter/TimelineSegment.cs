/*
 * A span of time given by mutable Start and End fields; nothing checks that Start comes before
 * End.
 */
using System;

namespace JalneTro.Exporter;

internal class TimelineSegment
{
    public TimeSpan Start;
    public TimeSpan End;
}
