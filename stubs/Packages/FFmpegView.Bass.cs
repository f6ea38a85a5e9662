// Stands in for the NuGet package FFmpegView.Bass (not served here; it brings the BASS audio
// library). JalneTro calls only BassCore.Initialize() at start-up. Its audio plays through
// Alvilix.ME's own audio queues (ALSA, WASAPI, Audio Queue), which set themselves up when a
// file opens, so there is nothing left for this call to do.
namespace FFmpegView.Bass
{
    public static class BassCore
    {
        public static void Initialize()
        {
        }
    }
}
