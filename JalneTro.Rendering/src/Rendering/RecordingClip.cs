/*
 * Describes one recording clip: its source id, duration and a GPS offset that defaults to zero.
 */
namespace JalneTro.Rendering;

public sealed record RecordingClip(string SourceId, double Duration, double GpsOffset = 0);
