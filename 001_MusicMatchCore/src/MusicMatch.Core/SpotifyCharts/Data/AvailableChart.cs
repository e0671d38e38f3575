/*
 * Records one chart that is available for a given date, along with the time it was added.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Sony.Norraro.Utility.Serialization;

namespace Sony.Norraro.Core.SpotifyCharts.Data
{
    [Serializable]
    public class AvailableChart
    {
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime Date { get; set; }

        public DateTime AddedTimestamp { get; set; }

        /// <summary>
        /// StringEnumConverter writes the enum by name rather than by number, so stored JSON stays
        /// valid if enum members are reordered.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public SpotifyChartsListType ListType { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public SpotifyChartsTimeWindow TimeWindow { get; set; }
    }
}
