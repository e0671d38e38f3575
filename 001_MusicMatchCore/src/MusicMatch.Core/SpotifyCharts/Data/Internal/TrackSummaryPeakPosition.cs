/*
 * Holds a track's best chart position for one market, list type and time window, plus the latest
 * and earliest dates it held that position.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Core.SpotifyCharts.Data.Internal
{
    internal class TrackSummaryPeakPosition
    {
        public string Market { get; set; }
        public SpotifyChartsListType ListType { get; set; }
        public SpotifyChartsTimeWindow TimeWindow { get; set; }
        public int PeakPosition { get; set; }
        public DateTime LatestPeakDate { get; set; }
        public DateTime EarliestPeakDate { get; set; }
    }
}
