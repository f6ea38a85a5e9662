namespace JalneTro.Models;

/// <summary>
/// Kinds of telemetry moments a story can pick out as highlights.
/// </summary>
public enum TelemetryHighlightKind
{
    MaximumSpeed = 0,
    Acceleration = 1,
    Braking = 2,
    Climb = 3,
    Descent = 4,
    Stop = 5,
    TelemetryGap = 6,
    // Event kinds the app's visual story planner ranks (VisualStoryPlanner.EventPriority).
    Incident = 7,
    GForce = 8,
    Altitude = 9,
    BatteryDrop = 10,
}
