/*
 * Statistic values carry a full Timestamp and expose it again as Date, which Json.NET writes as
 * year-month-day only.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Sony.Norraro.Contracts.ViewModels
{
    public class DateFiltering
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    public class StatisticValue
    {
        /// <summary>
        /// Has no setter, so Json.NET writes it but never fills it; deserialization sets Timestamp
        /// instead.
        /// </summary>
        [JsonConverter(typeof(OnlyDateConverter))]
        public DateTime Date { get { return Timestamp; } }

        public DateTime Timestamp { get; set; }
    }

    public class OnlyDateConverter : IsoDateTimeConverter
    {
        public OnlyDateConverter()
        {
            DateTimeFormat = "yyyy-MM-dd";
        }
    }
}
