/*
 * Holds a track's latest and earliest chart date and position for one market, list type and time
 * window; no field is nullable, so each one always carries a value.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Core.SpotifyCharts.Data.Internal
{
    internal class TrackSummaryLatestAndEntryPosition
    {
        public string Market { get; set; }
        public SpotifyChartsListType ListType { get; set; }
        public SpotifyChartsTimeWindow TimeWindow { get; set; }
        public DateTime LatestDate { get; set; }
        public int LatestPosition { get; set; }
        public DateTime EarliestDate { get; set; }
        public int EarliestPosition { get; set; }
    }
}
