/*
 * JSON body for a playlist update: a playlist object with title, description and tracks, whose
 * null fields are omitted when serialized.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SoundCloud.Model
{
    public class UpdatePlaylistInfoRequest
    {
        public PlaylistInfo playlist { get; set; }
    }

    public class PlaylistInfo
    {
        public string title { get; set; }
        public string description { get; set; }
        public List<Track> tracks { get; set; }
    }
}
