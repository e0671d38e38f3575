/*
 * Holds one page of YouTube playlists and the token for the next page.
 */
using System.Collections.Generic;

namespace Sony.Norraro.YouTube.Api
{
    public class PlaylistResponse
    {
        public string nextPageToken { get; set; }
        public List<Playlist> items { get; set; }
    }

    public class Playlist
    {
        public string id { get; set; }
        public Snippet snippet { get; set; }
    }
}
