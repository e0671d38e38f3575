/*
 * Holds one row of per-container streaming figures for a track, keyed by Date, CountryCode, Isrc
 * and the container's id, name and subtype strings, followed by 64-bit counters. It has no
 * behaviour of its own. Newtonsoft.Json reads or writes it property by property, and only Date
 * goes through DateNoTimeConverter.
 */
using Newtonsoft.Json;
using Sony.Norraro.Utility.Serialization;
using System;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
    public class AppleMusicTrackContainerStreamViewModel
    {
        /// <summary>
        /// Only Date carries this converter. If the JSON has no Date value, the property keeps
        /// DateTime.MinValue.
        /// </summary>
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime Date { get; set; }
        public string CountryCode { get; set; }
        public string Isrc { get; set; }
        public string ContainerId { get; set; }
        public string ContainerName { get; set; }
        /// <summary>
        /// ContainerSubType is a single string here, while AppleMusicTrackStreamViewModel splits
        /// subtypes into twelve numbered counters instead.
        /// </summary>
        public string ContainerSubType { get; set; }
        /// <summary>
        /// Every counter from here down is Int64, so it can hold values above Int32's
        /// 2,147,483,647. A counter missing from the JSON stays 0.
        /// </summary>
        public Int64 ActionType1 { get; set; }
        public Int64 ContainerType0 { get; set; }
        public Int64 ContainerType1 { get; set; }
        public Int64 ContainerType2 { get; set; }
        public Int64 ContainerType3 { get; set; }
        public Int64 ContainerType4 { get; set; }
        public Int64 DeviceOs0 { get; set; }
        public Int64 DeviceOs1 { get; set; }
        public Int64 DeviceOs2 { get; set; }
        public Int64 DeviceOs3 { get; set; }
        public Int64 DeviceOs4 { get; set; }
        public Int64 DeviceOs5 { get; set; }
        public Int64 DeviceOs6 { get; set; }
        public Int64 DeviceType0 { get; set; }
        public Int64 DeviceType1 { get; set; }
        public Int64 DeviceType2 { get; set; }
        public Int64 EndReason0 { get; set; }
        public Int64 EndReason1 { get; set; }
        public Int64 EndReason2 { get; set; }
        public Int64 Offline0 { get; set; }
        public Int64 Offline1 { get; set; }
        public Int64 Source0 { get; set; }
        public Int64 Source1 { get; set; }
        public Int64 Source2 { get; set; }
        public Int64 Source3 { get; set; }
        public Int64 Source4 { get; set; }
        public Int64 Streams { get; set; }
    }
}
