/*
 * Three telemetry speed effect strengths: gentle, balanced or dramatic.
 */
namespace JalneTro.Models;

public enum TelemetrySpeedIntensity
{
    Gentle = 0,
    Balanced = 1,
    Dramatic = 2,
}
