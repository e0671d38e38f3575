/*
 * Defines three save modes, with four aliases reusing their numbers.
 */
namespace Sony.Norraro.Playlists.Spotify.Model.History
{
    public enum TracklistHistorySaveMode
    {
        Automatic = 0,
        Enabled = 1,
        Disabled = 2,
        Always = Enabled,
        Never = Disabled,
        Default = Automatic,
        AccordingToBuzz = Automatic
    }
}
