/*
 * PetaPoco row type for the track skip and save table, holding saves, skips and streams per
 * distributer, track, date and country code.
 */
using Jil;
using Sony.Norraro.Contracts.Abstractions;
using System;
using Newtonsoft.Json;
using PetaPoco;

namespace Sony.Norraro.SpotifyAnalytics.Data
{
    [TableName("tblSpotifyTrackSkipSave")]
    public class SpotifyTrackSkipSaves : IAggregatedStreamFormat
    {
        [Column("DistributerId")]
        public int DistributerId { get; set; }

        /// <summary>
        /// The lower-case snake_case property names match JSON keys directly without JsonProperty,
        /// while Column gives PetaPoco the PascalCase column names.
        /// </summary>
        [Column("Date")]
        public DateTime date { get; set; }

        [Column("CountryCode")]
        public string country_code { get; set; }

        [Column("Isrc")]
        public string isrc { get; set; }

        [Column("ReportDate")]
        public DateTime report_date { get; set; }

        [Column("ReportCountryCode")]
        public string report_country_code { get; set; }

        [Column("Saves")]
        public int Saves { get; set; }

        [Column("Skips")]
        public int Skips { get; set; }

        [Column("Streams")]
        public int Streams { get; set; }
    }
}
