/*
 * One page of a Deezer playlist's tracks: items with id and title, plus the next value.
 */
using System.Collections.Generic;

namespace Sony.Norraro.DeezerAPI.Model
{
    public class PlaylistTracksResponse
    {
        public List<PlaylistTrackItem> data { get; set; }
        public string next { get; set; }
    }

    public class PlaylistTrackItem
    {
        public string id { get; set; }
        public string title { get; set; }
    }
}
