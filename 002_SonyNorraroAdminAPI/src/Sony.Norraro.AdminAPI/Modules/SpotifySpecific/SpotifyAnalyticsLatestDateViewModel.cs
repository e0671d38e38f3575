using Newtonsoft.Json;
using Sony.Norraro.Utility.Serialization;
using System;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    /// <summary>
    /// Simple view model to support getting only the latest date.
    /// </summary>
    public class SpotifyAnalyticsLatestDateViewModel
    {
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime? Date { get; set; }
    }
}
