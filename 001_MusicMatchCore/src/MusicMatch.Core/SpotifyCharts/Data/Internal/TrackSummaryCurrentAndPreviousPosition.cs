/*
 * Holds a track's current and previous chart date and position for one market, list type and time
 * window; every date and position is nullable, so either side can stay empty.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Core.SpotifyCharts.Data.Internal
{
    internal class TrackSummaryCurrentAndPreviousPosition
    {
        public string Market { get; set; }
        public SpotifyChartsListType ListType { get; set; }
        public SpotifyChartsTimeWindow TimeWindow { get; set; }
        public DateTime? CurrentDate { get; set; }
        public int? CurrentPosition { get; set; }
        public DateTime? PreviousDate { get; set; }
        public int? PreviousPosition { get; set; }
    }
}
