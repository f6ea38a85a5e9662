namespace JalneTro.Storytelling;

/// <summary>
/// One telemetry reading: its time from the start of the track, speed in km/h and altitude in metres.
/// </summary>
public sealed record TelemetrySample(TimeSpan Time, double SpeedKmh, double Altitude);
