/*
 * Serializable record of a storefront's latest date and timestamp, plus a previous pair that,
 * unlike the latest, may be null.
 */
using System;

namespace Sony.Norraro.AppleMusic.Data
{
    [Serializable]
    public class AvailableSongChartOverview
    {
        public string Storefront { get; set; }

        public DateTime LatestDate { get; set; }
        public DateTime LatestTimestamp { get; set; }

        public DateTime? PreviousDate { get; set; }
        public DateTime? PreviousTimestamp { get; set; }
    }
}
