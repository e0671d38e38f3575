/*
 * Groups search hits by kind into lists of playlists, releases, artists and tags.
 */
using System.Collections.Generic;
using Sony.Norraro.Search.SearchItems;

namespace Sony.Norraro.Search
{
    public class SearchResult
    {
        /// <summary>
        /// Starts every list empty rather than null, so callers can add to them or loop over them
        /// without null checks.
        /// </summary>
        public SearchResult()
        {
            Playlists = new List<PlaylistSearchIndexItem>();
            Releases = new List<ReleaseSearchIndexItem>();
            Tags = new List<TagSearchIndexItem>();
            Artists = new List<ArtistSearchIndexItem>();
        }

        public List<PlaylistSearchIndexItem> Playlists { get; set; }
        public List<ReleaseSearchIndexItem> Releases { get; set; }
        public List<ArtistSearchIndexItem> Artists { get; set; }
        public List<TagSearchIndexItem> Tags { get; set; }
    }
}
