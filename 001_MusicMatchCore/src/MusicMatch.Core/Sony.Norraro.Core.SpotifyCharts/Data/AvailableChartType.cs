/*
 * Pairs a list type with a time window, and StringEnumConverter writes both enums to JSON as
 * member names instead of numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Sony.Norraro.Core.SpotifyCharts.Data
{
    public class AvailableChartType
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public SpotifyChartsListType ListType { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public SpotifyChartsTimeWindow TimeWindow { get; set; }
    }
}
