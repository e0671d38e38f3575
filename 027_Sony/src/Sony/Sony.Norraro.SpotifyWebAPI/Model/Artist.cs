/*
 * Holds artist data, with property names that follow the snake_case JSON keys.
 */
namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class Artist
    {
        public Followers followers { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public int popularity { get; set; }
        public string uri { get; set; }
    }
}
