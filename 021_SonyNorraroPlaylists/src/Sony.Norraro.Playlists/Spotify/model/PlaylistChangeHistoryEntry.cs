/*
 * PetaPoco row for one recorded playlist change, keeping old and new values as strings by change
 * type.
 */
using PetaPoco;
using System;

namespace Sony.Norraro.Playlists.Spotify.Model
{
  [TableName("tblSpotifyPlaylistChangeHistory"), PrimaryKey(nameof(Id))]
  public class PlaylistChangeHistoryEntry
  {
    public int Id { get; set; }
    public string PlaylistId { get; set; }
    public DateTime Date { get; set; }
    public PlaylistChangeType ChangeType { get; set; }
    public string OldValue { get; set; }
    public string NewValue { get; set; }
    /// <summary>
    /// A ResultColumn is read by queries but left out of PetaPoco inserts and updates.
    /// </summary>
    [ResultColumn]
    public DateTime Timestamp { get; set; }
  }
}
