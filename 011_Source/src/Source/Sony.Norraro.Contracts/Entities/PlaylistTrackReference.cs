/*
 * Pairs an integer playlist ID with a SpotifyTrack; it is a plain holder with no mapping
 * attributes.
 */
using Sony.Norraro.Contracts.SpotifyIntegration;

namespace Sony.Norraro.Contracts.Entities
{
    public class PlaylistTrackReference
    {
        public int PlaylistID
        {
            get;
            set;
        }

        public SpotifyTrack SpotifyTrack
        {
            get;
            set;
        }
    }
}
