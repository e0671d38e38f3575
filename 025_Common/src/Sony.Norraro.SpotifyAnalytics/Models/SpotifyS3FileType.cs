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
		ListenerSummaryTracks
	}
}
