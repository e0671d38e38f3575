/*
 * Defines the chart payloads. SpotifyChart is one dated chart for a market, list type and time
 * window, and GetChartAsync caches and returns it whole with its ranked ChartPosition rows.
 * TrackPosition is a flat row for one track on one chart date, and GetTrackChartPositions returns
 * these as a list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Utility.Serialization;
using System;
using System.Collections.Generic;

namespace Sony.Norraro.Core.SpotifyCharts.Data
{
    /// <summary>
    /// Each row repeats market, list type and time window, so one list of rows can span many charts
    /// and dates.
    /// </summary>
    public class TrackPosition
    {
        public string Market { get; set; }

        public SpotifyChartsListType ListType { get; set; }

        public SpotifyChartsTimeWindow TimeWindow { get; set; }

        public DateTime Date { get; set; }
        public int Position { get; set; }
        public string TrackUrl { get; set; }
        public string TrackName { get; set; }
        public string ArtistName { get; set; }
        public string ArtworkUrl { get; set; }
        public int NumberOfStreams { get; set; }

    }

    public class SpotifyChart
    {
        public string Market { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public SpotifyChartsListType ChartType { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public SpotifyChartsTimeWindow TimeWindow { get; set; }

        /// <summary>
        /// ChartDate is written through DateNoTimeConverter, while the two enums above are written
        /// as member names.
        /// </summary>
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime ChartDate { get; set; }

        public List<ChartPosition> ChartPositions { get; set; }
    }

    public class ChartPosition
    {
        public int Position { get; set; }
        public SpotifyLink TrackLink { get; set; }
        public string TrackName { get; set; }
        public string ArtistName { get; set; }
        public int NumberOfStreams { get; set; }
        public string ISRC { get; set; }
    }
}
