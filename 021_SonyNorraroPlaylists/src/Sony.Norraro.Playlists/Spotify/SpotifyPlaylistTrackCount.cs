/*
 * Holds dated total and Sony track counts, grouped into one list per market string.
 */
using Sony.Norraro.Contracts.Entities;
using System;
using System.Collections.Generic;

namespace Sony.Norraro.Playlists.Spotify
{
	public class SpotifyPlaylistTrackCount
	{
		public int TotalTracks { get; set; }
		public int SonyTracks { get; set; }
		public DateTime Date { get; set; }
	}

	public class SpotifyPlaylistMarketTrackCount
	{
		public string Market { get; set; }
		public List<SpotifyPlaylistTrackCount> TrackCounts { get; set; }
	}
}
