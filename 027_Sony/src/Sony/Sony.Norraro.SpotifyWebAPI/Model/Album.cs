/*
 * Holds album fields named after their snake_case JSON keys; AlbumItem adds no members and gives
 * album list results their own type.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class Album
    {
        public string album_type { get; set; }
        public List<string> available_markets { get; set; }
        public string id { get; set; }
        public List<Image> images { get; set; }
        public string name { get; set; }
        public string uri { get; set; }
    }

    public class AlbumItem : Album
    {
    }
}
