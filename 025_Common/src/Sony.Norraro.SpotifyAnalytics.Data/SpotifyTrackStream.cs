/*
 * Holds one row of stream counts for a track (keyed by ISRC) on a date and in a country, split by
 * device type, operating system, play mode and source. Each property carries two mappings: a
 * PetaPoco Column name for the tblSpotifyTrackStreams table and a Newtonsoft JsonProperty name in
 * snake_case. Because of this, the same instance can be filled from JSON and then saved or loaded
 * through PetaPoco with no separate mapping class. Dates are NodaTime LocalDate values, which hold
 * a calendar date with no time of day or time zone.
 */
using Newtonsoft.Json;
using NodaTime;
using PetaPoco;
using Sony.Norraro.Contracts.Abstractions;

namespace Sony.Norraro.SpotifyAnalytics.Data
{
	[TableName("tblSpotifyTrackStreams")]
	public class SpotifyTrackStream : IAggregatedStreamFormat
	{
		#region Properties

		/// <summary>
		/// This is the only property without a JsonProperty name, so Newtonsoft matches it only by
		/// the property name itself, which Newtonsoft compares case-insensitively by default.
		/// </summary>
		[Column("DistributerId")] public int DistributerId { get; set; }
		/// <summary>
		/// Reading a LocalDate from a JSON string depends on NodaTime converters being registered
		/// in the serializer settings, because Newtonsoft has no built-in conversion for this type.
		/// </summary>
		[Column("Date")][JsonProperty("date")] public LocalDate date { get; set; }
		[Column("CountryCode")][JsonProperty("country_code")] public string country_code { get; set; }					
		/// <summary>
		/// This is kept separately from country_code and maps to its own ReportCountryCode column,
		/// so the two values may differ on the same row.
		/// </summary>
		[Column("ReportCountryCode")][JsonProperty("report_country_code")] public string report_country_code { get; set; }
		[Column("Isrc")][JsonProperty("isrc")] public string isrc { get; set; }
		/// <summary>
		/// This is a second LocalDate, separate from date, and maps to its own ReportDate column.
		/// </summary>
		[Column("ReportDate")][JsonProperty("report_date")] public LocalDate report_date { get; set; }
		/// <summary>
		/// The device-type counters, from here through device_type_other, are plain ints with no
		/// nullability, so a key missing from the JSON leaves the counter at 0.
		/// </summary>
		[Column("DeviceTypePersonalComputer")][JsonProperty("device_type_personal_computer")] public int device_type_personal_computer { get; set; }
		[Column("DeviceTypeCellPhone")][JsonProperty("device_type_cell_phone")] public int device_type_cell_phone { get; set; }
		[Column("DeviceTypeTablet")][JsonProperty("device_type_tablet")] public int device_type_tablet { get; set; }
		[Column("DeviceTypeGamingConsole")][JsonProperty("device_type_gaming_console")] public int device_type_gaming_console { get; set; }
		[Column("DeviceTypeSmartTvDevice")][JsonProperty("device_type_smart_tv_device")] public int device_type_smart_tv_device { get; set; }
		[Column("DeviceTypeConnectedAudioDevice")][JsonProperty("device_type_connected_audio_device")] public int device_type_connected_audio_device { get; set; }
		[Column("DeviceTypeBuiltinCarApplication")][JsonProperty("device_type_builtin_car_application")] public int device_type_builtin_car_application { get; set; }
		[Column("DeviceTypeOther")][JsonProperty("device_type_other")] public int device_type_other { get; set; }
		/// <summary>
		/// The operating-system counters run from here through device_os_windows and list eight
		/// separate buckets.
		/// </summary>
		[Column("DeviceOsAndroid")][JsonProperty("device_os_android")] public int device_os_android { get; set; }
		[Column("DeviceOsBlackberry")][JsonProperty("device_os_blackberry")] public int device_os_blackberry { get; set; }
		[Column("DeviceOsBrowser")][JsonProperty("device_os_browser")] public int device_os_browser { get; set; }
		[Column("DeviceOsIos")][JsonProperty("device_os_ios")] public int device_os_ios { get; set; }
		[Column("DeviceOsLinux")][JsonProperty("device_os_linux")] public int device_os_linux { get; set; }
		[Column("DeviceOsMac")][JsonProperty("device_os_mac")] public int device_os_mac { get; set; }
		[Column("DeviceOsOther")][JsonProperty("device_os_other")] public int device_os_other { get; set; }
		[Column("DeviceOsWindows")][JsonProperty("device_os_windows")] public int device_os_windows { get; set; }
		/// <summary>
		/// Repeat and shuffle play counts are stored next to the source counters but are separate
		/// columns.
		/// </summary>
		[Column("RepeatPlay")][JsonProperty("repeat_play")] public int repeat_play { get; set; }
		[Column("ShufflePlay")][JsonProperty("shuffle_play")] public int shuffle_play { get; set; }
		[Column("SourceAlbum")][JsonProperty("source_album")] public int source_album { get; set; }
		[Column("SourceArtist")][JsonProperty("source_artist")] public int source_artist { get; set; }
		[Column("SourceChart")][JsonProperty("source_chart")] public int source_chart { get; set; }
		[Column("SourceCollection")][JsonProperty("source_collection")] public int source_collection { get; set; }
		[Column("SourceOther")][JsonProperty("source_other")] public int source_other { get; set; }
		[Column("SourceOthersPlaylist")][JsonProperty("source_others_playlist")] public int source_others_playlist { get; set; }
		[Column("SourceRadio")][JsonProperty("source_radio")] public int source_radio { get; set; }
		[Column("SourceSearch")][JsonProperty("source_search")] public int source_search { get; set; }
		/// <summary>
		/// The overall stream count sits in its own column, and nothing in this class derives it
		/// from the breakdown counters above.
		/// </summary>
		[Column("Streams")][JsonProperty("streams")] public int streams { get; set; }

		#endregion Properties
	}
}
