/*
 * Maps one listener count for a track (ISRC) on a playlist, for a date and country code with its
 * report date and report country code. PetaPoco maps it to the playlist track listener table, and
 * Json.NET maps it to snake_case JSON keys.
 */
using Jil;
using Sony.Norraro.Contracts.Abstractions;
using System;
using Newtonsoft.Json;
using PetaPoco;

// ReSharper disable InconsistentNaming
namespace Sony.Norraro.SpotifyAnalytics.Data
{
    [TableName("tblSpotifyPlaylistTrackListener")]
    public class SpotifyPlaylistTrackListenerSummary : IAggregatedStreamFormat
    {
        [Column("ReportDate")]
        [JsonProperty("report_date")]
        public DateTime ReportDate { get; set; }

        [Column("ReportCountryCode")]
        [JsonProperty("report_country_code")]
        public string ReportCountryCode { get; set; }

        [Column("Date")]
        [JsonProperty("date")]
        public DateTime Date { get; set; }

        [Column("CountryCode")]
        [JsonProperty("country_code")]
        public string CountryCode { get; set; }

        [Column("Isrc")]
        [JsonProperty("isrc")]
        public string Isrc { get; set; }

        /// <summary>
        /// The JSON name here starts with a capital P, so serializing writes Playlist_uri. Json.NET
        /// still reads playlist_uri, because its member matching falls back to ignoring case.
        /// </summary>
        [Column("PlaylistUri")]
        [JsonProperty("Playlist_uri")]
        public string PlaylistUri { get; set; }

        [Column("Listeners")]
        [JsonProperty("listeners")]
        public int Listeners { get; set; }


        [Column("DistributerId")]
        public int DistributerId { get; set; }
    }
}
