namespace Sony.Norraro.SpotifyAnalytics.Models
{
	public enum StreamSource
	{
		Others_Playlist,
		/// <summary>
		/// Playlist is an alias for 0, so Search continues at 1.
		/// </summary>
		Playlist = Others_Playlist,
		Search,
		Artist,
		Album,
		Collection,
		Other
	}
}
