/*
 * Groups one track's dated positions under a single market, chart type and time window.
 */
using System.Collections.Generic;

namespace Sony.Norraro.Core.SpotifyCharts.Data
{
    public class TrackChart
    {
        public string Market { get; set; }
        public string ChartType { get; set; }
        public string TimeWindow { get; set; }
        public List<TrackChartPosition> TrackChartPositions { get; set; }
    }
}
