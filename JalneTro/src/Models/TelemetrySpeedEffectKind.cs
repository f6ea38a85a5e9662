namespace JalneTro.Models;

/// <summary>
/// Speed effects driven by telemetry; SlowMotion is the default value zero.
/// </summary>
public enum TelemetrySpeedEffectKind
{
    SlowMotion = 0,
    AccelerationRamp = 1,
    /// <summary>The name TimelineViewModel.CreateSpeedPlan gives the acceleration ramp.</summary>
    Acceleration = AccelerationRamp,
}
