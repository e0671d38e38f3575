/*
 * Generic Deezer search result page holding items of type T, a total and a next value, together
 * with item shapes for tracks and artists.
 */
using System.Collections.Generic;

namespace Sony.Norraro.DeezerAPI.Model
{
    public class SearchResponse<T>
    {
        public List<T> data { get; set; }
        public int total { get; set; }
        public string next { get; set; }
    }

    public class TrackSearchResponseItem
    {
        public long id { get; set; }
        public string title { get; set; }
        public DeezerArtist artist { get; set; }
    }

    public class ArtistSearchResultItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
    }
}
