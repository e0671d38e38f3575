/*
 * Wraps the list of tracks carried in a tracks response body.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class TracksResponse
    {
        public List<Track> tracks { get; set; }
    }
}
