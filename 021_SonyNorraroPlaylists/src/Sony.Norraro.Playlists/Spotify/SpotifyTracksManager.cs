/*
 * Loads stored Spotify tracks with their audio features, artists and album, either by track ID or
 * by ISRC. It also checks whether a track named by URL sits on an album whose UPC is in a given
 * list. Both loaders build a parameterised IN list and run one joined query over a read-only
 * connection. They pass each row to BuildAndAdd, which folds the one-row-per-artist result into a
 * single LocalSpotifyTrack per TrackId, kept in a dictionary. Every join is inner, so a track with
 * no linked artist or album never appears.
 */
using MySql.Data.MySqlClient;
using Polly;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Sony.Norraro.SpotifyWebAPI.Model;

namespace Sony.Norraro.Playlists.Spotify
{
  public class SpotifyTrackManager
  {
    public async Task<IEnumerable<LocalSpotifyTrack>> GetFullLocalTracksAsync(IEnumerable<string> trackIds)
    {
      // Null IDs are removed first. An empty list returns at once without a database call, since
      // an empty IN () would be invalid SQL.
      trackIds = trackIds.FilterNull().ToArray();
      if (!trackIds.Any())
        return Enumerable.Empty<LocalSpotifyTrack>();

      var ids = trackIds.ToArray();
      // One parameter per ID, named by index: three IDs give "@id0,@id1,@id2" in the IN clause,
      // and the loop below binds ids[i] to parameterNames[i].
      var parameterNames = ids.Select((id, i) => "@id" + i).ToArray();

      var tracks = new Dictionary<string, LocalSpotifyTrack>();
      using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
      {
        var cmd = new MySqlCommand(
          "SELECT " +
          "t.TrackId, t.ISRC, t.Name, t.Danceability, t.Energy, t.`Key`, t.Loudness, t.Mode, t.Speechiness, t.Acousticness, t.Instrumentalness, t.Liveness, t.Valence, t.Tempo, t.Popularity, " +
          "a.Name, a.ArtistId, " +
          "alb.AlbumId, alb.Name, alb.Popularity, alb.Copyright, alb.Label, alb.Upc, alb.ReleaseDate, alb.ReleaseDatePrecision, alb.SmallImageFilename, " +
          "talb.TrackPosition " +
          "FROM tblSpotifyTrack2 AS t " +
          "INNER JOIN tblSpotifyTrackArtist ta ON t.TrackId = ta.TrackId " +
          "INNER JOIN tblSpotifyArtist a ON ta.ArtistId = a.ArtistId " +
          "INNER JOIN tblSpotifyTrackAlbum talb ON t.TrackId = talb.TrackId " +
          "INNER JOIN tblSpotifyAlbum alb ON talb.AlbumId = alb.AlbumId " +
          "WHERE t.TrackId IN (" + string.Join(",", parameterNames) + ") ", conn);
        for (var i = 0; i < ids.Length; i++)
          cmd.Parameters.AddWithValue(parameterNames[i], ids[i]);
        using (var reader = await cmd.ExecuteReaderAsync())
        {
          while (await reader.ReadAsync())
          {
            // A track with two artists comes back as two rows; the dictionary shared with
            // BuildAndAdd merges them into one object with two artists.
            BuildAndAdd(reader, tracks);
          }
        }
      }

      return tracks.Values.ToArray();
    }

    public async Task<IEnumerable<LocalSpotifyTrack>> GetFullLocalTracksByIsrcAsync(IEnumerable<string> isrcs)
    {
      isrcs = isrcs.FilterNull().ToArray();
      if (!isrcs.Any())
        return Enumerable.Empty<LocalSpotifyTrack>();

      var isrcValues = isrcs.ToArray();
      var parameterNames = isrcValues.Select((isrc, i) => "@isrc" + i).ToArray();

      var tracks = new Dictionary<string, LocalSpotifyTrack>();
      using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
      {
        // The subquery groups by ISRC, so each requested ISRC contributes one track row before the
        // artist and album joins, even if several stored tracks share it.
        var cmd = new MySqlCommand(
          "SELECT " +
          "t.TrackId, t.ISRC, t.Name, t.Danceability, t.Energy, t.`Key`, t.Loudness, t.Mode, t.Speechiness, t.Acousticness, t.Instrumentalness, t.Liveness, t.Valence, t.Tempo, t.Popularity, " +
          "a.Name, a.ArtistId, " +
          "alb.AlbumId, alb.Name, alb.Popularity, alb.Copyright, alb.Label, alb.Upc, alb.ReleaseDate, alb.ReleaseDatePrecision, alb.SmallImageFilename, " +
          "talb.TrackPosition " +
          "FROM (" +
          "SELECT t.TrackId, t.ISRC, t.Name, t.Danceability, t.Energy, t.`Key`, t.Loudness, t.Mode, t.Speechiness, t.Acousticness, t.Instrumentalness, t.Liveness, t.Valence, t.Tempo, t.Popularity " +
          " FROM tblSpotifyTrack2 AS t WHERE t.ISRC IN (" + string.Join(",", parameterNames) + ") " +
          " GROUP BY t.ISRC " +
          ") AS t " +
          "INNER JOIN tblSpotifyTrackArtist ta ON t.TrackId = ta.TrackId " +
          "INNER JOIN tblSpotifyArtist a ON ta.ArtistId = a.ArtistId " +
          "INNER JOIN tblSpotifyTrackAlbum talb ON t.TrackId = talb.TrackId " +
          "INNER JOIN tblSpotifyAlbum alb ON talb.AlbumId = alb.AlbumId ", conn);
        for (var i = 0; i < isrcValues.Length; i++)
          cmd.Parameters.AddWithValue(parameterNames[i], isrcValues[i]);
        using (var reader = await cmd.ExecuteReaderAsync())
        {
          while (await reader.ReadAsync())
          {
            BuildAndAdd(reader, tracks);
          }
        }
      }

      return tracks.Values.ToArray();
    }
    /// <summary>
    /// Returns null when no supplied track matches the ID taken from the URL, or when its album is
    /// not among the supplied albums. Otherwise it returns whether that album's UPC is in upcs.
    /// Example: the URL's track has album.id "x", albums holds "x" with UPC "123", and upcs
    /// contains "123", so the result is true.
    /// </summary>
    public bool? IsSonyByUrlAndUpc(IEnumerable<SpotifyWebAPI.Model.Track> spotifyTracks, IEnumerable<FullAlbumItem> albums, IEnumerable<string> upcs, string url)
    {

      var sonyTrackByUrl = spotifyTracks.Where(x =>
      {
        // A new SpotifyLink is built from the URL for each track compared; the false argument is
        // passed as given.
        return x.id == new SpotifyLink(url, false).ExtractTrackID();
      }).FirstOrDefault();

      if (sonyTrackByUrl != null)
      {
        var sonyTrackAlbumByUpc = albums.Where(x =>
        {
          return x.id == sonyTrackByUrl.album.id;
        }).FirstOrDefault();

        if (sonyTrackAlbumByUpc != null)
        {
          return upcs.Contains(sonyTrackAlbumByUpc.external_ids.upc);
        }
      }

      return null;
    }

    /// <summary>
    /// Relies on the SELECT column order shared by both loaders: 0–14 are track fields, 15–16
    /// artist, 17–25 album and 26 the album position. When the TrackId is already in the
    /// dictionary, the row only appends its artist. The album and position therefore come from the
    /// first row seen for that track.
    /// </summary>
    static void BuildAndAdd(DbDataReader reader, Dictionary<string, LocalSpotifyTrack> tracks)
    {
      var trackid = reader.GetString(0);
      if (tracks.TryGetValue(trackid, out var track))
      {
        track.Artists.Add(new LocalSpotifyTrackArtist
        {
          Name = reader.IsDBNull(15) ? null : reader.GetString(15),
          Uri = reader.IsDBNull(16) ? null : SpotifyLink.FromArtistId(reader.GetString(16)).Uri
        });
        return;
      }

      track = new LocalSpotifyTrack();
      track.TrackId = trackid;
      track.ISRC = reader.IsDBNull(1) ? null : reader.GetString(1);
      track.TrackName = reader.IsDBNull(2) ? null : reader.GetString(2);
      // NULL audio features become 0 here, so tracks loaded this way never carry null features
      // even though the model allows it.
      track.Danceability = reader.IsDBNull(3) ? 0 : reader.GetFloat(3);
      track.Energy = reader.IsDBNull(4) ? 0 : reader.GetFloat(4);
      track.AudioKey = reader.IsDBNull(5) ? 0 : reader.GetInt32(5);
      track.Loudness = reader.IsDBNull(6) ? 0 : reader.GetFloat(6);
      track.AudioMode = reader.IsDBNull(7) ? 0 : reader.GetInt32(7);
      track.Speechiness = reader.IsDBNull(8) ? 0 : reader.GetFloat(8);
      track.Acousticness = reader.IsDBNull(9) ? 0 : reader.GetFloat(9);
      track.Instrumentalness = reader.IsDBNull(10) ? 0 : reader.GetFloat(10);
      track.Liveness = reader.IsDBNull(11) ? 0 : reader.GetFloat(11);
      track.Valence = reader.IsDBNull(12) ? 0 : reader.GetFloat(12);
      track.Tempo = reader.IsDBNull(13) ? 0 : reader.GetFloat(13);
      track.Popularity = reader.IsDBNull(14) ? 0 : reader.GetInt32(14);

      track.Artists.Add(new LocalSpotifyTrackArtist
      {
        Name = reader.IsDBNull(15) ? null : reader.GetString(15),
        Uri = reader.IsDBNull(16) ? null : SpotifyLink.FromArtistId(reader.GetString(16)).Uri
      });

      track.Album = new LocalSpotifyAlbum
      {
        AlbumId = reader.IsDBNull(17) ? null : reader.GetString(17),
        Name = reader.IsDBNull(18) ? null : reader.GetString(18),
        Popularity = reader.IsDBNull(19) ? (int?)null : reader.GetInt32(19),
        Copyright = reader.IsDBNull(20) ? null : reader.GetString(20),
        Label = reader.IsDBNull(21) ? null : reader.GetString(21),
        Upc = reader.IsDBNull(22) ? null : reader.GetString(22),
        ReleaseDate = reader.IsDBNull(23) ? null : reader.GetString(23),
        ReleaseDatePrecision = reader.IsDBNull(24) ? null : reader.GetString(24),
        SmallImageFilename = reader.IsDBNull(25) ? null : reader.GetString(25)
      };

      // Read without a NULL check, unlike the other columns.
      track.AlbumPosition = reader.GetInt32(26);

      tracks.Add(trackid, track);
    }
  }
}
