/*
 * PetaPoco view of tblSpotifyPlaylist for tracking; PlaylistId is a non-generated key, so callers
 * must set it.
 */
using PetaPoco;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Playlists.Spotify.Model
{
  [TableName("tblSpotifyPlaylist"), PrimaryKey(nameof(PlaylistId), autoIncrement = false)]
  public class SpotifyPlaylistTrackingReference
  {
    public string PlaylistId { get; set; }
    /// <summary>
    /// Derived, not stored: PlaylistId "abc" gives "spotify:playlist:abc".
    /// </summary>
    public string PlaylistUri => "spotify:playlist:" + PlaylistId;
    public string Name { get; set; }
    public string User { get; set; }
    public bool SaveTracklist { get; set; }
  }
}
