/*
 * PetaPoco row type for the playlist stream info table: an account, playlist URI, market and date,
 * with a total stream count, stream counts by device class and by operating system, and a
 * unique-user count.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.SpotifyAnalytics.Data
{
    [TableName("tblSpotifyAnalyticsAccountPlaylistStreamInfo")]
    public class PlaylistStreamDataSummary
    {
        /// <summary>
        /// No Column attributes are used, so each property name is the column name PetaPoco reads
        /// and writes.
        /// </summary>
        public int AccountId { get; set; }
        public string PlaylistUri { get; set; }
        public string Market { get; set; }
        public DateTime Date { get; set; }
        public int TotalStreams { get; set; }
        public int DeviceDesktopStreams { get; set; }
        public int DeviceTabletStreams { get; set; }
        public int DeviceMobileStreams { get; set; }
        public int OSAndroidStreams { get; set; }
        public int OSiOSStreams { get; set; }
        public int OSWindowsStreams { get; set; }
        public int OSMacOSStreams { get; set; }
        public int OSOtherStreams { get; set; }
        public int UniqueUsers { get; set; }
    }
}
