/*
 * Holds a user profile, which playlists use as their owner, and AddedBy, which has only an id.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class UserResponse
    {
        public string display_name { get; set; }
        public string id { get; set; }
        public Followers followers { get; set; }
        public List<Image> images { get; set; }
    }

    public class AddedBy
    {
        public string id { get; set; }
    }
}
