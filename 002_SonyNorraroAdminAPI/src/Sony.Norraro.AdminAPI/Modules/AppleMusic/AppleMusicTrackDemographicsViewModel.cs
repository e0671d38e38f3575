using Newtonsoft.Json;
using Sony.Norraro.Utility.Serialization;
using System;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
    public class AppleMusicTrackDemographicsViewModel
    {
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime Date { get; set; }
        public string CountryCode { get; set; }
        /// <summary>
        /// ISRC is in capitals here but Isrc in the other two models, so any code that matches
        /// these by name must use each spelling as written.
        /// </summary>
        public string ISRC { get; set; }
        /// <summary>
        /// ReportDate has no converter attribute, so unlike Date it is handled by the serializer's
        /// default DateTime settings.
        /// </summary>
        public DateTime ReportDate { get; set; }
        /// <summary>
        /// These counters are Int32, unlike the Int64 counters of the other two models, so a count
        /// above 2,147,483,647 cannot be held here. A missing value stays 0.
        /// </summary>
        public Int32 StreamsGenderFemaleAge0_17 { get; set; }
        public Int32 StreamsGenderMaleAge0_17 { get; set; }
        public Int32 StreamsGenderUnknownAge0_17 { get; set; }
        public Int32 StreamsGenderFemaleAge18_24 { get; set; }
        public Int32 StreamsGenderMaleAge18_24 { get; set; }
        public Int32 StreamsGenderUnknownAge18_24 { get; set; }
        public Int32 StreamsGenderFemaleAge25_34 { get; set; }
        public Int32 StreamsGenderMaleAge25_34 { get; set; }
        public Int32 StreamsGenderUnknownAge_25_34 { get; set; }
        public Int32 StreamsGenderFemaleAge35_44 { get; set; }
        public Int32 StreamsGenderMaleAge35_44 { get; set; }
        public Int32 StreamsGenderUnknownAge35_44 { get; set; }
        public Int32 StreamsGenderFemaleAge45_54 { get; set; }
        public Int32 StreamsGenderMaleAge45_54 { get; set; }
        public Int32 StreamsGenderUnknownAge45_54 { get; set; }
        public Int32 StreamsGenderFemaleAge55_64 { get; set; }
        public Int32 StreamsGenderMaleAge55_64 { get; set; }
        public Int32 StreamsGenderUnknownAge55_64 { get; set; }
        public Int32 StreamsGenderFemaleAge60_plus { get; set; }
        public Int32 StreamsGenderMaleAge60_plus { get; set; }
        public Int32 StreamsGenderUnknownAge60_plus { get; set; }
        /// <summary>
        /// The AgeUnknown trio closes the grid. Every band above and this one has female, male and
        /// unknown-gender entries, 24 counters in all.
        /// </summary>
        public Int32 StreamsGenderFemaleAgeUnknown { get; set; }
        public Int32 StreamsGenderMaleAgeUnknown { get; set; }
        public Int32 StreamsGenderUnknownAgeUnknown { get; set; }
    }
}
