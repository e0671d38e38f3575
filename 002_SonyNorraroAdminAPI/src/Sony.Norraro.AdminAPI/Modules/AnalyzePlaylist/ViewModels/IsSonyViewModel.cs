/*
 * Result of checking one track. IsSony and Market are always written; Isrc and TrackId are left
 * out when null.
 */
using Newtonsoft.Json;

using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.AdminAPI.Modules.AnalyzePlaylist.ViewModels
{
    public class IsSonyViewModel
    {
        /// <summary>
        /// With Ignore, a null value drops the property from the JSON entirely instead of writing
        /// null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Isrc { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TrackId { get; set; }

        public bool IsSony { get; set; }
        public string Market { get; set; }
    }
}
