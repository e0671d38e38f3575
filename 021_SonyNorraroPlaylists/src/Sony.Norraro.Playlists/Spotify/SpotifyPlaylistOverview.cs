/*
 * Holds per-country playlist counts, public counts and optional follower totals for each group.
 */
namespace Sony.Norraro.Playlists.Spotify
{
  public class CountryOverview
  {
    public string CountryCode { get; set; }
    public int Playlists { get; set; }
    public int PublicPlaylists { get; set; }
    public int? PlaylistFollowers { get; set; }
    public int? PublicPlaylistFollowers { get; set; }
  }
}
