/*
 * A track's chart positions for one market, time window and list type: entry, latest, earliest
 * peak, latest peak and current. Each is a nullable position paired with a date kept as a string,
 * and the track is identified by its ISRC.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Sony.Norraro.Core.SpotifyCharts.Data;

namespace Sony.Norraro.AdminAPI.ViewModels.Spotify.Charts
{
    public class TrackInfoViewModel
    {
        public int? EntryPosition { get; set; }
        public string EntryPositionDate { get; set; }

        public int? LatestPosition { get; set; }
        public string LatestPositionDate { get; set; }

        public int? EarliestPeakPosition { get; set; }
        public string EarliestPeakPositionDate { get; set; }

        public int? LatestPeakPosition { get; set; }
        public string LatestPeakPositionDate { get; set; }

        public int? CurrentPosition { get; set; }
        public string CurrentPositionDate { get; set; }

        public string ISRC { get; set; }
        public string Market { get; set; }

        /// <summary>
        /// StringEnumConverter makes Json.NET write TimeWindow and ListType as member names instead
        /// of integers.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public SpotifyChartsTimeWindow TimeWindow { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public SpotifyChartsListType ListType { get; set; }
    }
}
