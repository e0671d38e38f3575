/*
 * One country's stream breakdown for a track identified by ISRC, split by device type, device OS,
 * play mode and source, with the total in Streams.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.Spotify.Analytics
{
    public class SpotifyAnalyticsTrackStreamItemViewModel
    {
        public string CountryCode { get; set; }
        public string Isrc { get; set; }
        /// <summary>
        /// Device type counts run through eight categories ending in DeviceTypeOther; nothing here
        /// makes them add up to Streams.
        /// </summary>
        public int DeviceTypePersonalComputer { get; set; }
        public int DeviceTypeCellPhone { get; set; }
        public int DeviceTypeTablet { get; set; }
        public int DeviceTypeGamingConsole { get; set; }
        public int DeviceTypeSmartTvDevice { get; set; }
        public int DeviceTypeConnectedAudioDevice { get; set; }
        public int DeviceTypeBuiltinCarApplication { get; set; }
        public int DeviceTypeOther { get; set; }
        public int DeviceOsAndroid { get; set; }
        public int DeviceOsBlackberry { get; set; }
        public int DeviceOsBrowser { get; set; }
        public int DeviceOsIos { get; set; }
        public int DeviceOsLinux { get; set; }
        public int DeviceOsMac { get; set; }
        public int DeviceOsOther { get; set; }
        public int DeviceOsWindows { get; set; }
        /// <summary>
        /// RepeatPlay and ShufflePlay are standalone counts outside the device and source groups.
        /// </summary>
        public int RepeatPlay { get; set; }
        public int ShufflePlay { get; set; }
        /// <summary>
        /// Source counts cover album, artist, chart, collection, others' playlists, radio, search
        /// and other; all fields are int, so totals above int.MaxValue cannot be held.
        /// </summary>
        public int SourceAlbum { get; set; }
        public int SourceArtist { get; set; }
        public int SourceChart { get; set; }
        public int SourceCollection { get; set; }
        public int SourceOther { get; set; }
        public int SourceOthersPlaylist { get; set; }
        public int SourceRadio { get; set; }
        public int SourceSearch { get; set; }
        public int Streams { get; set; }
    }
}
