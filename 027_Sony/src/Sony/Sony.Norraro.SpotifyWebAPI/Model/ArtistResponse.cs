/*
 * Wraps the list of artists carried in an artists response body.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class ArtistResponse
    {
        public List<Artist> artists { get; set; }
    }
}
