/*
 * Deezer track model with nested album and artist; the track id is a long, while the album and
 * artist ids are strings.
 */
namespace Sony.Norraro.DeezerAPI.Model
{
    public class TrackItem
    {
        public long id { get; set; }
        public string title { get; set; }
        public DeezerAlbum album { get; set; }
        public DeezerArtist artist { get; set; }
    }

    public class DeezerAlbum
    {
        public string id { get; set; }
        public string title { get; set; }
        public string cover { get; set; }
    }

    public class DeezerArtist
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
