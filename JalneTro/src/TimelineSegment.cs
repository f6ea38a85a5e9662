/*
 * A start and end time, stored as public mutable fields.
 */
using System;

namespace JalneTro;

public class TimelineSegment
{
    public TimeSpan Start;
    public TimeSpan End;
}
