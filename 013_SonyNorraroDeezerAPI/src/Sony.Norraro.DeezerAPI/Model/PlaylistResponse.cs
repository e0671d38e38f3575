/*
 * Deezer playlist payload models: a short playlist entry with its creator, a fuller playlist with
 * description, flags, fan count and tracks, and a page of a user's playlists.
 */
using System.Collections.Generic;

namespace Sony.Norraro.DeezerAPI.Model
{
    public class UserDeezerPlaylist
    {
        public long id { get; set; }
        public string title { get; set; }
        public int duration { get; set; }
        public int rating { get; set; }
        public bool is_loved_track { get; set; }
        public string link { get; set; }
        public string picture { get; set; }
        public Creator creator { get; set; }
    }

    /// <summary>
    /// Extends the short entry, so a full playlist also carries the title, link, picture and
    /// creator.
    /// </summary>
    public class PlaylistResponse : UserDeezerPlaylist
    {
        public string description { get; set; }
        /// <summary>
        /// The @ prefix lets the property be named public even though public is a keyword.
        /// </summary>
        public bool @public { get; set; }
        public bool collaborative { get; set; }
        public int fans { get; set; }
        public TracksResponse tracks { get; set; }
    }

    public class Creator
    {
        public long id { get; set; }
        public string name { get; set; }
    }

    public class UserPlaylistsResponse
    {
        public List<UserDeezerPlaylist> data { get; set; }
        public string next { get; set; }
    }
}
