/*
 * NEST maps this class to an Elasticsearch document describing an Apple Music playlist. PlaylistId
 * serves as the document id, and Name is the only field given a custom analyzer.
 */
using Nest;
using System;

namespace Sony.Norraro.AdminSearch.Models
{
    /// <summary>
    /// Because the id comes from PlaylistId, indexing a second item with the same PlaylistId
    /// replaces the earlier document.
    /// </summary>
    [ElasticsearchType(IdProperty = "PlaylistId")]
    public class AppleMusicPlaylistIndexItem
    {
        public AppleMusicPlaylistIndexItem()
        {
        }

        public string PlaylistId { get; set; } //pk

        /// <summary>
        /// Indexing and searching use the same analyzer, so query text is folded the same way as
        /// the stored names.
        /// </summary>
        [Text(Analyzer = "asciifoldingAnalyzer", SearchAnalyzer = "asciifoldingAnalyzer")]
        public string Name { get; set; }
        public string ArtworkUrl { get; set; }
        public string Curator { get; set; }
        public DateTime? UpdateDate { get; set; }
        public int? BuzzCategoryId { get; set; }
        public string CountryCode { get; set; }
        public long Streams56Days { get; set; }
    }
}
