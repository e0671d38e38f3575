/*
 * Holds the same counters as StreamDataSummary, without AccountId and without a table mapping.
 * Market and Date are properties, while every counter is a public field. As fields, the counters
 * can be incremented in place or passed by ref during aggregation, which a property does not
 * allow.
 */
using System;

namespace Sony.Norraro.SpotifyAnalytics.Data
{
	public class StreamDataSummaryForAnalysis
	{
		#region Properties

		public string Market { get; set; }
		public DateTime Date { get; set; }
		/// <summary>
		/// Public fields start at 0 on a new instance, so totals can be added into them directly.
		/// </summary>
		public int TotalStreams;
		public int DeviceDesktopStreams;
		public int DeviceTabletStreams;
		public int DeviceMobileStreams;
		public int OSAndroidStreams;
		public int OSiOSStreams;
		public int OSWindowsStreams;
		public int OSMacOSStreams;
		public int OSOtherStreams;
		public int SourcePlaylist;
		public int SourceSearch;
		public int SourceArtist;
		public int SourceAlbum;
		public int SourceCollection;
		public int SourceOther;
		public int StreamsFromSonyPlaylists;
		public int StreamsFromLocalSonyPlaylists;
		public int UniqueUsers;
		public int UniqueUsersSourcePlaylist;
		public int UniqueUsersSourceSearch;
		public int UniqueUsersSourceArtist;
		public int UniqueUsersSourceAlbum;
		public int UniqueUsersSourceCollection;
		public int UniqueUsersSourceOther;
		public int UniqueUsersDeviceDesktop;
		public int UniqueUsersDeviceMobile;
		public int UniqueUsersDeviceTablet;

		#endregion Properties
	}
}
