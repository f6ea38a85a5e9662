namespace Alvilix.ME.Common;

/// <summary>
/// Provides the data for the <see cref="MediaElement.MediaStateChanged" /> event.
/// </summary>
public class MediaStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Internal, so only this assembly creates it; both states are fixed once constructed.
    /// </summary>
    internal MediaStateChangedEventArgs(MediaPlaybackState oldState, MediaPlaybackState newState)
    {
        OldMediaState = oldState;
        MediaState = newState;
    }
    
    /// <summary>
    /// Gets the new media state.
    /// </summary>
    public MediaPlaybackState MediaState { get; }

    /// <summary>
    /// Gets the old media state.
    /// </summary>
    public MediaPlaybackState OldMediaState { get; }

}
