/*
 * NEST maps this class to an Elasticsearch document describing a Spotify playlist. PlaylistUri
 * serves as the document id, so re-indexing the same URI overwrites the earlier document. Name is
 * analyzed with asciifoldingAnalyzer at both index and search time.
 */
using Nest;
using System;

namespace Sony.Norraro.AdminSearch.Models
{
    /// <summary>
    /// Setting Name fixes the mapping type as "playlistindexitem" instead of deriving it from the
    /// class name.
    /// </summary>
    [ElasticsearchType(IdProperty = "PlaylistUri", Name = "playlistindexitem")]
    public class SpotifyPlaylistIndexItem
    {
        public SpotifyPlaylistIndexItem()
        {
        }

        public string PlaylistUri { get; set; } //pk

        /// <summary>
        /// The same analyzer is used for the stored text and for queries, so both are folded alike.
        /// </summary>
        [Text(Analyzer = "asciifoldingAnalyzer", SearchAnalyzer = "asciifoldingAnalyzer")]
        public string Name { get; set; }
        public string Description { get; set; }
        public string Image { get; set; }
        public string User { get; set; }
        public string CountryCode { get; set; }
        public int Duration { get; set; }
        public int TrackCount { get; set; }
        public DateTime? UpdateDate { get; set; }
        public int? BuzzCategoryId { get; set; }
        public DateTime? TrackLatestAdded { get; set; }
        public bool Public { get; set; }
        public int Followers { get; set; }
        public string UserDisplayName { get; set; }
    }
}
