/*
 * Holds one row of track listener demographics for a track (ISRC), date and country code, with a
 * report date and report country code. PetaPoco maps it to the track stream demographics table,
 * and Json.NET maps it to JSON. The 32 counts form a grid of four gender groups (female, male,
 * neutral, unknown) by eight age bands (0_17, 18_22, 23_27, 28_34, 35_44, 45_59, 60_150, unknown).
 * Each count is spelled three ways: as the JSON key, the property and the column.
 */
using Jil;
using Sony.Norraro.Contracts.Abstractions;
using System;
using Newtonsoft.Json;
using PetaPoco;

// ReSharper disable InconsistentNaming
namespace Sony.Norraro.SpotifyAnalytics.Data
{
    [TableName("tblSpotifyTrackStreamDemographics")]
    public class SpotifyTrackDemographics : IAggregatedStreamFormat
    {
        /// <summary>
        /// DistributerId has no JsonProperty, so Json.NET binds it only by its own name, and a JSON
        /// record without that key leaves it at 0.
        /// </summary>
        [Column("DistributerId")]
        public int DistributerId { get; set; }

        /// <summary>
        /// The JsonProperty(PropertyName = ...) form used here names the key just as the positional
        /// form in the other row types does.
        /// </summary>
        [Column("Date")]
        [JsonProperty(PropertyName = "date")]
        public DateTime Date { get; set; }

        [Column("CountryCode")]
        [JsonProperty(PropertyName = "country_code")]
        public string CountryCode { get; set; }

        [Column("Isrc")]
        [JsonProperty(PropertyName = "isrc")]
        public string Isrc { get; set; }

        [Column("ReportDate")]
        [JsonProperty(PropertyName = "report_date")]
        public DateTime ReportDate { get; set; }

        [Column("ReportCountryCode")]
        [JsonProperty(PropertyName = "report_country_code")]
        public string ReportCountryCode { get; set; }

        /// <summary>
        /// This is the 0_17 band. For example, JSON key gender_female_age_0_17 fills
        /// GenderFemaleAge0_17, which PetaPoco writes to column GenderFemaleAge_0_17. The property
        /// name drops the underscore before the first age, so without the Column attribute PetaPoco
        /// would look for a column spelled like the property.
        /// </summary>
        [Column("GenderFemaleAge_0_17")]
        [JsonProperty(PropertyName = "gender_female_age_0_17")]
        public int GenderFemaleAge0_17 { get; set; }

        [Column("GenderMaleAge_0_17")]
        [JsonProperty(PropertyName = "gender_male_age_0_17")]
        public int GenderMaleAge0_17 { get; set; }

        [Column("GenderNeutralAge_0_17")]
        [JsonProperty(PropertyName = "gender_neutral_age_0_17")]
        public int GenderNeutralAge0_17 { get; set; }

        [Column("GenderUnknownAge_0_17")]
        [JsonProperty(PropertyName = "gender_unknown_age_0_17")]
        public int GenderUnknownAge0_17 { get; set; }

        /// <summary>
        /// This is the 18_22 band. The bounds in the band names follow one another without a gap in
        /// whole years: 17 to 18, 22 to 23, and so on up to 60_150.
        /// </summary>
        [Column("GenderFemaleAge_18_22")]
        [JsonProperty(PropertyName = "gender_female_age_18_22")]
        public int GenderFemaleAge18_22 { get; set; }

        [Column("GenderMaleAge_18_22")]
        [JsonProperty(PropertyName = "gender_male_age_18_22")]
        public int GenderMaleAge18_22 { get; set; }

        [Column("GenderNeutralAge_18_22")]
        [JsonProperty(PropertyName = "gender_neutral_age_18_22")]
        public int GenderNeutralAge18_22 { get; set; }

        [Column("GenderUnknownAge_18_22")]
        [JsonProperty(PropertyName = "gender_unknown_age_18_22")]
        public int GenderUnknownAge18_22 { get; set; }

        [Column("GenderFemaleAge_23_27")]
        [JsonProperty(PropertyName = "gender_female_age_23_27")]
        public int GenderFemaleAge23_27 { get; set; }

        [Column("GenderMaleAge_23_27")]
        [JsonProperty(PropertyName = "gender_male_age_23_27")]
        public int GenderMaleAge23_27 { get; set; }

        [Column("GenderNeutralAge_23_27")]
        [JsonProperty(PropertyName = "gender_neutral_age_23_27")]
        public int GenderNeutralAge23_27 { get; set; }

        [Column("GenderUnknownAge_23_27")]
        [JsonProperty(PropertyName = "gender_unknown_age_23_27")]
        public int GenderUnknownAge23_27 { get; set; }

        /// <summary>
        /// This is the 28_34 band, with the gender groups in the same order as in every band:
        /// female, male, neutral, unknown.
        /// </summary>
        [Column("GenderFemaleAge_28_34")]
        [JsonProperty(PropertyName = "gender_female_age_28_34")]
        public int GenderFemaleAge28_34 { get; set; }

        [Column("GenderMaleAge_28_34")]
        [JsonProperty(PropertyName = "gender_male_age_28_34")]
        public int GenderMaleAge28_34 { get; set; }

        [Column("GenderNeutralAge_28_34")]
        [JsonProperty(PropertyName = "gender_neutral_age_28_34")]
        public int GenderNeutralAge28_34 { get; set; }

        [Column("GenderUnknownAge_28_34")]
        [JsonProperty(PropertyName = "gender_unknown_age_28_34")]
        public int GenderUnknownAge28_34 { get; set; }

        [Column("GenderFemaleAge_35_44")]
        [JsonProperty(PropertyName = "gender_female_age_35_44")]
        public int GenderFemaleAge35_44 { get; set; }

        [Column("GenderMaleAge_35_44")]
        [JsonProperty(PropertyName = "gender_male_age_35_44")]
        public int GenderMaleAge35_44 { get; set; }

        [Column("GenderNeutralAge_35_44")]
        [JsonProperty(PropertyName = "gender_neutral_age_35_44")]
        public int GenderNeutralAge35_44 { get; set; }

        [Column("GenderUnknownAge_35_44")]
        [JsonProperty(PropertyName = "gender_unknown_age_35_44")]
        public int GenderUnknownAge35_44 { get; set; }

        [Column("GenderFemaleAge_45_59")]
        [JsonProperty(PropertyName = "gender_female_age_45_59")]
        public int GenderFemaleAge45_59 { get; set; }

        [Column("GenderMaleAge_45_59")]
        [JsonProperty(PropertyName = "gender_male_age_45_59")]
        public int GenderMaleAge45_59 { get; set; }

        [Column("GenderNeutralAge_45_59")]
        [JsonProperty(PropertyName = "gender_neutral_age_45_59")]
        public int GenderNeutralAge45_59 { get; set; }

        [Column("GenderUnknownAge_45_59")]
        [JsonProperty(PropertyName = "gender_unknown_age_45_59")]
        public int GenderUnknownAge45_59 { get; set; }

        /// <summary>
        /// The top band is named 60_150. As with the others, the class stores these counts as given
        /// and checks them against no total.
        /// </summary>
        [Column("GenderFemaleAge_60_150")]
        [JsonProperty(PropertyName = "gender_female_age_60_150")]
        public int GenderFemaleAge60_150 { get; set; }

        [Column("GenderMaleAge_60_150")]
        [JsonProperty(PropertyName = "gender_male_age_60_150")]
        public int GenderMaleAge60_150 { get; set; }

        [Column("GenderNeutralAge_60_150")]
        [JsonProperty(PropertyName = "gender_neutral_age_60_150")]
        public int GenderNeutralAge60_150 { get; set; }

        [Column("GenderUnknownAge_60_150")]
        [JsonProperty(PropertyName = "gender_unknown_age_60_150")]
        public int GenderUnknownAge60_150 { get; set; }

        /// <summary>
        /// The unknown age band uses the word unknown in place of bounds: key
        /// gender_female_age_unknown, property GenderFemaleAgeUnknown, column
        /// GenderFemaleAge_unknown.
        /// </summary>
        [Column("GenderFemaleAge_unknown")]
        [JsonProperty(PropertyName = "gender_female_age_unknown")]
        public int GenderFemaleAgeUnknown { get; set; }

        [Column("GenderMaleAge_unknown")]
        [JsonProperty(PropertyName = "gender_male_age_unknown")]
        public int GenderMaleAgeUnknown { get; set; }

        [Column("GenderNeutralAge_unknown")]
        [JsonProperty(PropertyName = "gender_neutral_age_unknown")]
        public int GenderNeutralAgeUnknown { get; set; }

        /// <summary>
        /// The last cell pairs the unknown gender group with the unknown age band and completes the
        /// 4 by 8 grid: property GenderUnknownAgeUnknown, column GenderUnknownAge_unknown.
        /// </summary>
        [Column("GenderUnknownAge_unknown")]
        [JsonProperty(PropertyName = "gender_unknown_age_unknown")]
        public int GenderUnknownAgeUnknown { get; set; }
    }
}
