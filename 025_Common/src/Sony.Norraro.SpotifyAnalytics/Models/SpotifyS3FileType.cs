/*
 * Identifies kinds of S3 files. Seven members are aliases that share an earlier value, so they
 * compare equal to it.
 */
namespace Sony.Norraro.SpotifyAnalytics.Models
{
	public enum SpotifyS3FileType
	{
		PlaylistTracks,
		Tracks,
		Playlists,
		Summary,
		Unknown,
		Demographics,
		SaveSkips,
		ListenerSummaryPlaylistTracks,
		ListenerSummaryPlaylists,
		ListenerSummaryTracks,
		Playlist = Playlists,
		/// <summary>
		/// PlaylistTrackStreams takes the value of Playlists (2), not PlaylistTracks (0). ToString
		/// on any value that has an alias may return either name.
		/// </summary>
		PlaylistTrackStreams = Playlists,
		TracksCountrySummary = Summary,
		SaveAndSkips = SaveSkips,
		PlaylistTrackListenerSummary = ListenerSummaryPlaylistTracks,
		PlaylistListenerSummary = ListenerSummaryPlaylists,
		TrackListenerSummary = ListenerSummaryTracks
	}
}
