/*
 * Holds daily stream totals for one account and market, mapped by PetaPoco to
 * tblSpotifyAnalyticsAccountStreamInfo. The properties carry no Column attributes, so PetaPoco
 * matches table columns by property name. Counts are split into three device buckets, five
 * operating systems and six sources, plus unique-user counts broken down the same way. Date uses
 * System.DateTime here, not the NodaTime LocalDate used by the track rows.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.SpotifyAnalytics.Data
{
	[TableName("tblSpotifyAnalyticsAccountStreamInfo")]
    public class StreamDataSummary
    {
        #region Properties

        /// <summary>
        /// The account and market, together with Date, describe which slice of data the counters
        /// below cover.
        /// </summary>
        public int AccountId { get; set; }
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
	    public int SourcePlaylist { get; set; }
	    public int SourceSearch { get; set; }
	    public int SourceArtist { get; set; }
	    public int SourceAlbum { get; set; }
	    public int SourceCollection { get; set; }
	    public int SourceOther { get; set; }
	    /// <summary>
	    /// These two playlist counters sit beside SourcePlaylist as separate columns.
	    /// </summary>
	    public int StreamsFromSonyPlaylists { get; set; }
	    public int StreamsFromLocalSonyPlaylists { get; set; }
	    /// <summary>
	    /// Unique-user counts cannot be added across rows the way stream counts can, because one
	    /// user may appear in several buckets.
	    /// </summary>
	    public int UniqueUsers { get; set; }
		public int UniqueUsersSourcePlaylist { get; set; }
		public int UniqueUsersSourceSearch { get; set; }
		public int UniqueUsersSourceArtist { get; set; }
		public int UniqueUsersSourceAlbum { get; set; }
		public int UniqueUsersSourceCollection { get; set; }
		public int UniqueUsersSourceOther { get; set; }
	    public int UniqueUsersDeviceDesktop { get; set; }
	    public int UniqueUsersDeviceMobile { get; set; }
	    public int UniqueUsersDeviceTablet { get; set; }

        #endregion Properties
    }
}
