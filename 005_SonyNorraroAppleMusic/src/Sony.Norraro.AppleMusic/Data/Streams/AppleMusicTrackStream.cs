/*
 * Describes one row of per-track stream counts with no container identity, loaded from JSON via
 * Newtonsoft.Json and stored in tblAppleMusicSongStreams through PetaPoco. Unlike the two
 * container row types, it carries the container subtype as twelve numbered counters instead of a
 * ContainerSubType string. Each property keeps two names: a snake_case JSON key from JsonProperty,
 * and a database column named after the property, because ExplicitColumns maps only Column-marked
 * members. Like the others it implements IAggregatedStreamFormat.
 */
using Newtonsoft.Json;
using PetaPoco;
using Sony.Norraro.Contracts.Abstractions;

using System;

namespace Sony.Norraro.AppleMusic.Data.Streams
{
    /// <summary>
    /// These objects are the data that we pull out of apple music to fill tables.
    /// </summary>
    [TableName("tblAppleMusicSongStreams")]
    [ExplicitColumns]
    public class AppleMusicTrackStream : IAggregatedStreamFormat
    {
        /// <summary>
        /// Only column without a JsonProperty; Newtonsoft binds it solely by its own name, so when
        /// absent from the JSON it remains 0.
        /// </summary>
        [Column]
        public int DistributerId { get; set; }

        [JsonProperty("date")]
        [Column]
        public DateTime Date { get; set; }
        [JsonProperty("country_code")]
        [Column]
        public string CountryCode { get; set; }
        /// <summary>
        /// Stored as a string, whereas AppleMusicAnalyticsAggregatedDate keeps VendorId as an int.
        /// </summary>
        [JsonProperty("report_vendor_id")]
        [Column]
        public string ReportVendorId { get; set; }
        /// <summary>
        /// Only row-identifying text besides country and vendor, since this type has no container
        /// id or name.
        /// </summary>
        [JsonProperty("isrc")]
        [Column]
        public string Isrc { get; set; }
        /// <summary>
        /// Non-nullable; if report_date is missing the value is DateTime.MinValue, not null.
        /// </summary>
        [JsonProperty("report_date")]
        [Column]
        public DateTime ReportDate { get; set; }
        [JsonProperty("action_type_1")]
        [Column]
        public long ActionType1 { get; set; }
        /// <summary>
        /// Subtype counters are numbered 0 to 11 and declared in text order, so 10 and 11 sit after
        /// 1; since JSON binding is by name, this order has no effect on reading.
        /// </summary>
        [JsonProperty("container_subtype_0")]
        [Column]
        public long ContainerSubtype0 { get; set; }
        [JsonProperty("container_subtype_1")]
        [Column]
        public long ContainerSubtype1 { get; set; }
        [JsonProperty("container_subtype_10")]
        [Column]
        public long ContainerSubtype10 { get; set; }
        [JsonProperty("container_subtype_11")]
        [Column]
        public long ContainerSubtype11 { get; set; }
        [JsonProperty("container_subtype_2")]
        [Column]
        public long ContainerSubtype2 { get; set; }
        [JsonProperty("container_subtype_3")]
        [Column]
        public long ContainerSubtype3 { get; set; }
        [JsonProperty("container_subtype_4")]
        [Column]
        public long ContainerSubtype4 { get; set; }
        [JsonProperty("container_subtype_5")]
        [Column]
        public long ContainerSubtype5 { get; set; }
        [JsonProperty("container_subtype_6")]
        [Column]
        public long ContainerSubtype6 { get; set; }
        [JsonProperty("container_subtype_7")]
        [Column]
        public long ContainerSubtype7 { get; set; }
        [JsonProperty("container_subtype_8")]
        [Column]
        public long ContainerSubtype8 { get; set; }
        [JsonProperty("container_subtype_9")]
        [Column]
        public long ContainerSubtype9 { get; set; }
        /// <summary>
        /// The container type, device, end reason, offline and source counters from here down
        /// mirror the two container row types field for field.
        /// </summary>
        [JsonProperty("container_type_0")]
        [Column]
        public long ContainerType0 { get; set; }
        [JsonProperty("container_type_1")]
        [Column]
        public long ContainerType1 { get; set; }

        [JsonProperty("container_type_2")]
        [Column]
        public long ContainerType2 { get; set; }
        [JsonProperty("container_type_3")]
        [Column]
        public long ContainerType3 { get; set; }
        [JsonProperty("container_type_4")]
        [Column]
        public long ContainerType4 { get; set; }
        [JsonProperty("device_os_0")]
        [Column]
        public long DeviceOs0 { get; set; }
        [JsonProperty("device_os_1")]
        [Column]
        public long DeviceOs1 { get; set; }
        [JsonProperty("device_os_2")]
        [Column]
        public long DeviceOs2 { get; set; }
        [JsonProperty("device_os_3")]
        [Column]
        public long DeviceOs3 { get; set; }
        [JsonProperty("device_os_4")]
        [Column]
        public long DeviceOs4 { get; set; }
        [JsonProperty("device_os_5")]
        [Column]
        public long DeviceOs5 { get; set; }
        [JsonProperty("device_os_6")]
        [Column]
        public long DeviceOs6 { get; set; }
        [JsonProperty("device_type_0")]
        [Column]
        public long DeviceType0 { get; set; }
        [JsonProperty("device_type_1")]
        [Column]
        public long DeviceType1 { get; set; }
        [JsonProperty("device_type_2")]
        [Column]
        public long DeviceType2 { get; set; }
        [JsonProperty("end_reason_0")]
        [Column]
        public long EndReason0 { get; set; }
        [JsonProperty("end_reason_1")]
        [Column]
        public long EndReason1 { get; set; }
        [JsonProperty("end_reason_2")]
        [Column]
        public long EndReason2 { get; set; }
        [JsonProperty("offline_0")]
        [Column]
        public long Offline0 { get; set; }
        [JsonProperty("offline_1")]
        [Column]
        public long Offline1 { get; set; }
        /// <summary>
        /// A long left at 0 when its key is absent, so a gap in the source data reads the same as a
        /// real zero.
        /// </summary>
        [JsonProperty("source_0")]
        [Column]
        public long Source0 { get; set; }
        [JsonProperty("source_1")]
        [Column]
        public long Source1 { get; set; }
        [JsonProperty("source_2")]
        [Column]
        public long Source2 { get; set; }
        [JsonProperty("source_3")]
        [Column]
        public long Source3 { get; set; }
        [JsonProperty("source_4")]
        [Column]
        public long Source4 { get; set; }
        /// <summary>
        /// Row total, a long like every counter, which leaves headroom beyond int range for large
        /// sums.
        /// </summary>
        [JsonProperty("streams")]
        [Column]
        public long Streams { get; set; }
    }
}
