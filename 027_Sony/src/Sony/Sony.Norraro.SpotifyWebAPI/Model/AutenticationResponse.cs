/*
 * Holds a token endpoint reply; expires_in is a lifetime in seconds, not a timestamp.
 */
namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class AutenticationResponse
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
    }
}
