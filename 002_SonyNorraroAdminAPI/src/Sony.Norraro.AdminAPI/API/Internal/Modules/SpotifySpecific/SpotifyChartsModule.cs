/*
 * Defines the JSON shapes returned for Spotify chart data. A chart carries its market, type, time
 * window, date and a list of positions. Each position holds track, album and artist details plus
 * optional comparison figures. The enums are written as names and the date goes through a custom
 * converter.
 */
using Sony.Norraro.Core.SpotifyCharts.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Sony.Norraro.Utility.Serialization;
using System;
using System.Collections.Generic;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Core.TopLists;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    /// <summary>
    /// Marked Serializable so the type can also go through serializers that require this attribute,
    /// besides Newtonsoft.
    /// </summary>
    [Serializable]
    public class SpotifyChartViewModel
    {
        public string Market { get; set; }

        /// <summary>
        /// StringEnumConverter writes the enum member name instead of its numeric value, so clients
        /// do not depend on enum ordering.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public SpotifyChartsListType ChartType { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public SpotifyChartsTimeWindow TimeWindow { get; set; }

        /// <summary>
        /// ChartDate is written by DateNoTimeConverter rather than Newtonsoft's default DateTime
        /// format.
        /// </summary>
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime ChartDate { get; set; }

        public List<SpotifyChartPositionViewModel> ChartPositions { get; set; }
    }

    [Serializable]
    public class SpotifyChartPositionViewModel
    {
        public int Position { get; set; }
        /// <summary>
        /// The comparison fields are nullable, so a position can have no comparison value and is
        /// then serialized as null.
        /// </summary>
        public int? ComparisonPosition { get; set; }
        public string TrackUri { get; set; }
        public string TrackName { get; set; }
        public string ArtistName { get; set; }
        public int NumberOfStreams { get; set; }
        public int? ComparisonNumberOfStreams { get; set; }
        public string ISRC { get; set; }
        public List<SpotifyArtistReferenceViewModel> Artists { get; set; }
        public string PreviewUrl { get; set; }
        public string AlbumUri { get; set; }
        public string AlbumImageUrl { get; set; }
        public string AlbumUpc { get; set; }

        /// <summary>
        /// Both flags are nullable, so "not determined" can be told apart from false or from a
        /// specific account value.
        /// </summary>
        public bool? IsSony { get; set; }
        public SpotifyAnalyticsAccount? SonyRelease { get; set; }
    }

    /// <summary>
    /// Pairs an album id and UPC with an optional release account value.
    /// </summary>
    public class IsSonyAlbumInfo
    {
        public string AlbumId { get; set; }
        public string UPC { get; set; }

        public SpotifyAnalyticsAccount? SonyReleaseType { get; set; }
    }
}
