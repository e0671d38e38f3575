/*
 * Holds the list of full album items read from an albums response body.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class AlbumResponse
    {
        public List<FullAlbumItem> albums { get; set; }
    }
}
