/*
 * Holds one page of an artist's albums and a total count.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class ArtistAlbumResponse
    {
        public List<AlbumItem> items { get; set; }
        public int total { get; set; }
    }
}
