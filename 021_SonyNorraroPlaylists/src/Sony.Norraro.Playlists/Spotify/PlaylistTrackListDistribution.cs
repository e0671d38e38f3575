/*
 * Plain holder for one playlist's track total, split into Sony, frontline and local counts.
 */
namespace Sony.Norraro.Playlists.Spotify
{
  public class PlaylistTrackListDistribution
  {
    public string PlaylistUri { get; set; }
    public int TrackCount { get; set; }
    public int SonyTrackCount { get; set; }
    public int FrontlineTrackCount { get; set; }
    public int LocalTrackCount { get; set; }
  }
}
