/*
 * Decides whether play and pause are offered from the media flags and the playback state.
 */
namespace Alvilix.ME.Common;

/// <summary>
/// Computes the availability of the media transport buttons.
/// </summary>
public static class PlaybackControlAvailability
{
    public static (bool CanPlay, bool CanPause) Get(
        bool isOpen,
        MediaPlaybackState state,
        bool hasEnded,
        bool isChanging,
        bool canPause)
    {
        if (!isOpen || isChanging)
            return (false, false);

        // An ended stream still in Play counts as stopped, so play is offered again.
        bool isPlaying = state is MediaPlaybackState.Play && !hasEnded;
        return (!isPlaying, isPlaying && canPause);
    }
}
