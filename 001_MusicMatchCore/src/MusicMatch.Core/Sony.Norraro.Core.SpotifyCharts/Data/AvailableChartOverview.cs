/*
 * Holds one row of the chart overview: a market, list type and time window with the newest chart
 * date and timestamp.
 */
using System;

namespace Sony.Norraro.Core.SpotifyCharts.Data
{
    [Serializable]
    public class AvailableChartOverview
    {
        public string Market { get; set; }

        public DateTime LatestDate { get; set; }

        public DateTime LatestTimestamp { get; set; }

        public SpotifyChartsListType ListType { get; set; }

        public SpotifyChartsTimeWindow TimeWindow { get; set; }
    }
}
