/*
 * Maps one daily demographic streaming record for a track and country between report JSON and a
 * database table. Newtonsoft.Json fills each property from the snake_case key named in its
 * JsonProperty attribute, and PetaPoco's Column attributes bind the same properties to table
 * columns, so one object serves both reading the report and writing the row. The stream counts are
 * split by gender (female, male, unknown) across age bands, plus an unknown-age band. The class
 * implements IAggregatedStreamFormat from the shared contracts.
 */
using Newtonsoft.Json;
using PetaPoco;
using Sony.Norraro.Contracts.Abstractions;
using System;

namespace Sony.Norraro.AppleMusic.Data.Streams
{
    [TableName("tblAppleMusicSongStreamDemographics")]
    public class AppleMusicTrackDemographic : IAggregatedStreamFormat
    {
        /// <summary>
        /// No JsonProperty here, so Newtonsoft binds this only by property name, ignoring case. A
        /// report without such a key leaves it at 0.
        /// </summary>
        [Column]
        public int DistributerId { get; set; }

        [Column]
        [JsonProperty(PropertyName = "date")]
        public DateTime Date { get; set; }

        [Column]
        [JsonProperty(PropertyName = "country_code")]
        public string CountryCode { get; set; }

        [Column]
        [JsonProperty(PropertyName = "report_vendor_id")]
        public int ReportVendorId { get; set; }

        /// <summary>
        /// The column name is given because the property is ISRC in capitals while the column is
        /// Isrc; the other columns take their property names as written.
        /// </summary>
        [Column("Isrc")]
        [JsonProperty(PropertyName = "isrc")]
        public string ISRC { get; set; }

        [Column]
        [JsonProperty(PropertyName = "report_date")]
        public DateTime ReportDate { get; set; }

        /// <summary>
        /// Each count is a plain int. A missing JSON key leaves it at 0, while an explicit null for
        /// it makes Newtonsoft throw while deserializing.
        /// </summary>
        [Column]
        [JsonProperty(PropertyName = "streams_gender_female_age_0_17")]
        public int StreamsGenderFemaleAge0_17 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_male_age_0_17")]
        public int StreamsGenderMaleAge0_17 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_unknown_age_0_17")]
        public int StreamsGenderUnknownAge0_17 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_female_age_18_24")]
        public int StreamsGenderFemaleAge18_24 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_male_age_18_24")]
        public int StreamsGenderMaleAge18_24 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_unknown_age_18_24")]
        public int StreamsGenderUnknownAge18_24 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_female_age_25_34")]
        public int StreamsGenderFemaleAge25_34 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_male_age_25_34")]
        public int StreamsGenderMaleAge25_34 { get; set; }

        /// <summary>
        /// PetaPoco maps this to a column spelled exactly StreamsGenderUnknownAge_25_34, so
        /// renaming the property changes the column it reads and writes. The JSON key stays fixed
        /// by its attribute.
        /// </summary>
        [Column]
        [JsonProperty(PropertyName = "streams_gender_unknown_age_25_34")]
        public int StreamsGenderUnknownAge_25_34 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_female_age_35_44")]
        public int StreamsGenderFemaleAge35_44 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_male_age_35_44")]
        public int StreamsGenderMaleAge35_44 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_unknown_age_35_44")]
        public int StreamsGenderUnknownAge35_44 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_female_age_45_54")]
        public int StreamsGenderFemaleAge45_54 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_male_age_45_54")]
        public int StreamsGenderMaleAge45_54 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_unknown_age_45_54")]
        public int StreamsGenderUnknownAge45_54 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_female_age_55_64")]
        public int StreamsGenderFemaleAge55_64 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_male_age_55_64")]
        public int StreamsGenderMaleAge55_64 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_unknown_age_55_64")]
        public int StreamsGenderUnknownAge55_64 { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_female_age_60_plus")]
        public int StreamsGenderFemaleAge60_plus { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_male_age_60_plus")]
        public int StreamsGenderMaleAge60_plus { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_unknown_age_60_plus")]
        public int StreamsGenderUnknownAge60_plus { get; set; }

        /// <summary>
        /// The last three counts cover streams of unknown age, split by the same three gender
        /// values used above.
        /// </summary>
        [Column]
        [JsonProperty(PropertyName = "streams_gender_female_age_unknown")]
        public int StreamsGenderFemaleAgeUnknown { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_male_age_unknown")]
        public int StreamsGenderMaleAgeUnknown { get; set; }

        [Column]
        [JsonProperty(PropertyName = "streams_gender_unknown_age_unknown")]
        public int StreamsGenderUnknownAgeUnknown { get; set; }
    }
}
