/*
 * Joins one Spotify track to the playlist that holds it, with the playlist's id, name, link and
 * image file name.
 */
using Sony.Norraro.Contracts.SpotifyIntegration;

namespace Sony.Norraro.Contracts.Entities
{
    public class ExtendedPlaylistTrackReference
    {
        public int PlaylistId { get; set; }

        public string Name { get; set; }

        public SpotifyLink SpotifyUri { get; set; }

        public string SpotifyImageFileName { get; set; }
        
        public SpotifyTrack SpotifyTrack { get; set; }
    }
}
