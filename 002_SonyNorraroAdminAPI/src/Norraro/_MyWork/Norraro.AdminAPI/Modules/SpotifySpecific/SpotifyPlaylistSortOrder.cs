/*
 * Names the ways Spotify playlists can be sorted: local streams or users over 28 days, 7 days or
 * latest, tracks last added, or subscribers.
 */
namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public enum SpotifyPlaylistSortOrder : int
    {
        LocalStreams28Days = 0,
        LocalStreams7Days = 1,
        LocalStreamsLatest = 2,
        LocalUsers28Days = 3,
        LocalUsers7Days = 4,
        LocalUsersLatest = 5,
        TracksLastAdded = 6,
        Subscribers = 7
    }
}
