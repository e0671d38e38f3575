/*
 * Holds a follower link and a total that stays null when absent.
 */
namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class Followers
    {
        public string href { get; set; }
        public int? total { get; set; }
    }
}
