/*
 * Describes one aggregated stream row for a track, identified by ISRC, on a playlist for a date
 * and country code, together with a report date and report country code. Each property carries two
 * mappings: PetaPoco's Column names the column in the playlist track stream table, and Json.NET's
 * JsonProperty names the snake_case JSON key. The same object can therefore carry a record between
 * JSON and the table. The counts cover device types, device operating systems, repeat play and
 * shuffle play, alongside a Streams total.
 */
using Jil;
using Sony.Norraro.Contracts.Abstractions;
using System;
using Newtonsoft.Json;
using PetaPoco;
namespace Sony.Norraro.SpotifyAnalytics.Data
{[TableName("tblSpotifyPlaylistTrackStream")]
    public class SpotifyPlaylistTrackAggregatedStream : IAggregatedStreamFormat
    {



        /// <summary>
        /// ReportDate and ReportCountryCode are stored as columns separate from Date and
        /// CountryCode, and the class does not relate the two pairs.
        /// </summary>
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

        [Column("PlaylistUri")]
        [JsonProperty("playlist_uri")]
        public string PlaylistUri { get; set; }

        [Column("Isrc")]
        [JsonProperty("isrc")]
        public string Isrc { get; set; }

        /// <summary>
        /// Device-type counts, each an int column. When Json.NET deserializes a record that lacks
        /// one of these keys, the property keeps its default of 0.
        /// </summary>
        [Column("DeviceTypePersonalComputer")]
        [JsonProperty("device_type_personal_computer")]
        public int DeviceTypePersonalComputer { get; set; }

        [Column("DeviceTypeCellPhone")]
        [JsonProperty("device_type_cell_phone")]
        public int DeviceTypeCellPhone { get; set; }

        [Column("DeviceTypeTablet")]
        [JsonProperty("device_type_tablet")]
        public int DeviceTypeTablet { get; set; }

        [Column("DeviceTypeGamingConsole")]
        [JsonProperty("device_type_gaming_console")]
        public int DeviceTypeGamingConsole { get; set; }

        [Column("DeviceTypeSmartTvDevice")]
        [JsonProperty("device_type_smart_tv_device")]
        public int DeviceTypeSmartTvDevice { get; set; }

        [Column("DeviceTypeConnectedAudioDevice")]
        [JsonProperty("device_type_connected_audio_device")]
        public int DeviceTypeConnectedAudioDevice { get; set; }

        [Column("DeviceTypeBuiltinCarApplication")]
        [JsonProperty("device_type_builtin_car_application")]
        public int DeviceTypeBuiltinCarApplication { get; set; }

        [Column("DeviceTypeOther")]
        [JsonProperty("device_type_other")]
        public int DeviceTypeOther { get; set; }

        /// <summary>
        /// Operating-system counts follow the same pattern: one column and one JSON key each.
        /// </summary>
        [Column("DeviceOsAndroid")]
        [JsonProperty("device_os_android")]
        public int DeviceOsAndroid { get; set; }

        [Column("DeviceOsBlackberry")]
        [JsonProperty("device_os_blackberry")]
        public int DeviceOsBlackberry { get; set; }

        [Column("DeviceOsBrowser")]
        [JsonProperty("device_os_browser")]
        public int DeviceOsBrowser { get; set; }

        [Column("DeviceOsIos")]
        [JsonProperty("device_os_ios")]
        public int DeviceOsIos { get; set; }

        [Column("DeviceOsLinux")]
        [JsonProperty("device_os_linux")]
        public int DeviceOsLinux { get; set; }

        [Column("DeviceOsMac")]
        [JsonProperty("device_os_mac")]
        public int DeviceOsMac { get; set; }

        [Column("DeviceOsOther")]
        [JsonProperty("device_os_other")]
        public int DeviceOsOther { get; set; }

        [Column("DeviceOsWindows")]
        [JsonProperty("device_os_windows")]
        public int DeviceOsWindows { get; set; }

        [Column("RepeatPlay")]
        [JsonProperty("repeat_play")]
        public int RepeatPlay { get; set; }

        [Column("ShufflePlay")]
        [JsonProperty("shuffle_play")]
        public int ShufflePlay { get; set; }

        [Column("Streams")]
        [JsonProperty("streams")]
        public int Streams { get; set; }


        /// <summary>
        /// DistributerId has only a Column attribute, so Json.NET matches it by its property name
        /// rather than by a snake_case key; a JSON record that has only distributer_id leaves it at
        /// 0.
        /// </summary>
        [Column("DistributerId")]
        public int DistributerId { get; set; }
    }
}
