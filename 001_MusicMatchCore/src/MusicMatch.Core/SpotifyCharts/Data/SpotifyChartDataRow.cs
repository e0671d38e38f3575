/*
 * Maps one track's chart position on one date to a row of the tblSpotifyCharts table through
 * PetaPoco. ExplicitColumns means only properties marked with Column are read or written, so a new
 * property needs the attribute to reach the database.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Core.SpotifyCharts.Data
{
    [TableName("tblSpotifyCharts")]
    [ExplicitColumns]
    public class SpotifyChartDataRow
    {
        [Column("Market")]
        public string Market { get; set; }

        /// <summary>
        /// Column names differ from property names here and in the next three properties, so
        /// hand-written SQL must use ListType, TimeWindowType, Date and ChartPosition.
        /// </summary>
        [Column("ListType")]
        public string ChartType { get; set; }

        [Column("TimeWindowType")]
        public string TimeWindow { get; set; }

        [Column("Date")]
        public DateTime ChartDate { get; set; }

        [Column("ChartPosition")] 
        public int Position { get; set; }

        [Column("Country")] 
        public string Country { get; set; }

        [Column("TrackUrl")]
        public string TrackUrl { get; set; }

        [Column("TrackName")]
        public string TrackName { get; set; }

        [Column("ArtistName")]
        public string ArtistName { get; set; }

        [Column("AlbumUrl")]
        public string AlbumUrl { get; set; }

        [Column("ArtworkUrl")]
        public string ArtworkUrl { get; set; }

        [Column("NumberOfStreams")]
        public int NumberOfStreams { get; set; }

        /// <summary>
        /// Audience shares are whole-number ints, so fractional percentages cannot be stored.
        /// </summary>
        [Column("PercentMale")]
        public int PercentMale { get; set; }

        [Column("PercentAgeGroup0to17")]
        public int PercentAgeGroup0to17 { get; set; }

        [Column("PercentAgeGroup18to24")]
        public int PercentAgeGroup18to24 { get; set; }

        [Column("PercentAgeGroup25to29")]
        public int PercentAgeGroup25to29 { get; set; }

        [Column("PercentAgeGroup30to34")]
        public int PercentAgeGroup30to34 { get; set; }

        [Column("PercentAgeGroup35to44")]
        public int PercentAgeGroup35to44 { get; set; }

        [Column("PercentAgeGroup45to54")]
        public int PercentAgeGroup45to54 { get; set; }

        [Column("PercentAgeGroup55plus")]
        public int PercentAgeGroup55plus { get; set; }

        [Column("ISRC")]
        public string ISRC { get; set; }
    }
}
