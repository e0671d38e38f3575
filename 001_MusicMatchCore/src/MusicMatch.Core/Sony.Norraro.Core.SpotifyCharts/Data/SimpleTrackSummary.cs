/*
 * Holds the five dated positions that GetLatestTrackInfoAsync fills for one track in one market,
 * list type and time window, one factory query each. Each SimplePosition pairs a rank with its
 * date.
 */
using System;

namespace Sony.Norraro.Core.SpotifyCharts.Data
{
    [Serializable]
    public class SimpleTrackSummary
    {
        public SimplePosition EarliestPosition { get; set; }
        public SimplePosition LatestPosition { get; set; }

        public SimplePosition EarliestPeakPosition { get; set; }
        public SimplePosition LatestPeakPosition { get; set; }

        public SimplePosition CurrentPosition { get; set; }
    }

    [Serializable]
    public class SimplePosition
    {
        public int Position { get; set; }
        public DateTime Date { get; set; }
    }
}
