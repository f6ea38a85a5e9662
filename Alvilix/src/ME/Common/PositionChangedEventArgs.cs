namespace Alvilix.ME.Common;

/// <summary>
/// Provides the previous and current position during playback.
/// </summary>
public class PositionChangedEventArgs : EventArgs
{
    /// <summary>
    /// Parameters come old then new, while the properties list new first, so callers must pass them
    /// in that order.
    /// </summary>
    internal PositionChangedEventArgs(IMediaEngineState engineState, TimeSpan oldPosition, TimeSpan newPosition)
    {
        Position = newPosition;
        OldPosition = oldPosition;
        EngineState = engineState;
    }

    public TimeSpan Position { get; }
    public TimeSpan OldPosition { get; }
    public IMediaEngineState EngineState { get; }
}
