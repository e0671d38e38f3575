/*
 * A page of playlist recommendations, each a Spotify URI with a score, plus the NumResults count.
 */
using System.Collections.Generic;

namespace Sony.Norraro.Core.Moodagent
{
    public class PlaylistRecommendationResponse
    {
        public List<PlaylistItem> Results { get; set; }
        public long NumResults { get; set; }
    }

    public class PlaylistItem
    {
        public string SpotifyURI { get; set; }
        public double Score { get; set; }
    }
}
