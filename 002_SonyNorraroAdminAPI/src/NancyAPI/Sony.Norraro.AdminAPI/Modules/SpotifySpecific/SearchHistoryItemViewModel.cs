namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Sony.Norraro.AdminSearch.Models;
    using System;

    /// <summary>
    /// Represents a search history item for a user or playlist search request
    /// </summary>
    public class SearchHistoryItemViewModel
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public SearchHistoryItemType ItemType { get; set; }

        public string Uri { get; set; }

        public DateTime LatestTimestamp { get; set; }
    }
}
