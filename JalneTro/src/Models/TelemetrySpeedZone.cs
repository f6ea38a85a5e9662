/*
 * Labelled speed-effect span with a minimum rate; Duration is End minus Start.
 */
using System;

namespace JalneTro.Models;

public sealed record TelemetrySpeedZone(
    TelemetrySpeedEffectKind Kind,
    TimeSpan Start,
    TimeSpan End,
    double MinimumRate,
    string Label,
    string Description)
{
    public TimeSpan Duration => End - Start;
}
