/*
 * Describes one entry of a Spotify browse top list: position, playlist URI and name, owner, peak,
 * optional stream and follower counts, buzz category, market data, image and category.
 * Newtonsoft.Json serializes every property except the two marked JsonIgnore, so AllBrowseMarkets
 * is the market data that JSON clients see.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Sony.Norraro.Contracts.Entities
{
    public class SpotifyBrowseTopListItem
    {
        public int Position { get; set; }
        public string PlaylistURI { get; set; }
        public string PlaylistName { get; set; }
        public string OwnerUsername { get; set; }
        public int Peak { get; set; }
        public int? TotalStreams { get; set; }
        public int? UniqueUserStreams { get; set; }
        public int? Followers { get; set; }
        public int? BuzzCategoryId { get; set; }
        public string BuzzCategoryName { get; set; }
        public bool IsSony { get; set; }
        public string PlaylistMarket { get; set; }
        public string SpotifyImageUrl { get; set; }
        public IEnumerable<string> AllBrowseMarkets { get; set; }
        public string CategoryName { get; set; }
        public string CategoryId { get; set; }

        /// <summary>
        /// Excluded from JSON output and input by Newtonsoft.Json.
        /// </summary>
        [JsonIgnore]
        public string BrowseMarketString { get; set; }

        [JsonIgnore]
        public string BrowseMarket { get; set; }
    }
}
