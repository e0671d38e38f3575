using Newtonsoft.Json;
using PetaPoco;
using Sony.Norraro.Utility.Serialization;
using System;

namespace Sony.Norraro.AppleMusic.Data
{
    public class AppleMusicTrackChartSummaryViewModel
    {
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime? EntryDate { get; set; }
        public int? EntryPosition { get; set; }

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

        //This will be the latest song chart summary overall, across all charts
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime? LatestUpdateDate { get; set; }
        public DateTime LatestUpdateTimestamp { get; set; }
    }

    /// <summary>
    /// Holds information for a single ISRC/Storefront combination and their individual charting performance.
    /// Changes to a chart, summarized and recorded in this object.
    /// </summary>
    [TableName("tblAppleMusicChartTrackSummary")]
    public class AppleMusicTrackChartSummary
    {
        public string Storefront { get; set; }

        public string Isrc { get; set; }

        public DateTime EntryDate { get; set; }
        public int EntryPosition { get; set; }

        public DateTime PeakDate { get; set; }
        public int PeakPosition { get; set; }

        public DateTime PeakLatestDate { get; set; }

        public DateTime LatestDate { get; set; }
        public int LatestPosition { get; set; }

        public int? CurrentPosition { get; set; }
        public int? PreviousPosition { get; set; }

        //This will be the latest song chart summary overall, across all charts
        public DateTime LatestUpdateDate { get; set; }
        public DateTime LatestUpdateTimestamp { get; set; }
    }
}
