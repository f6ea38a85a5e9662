namespace JalneTro.Models;

/// <summary>
/// Speed effects driven by telemetry; SlowMotion is the default value zero.
/// </summary>
public enum TelemetrySpeedEffectKind
{
    SlowMotion = 0,
    AccelerationRamp = 1,
}
