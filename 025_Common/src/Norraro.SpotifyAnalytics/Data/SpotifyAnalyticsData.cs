/*
 * Defines the row shapes for aggregated stream reports, each usable both for Newtonsoft JSON
 * reading (snake_case keys via JsonProperty) and for PetaPoco database mapping (Column and
 * TableName). Three classes implement IAggregatedStreamFormat: a per-track summary, a per-playlist
 * stream row and a per-playlist listener row. A fourth class records per country, date and
 * distributer processing timestamps. DistributerId has a Column attribute but no JsonProperty on
 * every class, so JSON input can bind it only through Newtonsoft's default name matching.
 */
using Newtonsoft.Json;
using NodaTime;
using PetaPoco;
using Sony.Norraro.Contracts.Abstractions;
using System;

namespace Sony.Norraro.SpotifyAnalytics.Data
{
    /// <summary>
    /// Per-track aggregate in which property names are snake_case but most Column attributes give
    /// PascalCase database names. Dates use NodaTime LocalDate, whereas the playlist classes use
    /// DateTime. There are eight device-type counters, eight device-OS counters, two play-mode
    /// counters, eight source counters and a stream total.
    /// </summary>
    public class SpotifyTrackAggregatedStreamSummary : IAggregatedStreamFormat
    {
        [Column("DistributerId")]
        public int DistributerId { get; set; }
        /// <summary>
        /// Newtonsoft reads LocalDate only when NodaTime-aware converters are registered on the
        /// serializer settings; with plain settings these two date properties will not bind from
        /// JSON text.
        /// </summary>
        [Column("Date")]
        [JsonProperty("date")]
        public LocalDate date { get; set; }
        [Column("CountryCode")]
        [JsonProperty("country_code")]
        public string country_code { get; set; }
        [Column("ReportCountryCode")]
        [JsonProperty("report_country_code")]
        public string report_country_code { get; set; }
        [Column("ReportDate")]
        [JsonProperty("report_date")]
        public LocalDate report_date { get; set; }
        /// <summary>
        /// Device-type counters: PersonalComputer, CellPhone, Tablet, GamingConsole, SmartTvDevice,
        /// ConnectedAudioDevice, BuiltinCarApplication and Other. Each has its own column, and
        /// nothing here checks that they add up to streams.
        /// </summary>
        [Column("DeviceTypePersonalComputer")]
        [JsonProperty("device_type_personal_computer")]
        public int device_type_personal_computer { get; set; }
        [Column("DeviceTypeCellPhone")]
        [JsonProperty("device_type_cell_phone")]
        public int device_type_cell_phone { get; set; }
        [Column("DeviceTypeTablet")]
        [JsonProperty("device_type_tablet")]
        public int device_type_tablet { get; set; }
        [Column("DeviceTypeGamingConsole")]
        [JsonProperty("device_type_gaming_console")]
        public int device_type_gaming_console { get; set; }
        [Column("DeviceTypeSmartTvDevice")]
        [JsonProperty("device_type_smart_tv_device")]
        public int device_type_smart_tv_device { get; set; }
        [Column("DeviceTypeConnectedAudioDevice")]
        [JsonProperty("device_type_connected_audio_device")]
        public int device_type_connected_audio_device { get; set; }
        [Column("DeviceTypeBuiltinCarApplication")]
        [JsonProperty("device_type_builtin_car_application")]
        public int device_type_builtin_car_application { get; set; }
        [Column("DeviceTypeOther")]
        [JsonProperty("device_type_other")]
        public int device_type_other { get; set; }
        /// <summary>
        /// Operating-system counters: Android, Blackberry, Browser, Ios, Linux, Mac, Other and
        /// Windows. They form a separate breakdown from the device types above.
        /// </summary>
        [Column("DeviceOsAndroid")]
        [JsonProperty("device_os_android")]
        public int device_os_android { get; set; }
        [Column("DeviceOsBlackberry")]
        [JsonProperty("device_os_blackberry")]
        public int device_os_blackberry { get; set; }
        [Column("DeviceOsBrowser")]
        [JsonProperty("device_os_browser")]
        public int device_os_browser { get; set; }
        [Column("DeviceOsIos")]
        [JsonProperty("device_os_ios")]
        public int device_os_ios { get; set; }
        [Column("DeviceOsLinux")]
        [JsonProperty("device_os_linux")]
        public int device_os_linux { get; set; }
        [Column("DeviceOsMac")]
        [JsonProperty("device_os_mac")]
        public int device_os_mac { get; set; }
        [Column("DeviceOsOther")]
        [JsonProperty("device_os_other")]
        public int device_os_other { get; set; }
        [Column("DeviceOsWindows")]
        [JsonProperty("device_os_windows")]
        public int device_os_windows { get; set; }
        /// <summary>
        /// Repeat and shuffle counts are stored independently of each other and of the device and
        /// source breakdowns.
        /// </summary>
        [Column("RepeatPlay")]
        [JsonProperty("repeat_play")]
        public int repeat_play { get; set; }
        [Column("ShufflePlay")]
        [JsonProperty("shuffle_play")]
        public int shuffle_play { get; set; }
        /// <summary>
        /// Source counters come in eight buckets, from source_album down to source_search, each
        /// mapped to a PascalCase column.
        /// </summary>
        [Column("SourceAlbum")]
        [JsonProperty("source_album")]
        public int source_album { get; set; }
        [Column("SourceArtist")]
        [JsonProperty("source_artist")]
        public int source_artist { get; set; }
        [Column("SourceChart")]
        [JsonProperty("source_chart")]
        public int source_chart { get; set; }
        [Column("SourceCollection")]
        [JsonProperty("source_collection")]
        public int source_collection { get; set; }
        [Column("SourceOther")]
        [JsonProperty("source_other")]
        public int source_other { get; set; }
        [Column("SourceOthersPlaylist")]
        [JsonProperty("source_others_playlist")]
        public int source_others_playlist { get; set; }
        [Column("SourceRadio")]
        [JsonProperty("source_radio")]
        public int source_radio { get; set; }
        [Column("SourceSearch")]
        [JsonProperty("source_search")]
        public int source_search { get; set; }
        [Column("Streams")]
        [JsonProperty("streams")]
        public int streams { get; set; }

        /// <summary>
        /// These listener counts have JsonProperty names but no Column attribute. The class has no
        /// ExplicitColumns, so PetaPoco maps them by property name (for example column
        /// free_listeners) rather than by a PascalCase column name.
        /// </summary>
        [JsonProperty("free_listeners")]
        public int free_listeners { get; set; }
        [JsonProperty("paid_listeners")]
        public int paid_listeners { get; set; }
        [JsonProperty("listeners")]
        public int listeners { get; set; }

        /// <summary>
        /// The playlist-scoped listener counts follow the same rule: they are JSON-bound and fall
        /// back to PetaPoco's mapping by property name.
        /// </summary>
        [JsonProperty("free_listeners_source_others_playlist")]
        public int free_listeners_source_others_playlist { get; set; }
        [JsonProperty("paid_listeners_source_others_playlist")]
        public int paid_listeners_source_others_playlist { get; set; }
        [JsonProperty("listeners_source_others_playlist")]
        public int listeners_source_others_playlist { get; set; }
    }

    /// <summary>
    /// Processing record with no Column attributes, so PetaPoco matches every column by its exact
    /// property name. It uses DateTime rather than LocalDate for Date.
    /// </summary>
    [TableName("tblSpotifyAnalyticsDatePlaylistProcessed")]
    public class SpotifyAnalyticsPlaylistProcessedDate
    {
		public string CountryCode { get; set; }
		public DateTime Date { get; set; }
		public int DistributerId { get; set; }
		/// <summary>
		/// Both timestamps are nullable, so a row can exist with either one unset.
		/// </summary>
		public DateTime? AggregatedTimestamp { get; set; }
		public DateTime? CategoryStreamsSummary { get; set; }
	}

    /// <summary>
    /// Per-playlist stream row. Compared with the track summary, it has PascalCase properties,
    /// DateTime dates, free/paid splits for both listeners and streams, and no source counters.
    /// </summary>
    [TableName("tblSpotifyPlaylistStream")]
    public class SpotifyPlaylistAggregatedStreamV2 : IAggregatedStreamFormat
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
        /// <summary>
        /// The column name here begins with a lowercase letter ("playlistUri"), while the listener
        /// table uses "PlaylistUri". Any rename must match each table separately.
        /// </summary>
        [Column("playlistUri")]
        [JsonProperty("playlist_uri")]
        public string PlaylistUri { get; set; }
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
        /// <summary>
        /// FreeListeners, PaidListeners and Listeners are separate columns, and nothing in this
        /// class derives or checks one from the others.
        /// </summary>
        [Column("FreeListeners")]
        [JsonProperty("free_listeners")]
        public int FreeListeners { get; set; }
        [Column("PaidListeners")]
        [JsonProperty("paid_listeners")]
        public int PaidListeners { get; set; }
        [Column("Listeners")]
        [JsonProperty("listeners")]
        public int Listeners { get; set; }
        [Column("RepeatPlay")]
        [JsonProperty("repeat_play")]
        public int RepeatPlay { get; set; }
        [Column("ShufflePlay")]
        [JsonProperty("shuffle_play")]
        public int ShufflePlay { get; set; }
        /// <summary>
        /// Likewise, Streams is stored as given and is not computed from FreeStreams plus
        /// PaidStreams.
        /// </summary>
        [Column("FreeStreams")]
        [JsonProperty("free_streams")]
        public int FreeStreams { get; set; }
        [Column("PaidStreams")]
        [JsonProperty("paid_streams")]
        public int PaidStreams { get; set; }
        [Column("Streams")]
        [JsonProperty("streams")]
        public int Streams { get; set; }
        /// <summary>
        /// There is no JsonProperty here, so the distributer id binds from JSON only if the input
        /// happens to carry a key named like the property.
        /// </summary>
        [Column("DistributerId")]
        public int DistributerId { get; set; }
    }
    
    /// <summary>
    /// Listener-only row per playlist, date and country, stored in its own table apart from the
    /// stream rows.
    /// </summary>
    [TableName("tblSpotifyPlaylistListener")]
    public class SpotifyPlaylistListenerSummary : IAggregatedStreamFormat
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
        /// <summary>
        /// The JSON key is "Playlist_uri" with a capital P. Newtonsoft falls back to
        /// case-insensitive matching, so input keyed "playlist_uri" still binds here.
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
