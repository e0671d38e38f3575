/*
 * Three internal shapes hold chart-position summaries for a track in each storefront: current
 * against previous, latest against earliest, and peak position with its first and last dates.
 */
using System;

namespace Sony.Norraro.AppleMusic.Data.Internal
{
    internal class TrackSummaryCurrentAndPreviousPosition
    {
        public string Storefront { get; set; }

        /// <summary>
        /// Every field in this class is nullable, so a storefront with no current or no previous
        /// entry still fits in one row.
        /// </summary>
        public DateTime? CurrentDate { get; set; }

        public int? CurrentPosition { get; set; }

        public DateTime? PreviousDate { get; set; }

        public int? PreviousPosition { get; set; }
    }

    /// <summary>
    /// Unlike the class above, every date and position here is non-nullable, so both ends must hold
    /// values.
    /// </summary>
    internal class TrackSummaryLatestAndEntryPosition
    {
        public string Storefront { get; set; }

        public DateTime LatestDate { get; set; }

        public int LatestPosition { get; set; }

        public DateTime EarliestDate { get; set; }

        public int EarliestPosition { get; set; }
    }

    internal class TrackSummaryPeakPosition
    {

        public string Storefront { get; set; }

        public int PeakPosition { get; set; }

        public DateTime LatestPeakDate { get; set; }

        public DateTime EarliestPeakDate { get; set; }
    }
}
