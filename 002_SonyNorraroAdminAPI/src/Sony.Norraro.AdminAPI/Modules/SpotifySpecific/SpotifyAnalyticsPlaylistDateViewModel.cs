using Newtonsoft.Json;
using Sony.Norraro.Utility.Serialization;
using System;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    /// <summary>
    /// Days to available data available for playlists.
    /// </summary>
    public class SpotifyAnalyticsPlaylistDateViewModel
    {
        /// <summary>
        /// Date in the history of data.
        /// </summary>
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime Date { get; set; }

        /// <summary>
        /// Regions with data.
        /// </summary>
        public List<string> Regions { get; set; }

        /// <summary>
        /// Number of regions with data.
        /// </summary>
        public int RegionCount { get; set; }
    }
}
