/*
 * Holds an item's external Spotify link as a single string.
 */
namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class ExternalUrls
    {
        public string spotify { get; set; }
    }
}
