/*
 * Holds a minimal playlist with its owner, and a page of such playlists with a total count.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class PlaylistItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public UserResponse owner { get; set; }
        public string uri { get; set; }
    }

    public class PublicPlaylistsResponse
    {
        public List<PlaylistItem> items { get; set; }
        public int total { get; set; }
    }
}
