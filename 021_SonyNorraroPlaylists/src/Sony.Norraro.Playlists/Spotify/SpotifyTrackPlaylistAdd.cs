/*
 * Counts, per track, how many playlists carry it and their summed followers, for one artist or one
 * album, reading through a read-only connection. Both queries first reduce to distinct
 * track/playlist pairs, dropping removed playlists and any playlist listed as ignored for Spotify.
 * They then join follower rows and group per track, most-placed first. Each row becomes a
 * TrackPlaylistAdd through the shared mapper, which depends on the column order of both SELECTs.
 */
using MySql.Data.MySqlClient;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.Playlists.Spotify
{
  public class SpotifyTrackAddManager
  {
    public async Task<IEnumerable<TrackPlaylistAdd>> GetArtistTrackSummaryAsync(SpotifyLink spotifyLink, string region)
    {
      var viewModels = new List<TrackPlaylistAdd>();

      using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
      {
        // The inner GROUP BY on ISRC and playlist makes a track reached through several artist
        // rows count once per playlist; the LEFT JOIN with IS NULL keeps only playlists absent
        // from the ignore list. The outer query counts joined rows per ISRC: with one follower row
        // per playlist, an ISRC on three playlists having 10, 20 and 5 followers gives Playlists 3
        // and TotalPlaylistSubscribers 35. Rows with a NULL ISRC are dropped, and the mapper reads
        // column 0 as a string.
        var query =
          "SELECT pl.ISRC as TrackIsrc, COUNT(*) as Playlists, SUM(psl.Followers) as TotalPlaylistSubscribers " +
          "FROM (" +
          "  SELECT t.isrc, tl.playlistId " +
          " FROM tblSpotifyPlaylistTrackList2 AS tl " +
          " INNER JOIN tblSpotifyTrack2 AS t ON tl.TrackId = t.TrackId " +
          " INNER JOIN tblSpotifyPlaylist AS p ON p.playlistId = tl.playlistId " +
          " INNER JOIN tblSpotifyTrackArtist AS ta ON ta.TrackId = t.TrackId " +
          $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.playlistUri AND ip.musicServiceId = {(int)MusicService.Spotify} " +
          " WHERE ta.ArtistId = @artistId AND p.removed = 0 AND ip.playlistId IS NULL " +
          " GROUP BY t.isrc, tl.playlistId " +
          ") AS pl " +
          "INNER JOIN tblSpotifyPlaylistFollowers AS psl ON psl.PlaylistId = pl.playlistId " +
          "WHERE pl.ISRC IS NOT NULL " +
          "GROUP BY pl.ISRC ORDER BY COUNT(*) DESC";
        using (var cmd = new MySqlCommand(query, conn))
        {
          // The artist ID taken from the link is bound as a parameter; the music service ID is
          // inlined as the enum's integer value.
          cmd.Parameters.AddWithValue("@artistId", spotifyLink.ExtractArtistID());
          using (var reader = await cmd.ExecuteReaderAsync())
          {
            while (await reader.ReadAsync())
            {
              var item = ToTrackPlaylistAdd(reader);
              viewModels.Add(item);
            }
          }
        }
      }

      return viewModels;
    }
    /// <summary>
    /// Same shape as the artist query, but filtered through the album table. Its first column is
    /// TrackId aliased as TrackIsrc, so results from this method carry Spotify track IDs in
    /// TrackIsrc.
    /// </summary>
    public async Task<IEnumerable<TrackPlaylistAdd>> GetAlbumTrackSummaryAsync(SpotifyLink spotifyLink)
    {
      var viewModels = new List<TrackPlaylistAdd>();

      using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
      {
        var cmd = new MySqlCommand("SELECT pl.TrackId as TrackIsrc, COUNT(*) as Playlists, SUM(psl.Followers) as TotalPlaylistSubscribers " +
                                   "FROM (" +
                                   "SELECT t.trackId, tl.PlaylistId " +
                                   " FROM tblSpotifyPlaylistTrackList2 AS tl " +
                                   " INNER JOIN tblSpotifyTrack2 AS t ON tl.TrackId = t.TrackId " +
                                   " INNER JOIN tblSpotifyPlaylist AS p ON p.playlistId = tl.playlistId " +
                                   " INNER JOIN tblSpotifyTrackAlbum AS ta ON ta.TrackId = t.TrackId " +
                                   $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.playlistUri AND ip.musicServiceId = {(int)MusicService.Spotify} " +
                                   " WHERE ta.AlbumId = @albumId AND p.removed = 0 AND ip.playlistId IS NULL " +
                                   " GROUP BY t.isrc, tl.playlistId" +
                                   ") AS pl " +
                                   "INNER JOIN tblSpotifyPlaylistFollowers AS psl ON psl.PlaylistId = pl.playlistId " +
                                   "GROUP BY pl.TrackId ORDER BY COUNT(*) DESC", conn);
        cmd.Parameters.AddWithValue("@albumId", spotifyLink.ExtractAlbumID());
        using (var reader = await cmd.ExecuteReaderAsync())
        {
          while (await reader.ReadAsync())
          {
            var item = ToTrackPlaylistAdd(reader);
            viewModels.Add(item);
          }
        }
      }

      return viewModels;
    }

    /// <summary>
    /// Reads columns by position: 0 is the track key, 1 the playlist count and 2 the follower sum.
    /// The sum is NULL when every follower value in the group is NULL, and it then maps to null
    /// rather than 0.
    /// </summary>
    static TrackPlaylistAdd ToTrackPlaylistAdd(IDataReader reader)
    {
      return new TrackPlaylistAdd
      {
        TrackIsrc = reader.GetString(0),
        Playlists = reader.GetInt32(1),
        TotalPlaylistSubscribers = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2)
      };
    }
  }

  /// <summary>
  /// TrackId is never set by the mapper above, so it stays null in results from both queries.
  /// </summary>
  public class TrackPlaylistAdd
  {
    public string TrackIsrc { get; set; }
    public string TrackId { get; set; }
    public int Playlists { get; set; }
    public long? TotalPlaylistSubscribers { get; set; }
  }
}
