/*
 * Holds the internal artist-insights reply and the web player token. The token's expiry is a Unix
 * time in milliseconds, which InternalSpotifyApiClient reads.
 */
namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class ArtistInfoResponse
    {
        public ArtistInsights artistInsights { get; set; }
    }

    public class ArtistInsights
    {
        public int monthly_listeners { get; set; }
        public int monthly_listeners_delta { get; set; }
    }

    public class WebPlayerAccessToken
    {
        public string accessToken { get; set; }
        public long accessTokenExpirationTimestampMs { get; set; }
    }
}
