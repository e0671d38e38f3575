/*
 * Authentication reply carrying access_token, token_type and expires_in fields.
 */
namespace Sony.Norraro.SpotifyAnalytics.Models
{
    public class AutenticationResponse
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
    }
}
