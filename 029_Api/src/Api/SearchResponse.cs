/*
 * Holds one page of search results; each item's Id gives its kind and video id.
 */
using System.Collections.Generic;

namespace Sony.Norraro.YouTube.Api
{
    public class SearchResponse
    {
        public string nextPageToken { get; set; }
        public List<SearchItem> items { get; set; }
    }

    public class SearchItem
    {
        public Id id { get; set; }
        public Snippet snippet { get; set; }
    }
}
