/*
 * Holds a reduced playlist with only its id, name and owner.
 */
namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class SimplifiedPlaylist
    {
        public string id { get; set; }
        public string name { get; set; }
        public UserResponse owner { get; set; }
    }
}
