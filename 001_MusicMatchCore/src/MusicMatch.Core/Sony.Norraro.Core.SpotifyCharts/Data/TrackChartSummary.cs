/*
 * Carries one track's record on one list type and time window, and GetChartSummaryForTrackAsync
 * builds one per combination in each market. Every position and date is nullable and stays null
 * when the factory has no matching row for the combination. Dates go through DateNoTimeConverter
 * except LatestUpdateTimestamp, which keeps its time and is not nullable because it comes from the
 * chart overview.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Sony.Norraro.Utility.Serialization;
using System;

namespace Sony.Norraro.Core.SpotifyCharts.Data
{
    public class TrackChartSummary
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public SpotifyChartsListType ListType { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public SpotifyChartsTimeWindow TimeWindow { get; set; }

        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime? EntryDate { get; set; }
        public int? EntryPosition { get; set; }

        /// <summary>
        /// PeakDate takes the factory's earliest peak date and PeakLatestDate its latest, both for
        /// the same PeakPosition.
        /// </summary>
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime? PeakDate { get; set; }
        public int? PeakPosition { get; set; }
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime? PeakLatestDate { get; set; }

        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime? LatestDate { get; set; }
        public int? LatestPosition { get; set; }

        public int? CurrentPosition { get; set; }
        public int? PreviousPosition { get; set; }

        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime? LatestUpdateDate { get; set; }
        public DateTime LatestUpdateTimestamp { get; set; }
    }
}
