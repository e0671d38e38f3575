/*
 * Track record holding uri, track id, ISRC and album code strings.
 */
namespace Sony.Norraro.SpotifyAnalytics.Models
{
    public class TracksApiObject
    {
        public string uri { get; set; }
        public string track_id { get; set; }
        public string isrc { get; set; }
        public string album_code { get; set; }
    }
}
