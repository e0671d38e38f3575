/*
 * Reads and writes the playlist and playlist-track tables, using PetaPoco for simple entity access
 * and raw MySqlCommand queries for joins and bulk writes. GetPlaylistsData summarises each
 * playlist; SetPlaylistTracksForFriday replaces the tracks stored for one playlist and Friday
 * inside a retried transaction; GetPlaylistTracksAsync joins tracks with track, album and artist
 * tables and folds the rows into cache models for the manager's cache. Dates are reduced to their
 * Date part before filtering or storing, so each Friday is matched by day only.
 */
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Polly;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.NewMusicFriday.Caching.Models;
using Sony.Norraro.NewMusicFriday.Models;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Sony.Norraro.NewMusicFriday
{
    public class NewMusicFridayFactory
    {
        public SpotifyNewMusicFridayPlaylist GetPlaylist(string playlistId)
        {
            // Looks the playlist up by primary key on the read-only connection; null when not
            // present, which AddPlaylist relies on.
            return PetaPocoRepository.ReadOnlyInstance.SingleOrDefault<SpotifyNewMusicFridayPlaylist>(playlistId);
        }

        public IList<SpotifyNewMusicFridayPlaylist> GetPlaylists()
        {
            // Fetches every playlist row with no filter; the manager turns the result into the id
            // to market map.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyNewMusicFridayPlaylist>();
        }

        public async Task<IList<SpotifyNewMusicFridayPlaylistData>> GetPlaylistsData()
        {
            // Get all the current playlists

            var playlist = new List<SpotifyNewMusicFridayPlaylistData>();

            // One row per playlist: the inner join with the track table drops playlists that have
            // no stored tracks, and the left join keeps playlists without a follower row, leaving
            // Followers NULL. LastDate is the newest Friday stored and LastAdded the newest Added
            // time across all tracks of the playlist.
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            using (var command = new MySqlCommand(@"SELECT DISTINCT 
                                                    tl.Market, 
                                                    tl.PlaylistId, 
                                                    pl.Name,
                                                    MAX(pt.Date) AS LastDate,
                                                    MAX(pt.Added) AS LastAdded,
                                                    f.Followers
                                                FROM
                                                    tblSpotifyNewMusicFridayPlaylist AS tl
                                                        INNER JOIN
                                                    tblSpotifyNewMusicFridayPlaylistTrack AS pt ON pt.PlaylistId = tl.PlaylistId
                                                        INNER JOIN
                                                    tblSpotifyPlaylist AS pl ON pl.PlaylistId = tl.PlaylistId
														LEFT JOIN
													tblSpotifyPlaylistFollowers AS f ON tl.PlaylistId = f.PlaylistId
                                                GROUP BY tl.PlaylistId", conn))
            using (var reader = await command.ExecuteReaderAsync())
            {
                while (reader.Read())
                {
                    // LastAdded and Followers can be NULL in the result, so they are read with the
                    // OrDefault helpers into nullable properties.
                    playlist.Add(new SpotifyNewMusicFridayPlaylistData
                    {
                        Market = reader.GetString("Market"),
                        PlaylistId = reader.GetString("PlaylistId"),
                        Name = reader.GetString("Name"),
                        FridayLastUpdatedDate = reader.GetUtcDateTime("LastDate"),
                        TrackLastAdded = reader.GetUtcDateTimeOrDefault("LastAdded"),
                        Followers = reader.GetIntOrDefault("Followers"),
                    });
                }
            }
            return playlist;
        }

        public IList<SpotifyNewMusicFridayPlaylistTrack> GetTracksForNewMusicFridayPlaylist(string playlistId, DateTime utcFriday)
        {
            // Only the date part of utcFriday is compared, so any time of day on that Friday
            // matches the stored rows.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyNewMusicFridayPlaylistTrack>("WHERE PlaylistId=@0 AND Date=@1", playlistId, utcFriday.Date);
        }

        internal SpotifyNewMusicFridayPlaylist AddPlaylist(SpotifyNewMusicFridayPlaylist playlist)
        {
            // Inserts only when no row with this PlaylistId exists; otherwise nothing is written
            // and the passed object is returned unchanged, not the stored row.
            if(GetPlaylist(playlist.PlaylistId) == null)
            {
                PetaPocoRepository.Instance.Insert(playlist);
            }
            return playlist;
        }

        public void DeletePlaylist(string playlistId)
        {
            PetaPocoRepository.Instance.Delete<SpotifyNewMusicFridayPlaylist>(playlistId);
        }

        public async Task SetPlaylistTracksForFriday(IList<SpotifyNewMusicFridayPlaylistTrack> tracks, string playlistId, DateTime utcFriday)
        {
            //Sanity check
            if (tracks.Any(x => x.PlaylistId != playlistId || x.Date.Date != utcFriday.Date))
            {
                // Every track must carry the same PlaylistId and the same calendar day as
                // utcFriday, because the delete below only clears that one playlist and day; a
                // mismatching track throws before the database is touched.
                throw new InvalidOperationException("Not all NMF-tracks have the same Playlist ID and Date as input");
            }

            // The whole connect, delete and insert sequence is handed to the MySQL retry policy as
            // one unit, so a retried attempt starts again with a fresh connection and transaction.
            await FaultHandlingPolicy.MySqlRetryPolicyAsync.ExecuteAsync(async () =>
             {

                 using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
                 {
                     // Delete and insert share one transaction so they are committed together or
                     // rolled back together.
                     using (var transaction = await conn.BeginTransactionAsync())
                     {
                         try
                         {
                             // Delete previous tracks for this playlist and date.
                             using (var command = new MySqlCommand("DELETE FROM tblSpotifyNewMusicFridayPlaylistTrack WHERE PlaylistId=@playlistId AND Date=@date", conn, transaction))
                             {
                                 command.Parameters.AddWithValue("@playlistId", playlistId);
                                 // Typed as Date so only the day is sent, matching the rows stored
                                 // for that Friday whatever the time of utcFriday.
                                 command.Parameters.Add("@date", MySqlDbType.Date).Value = utcFriday.Date;
                                 await command.ExecuteNonQueryAsync();
                             }

                             // Setup the SQL insert
                             using (var command = new MySqlCommand(string.Empty, conn, transaction))
                             {
                                 // One multi-row INSERT is built with numbered parameters; for two
                                 // tracks the values part becomes (@playlistId0, @date0,
                                 // @playlistIndex0, @trackId0, @added0), (@playlistId1, @date1,
                                 // @playlistIndex1, @trackId1, @added1), with the trailing
                                 // separator removed afterwards.
                                 var sb = new StringBuilder("INSERT INTO tblSpotifyNewMusicFridayPlaylistTrack (PlaylistId, Date, PlaylistIndex, TrackId, Added) VALUES ");
                                 for (var i = 0; i < tracks.Count; i++)
                                 {
                                     command.Parameters.AddWithValue($"@playlistId{i}", tracks[i].PlaylistId);
                                     command.Parameters.AddWithValue($"@added{i}", tracks[i].Added);
                                     // Each track's date is also sent as a Date type, so stored
                                     // rows carry the day only, matching the delete above and
                                     // later lookups.
                                     command.Parameters.Add($"@date{i}", MySqlDbType.Date).Value = tracks[i].Date.Date;
                                     command.Parameters.AddWithValue($"@playlistIndex{i}", tracks[i].PlaylistIndex);
                                     command.Parameters.AddWithValue($"@trackId{i}", tracks[i].TrackId);
                                     sb.Append($"(@playlistId{i}, @date{i}, @playlistIndex{i}, @trackId{i}, @added{i}), ");
                                 }
                                 // Drops the ", " appended after the last value group so the
                                 // statement ends on a closing parenthesis.
                                 sb.Remove(sb.Length - 2, 2);

                                 command.CommandText = sb.ToString();
                                 await command.ExecuteNonQueryAsync();
                             }
                             // Reached only after both the delete and the insert have run without
                             // throwing.
                             transaction.Commit();
                         }
                         catch (Exception e)
                         {
                             // Any exception in the delete or insert rolls the transaction back,
                             // leaving the previous tracks for that playlist and day in place.
                             transaction.Rollback();
                         }
                     }
                 }
             });
        }

        public void DeleteTracksForFriday(DateTime utcFriday)
        {
            // Removes the tracks of every playlist for that day, not just one playlist.
            PetaPocoRepository.Instance.Delete<SpotifyNewMusicFridayPlaylistTrack>("WHERE Date=@0", utcFriday.Date);
        }

        public IList<SpotifyNewMusicFridayPlaylistTrack> GetTracksForFriday(DateTime utcFriday)
        {
            // Returns the tracks of all playlists stored for that day, with the time of utcFriday
            // ignored.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyNewMusicFridayPlaylistTrack>("WHERE Date=@0", utcFriday.Date);
        }

        /// <summary>
        /// Builds the cache models for one playlist and date from a join that yields one row per
        /// track and artist, ordered by playlist position and then by artist order.
        /// </summary>
        public async Task<List<NewMusicFridayPlaylistTrackCacheModel>> GetPlaylistTracksAsync(string playlistId, DateTime date)
        {
            var tracks = new Dictionary<string, NewMusicFridayPlaylistTrackCacheModel>();

            // The inner joins mean a track lacking its track, album or artist rows is left out of
            // the result entirely.
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            using (var command = new MySqlCommand(@"SELECT 
                                                        tl.Date,
                                                        tl.PlaylistId,
                                                        tl.PlaylistIndex,
                                                        tl.TrackId,
                                                        tl.Added,
                                                        t.ISRC,
                                                        t.Name AS TrackName,
                                                        alb.Upc AS AlbumUpc,
                                                        alb.SmallImageFilename AS AlbumImage,
                                                        a.ArtistId,
                                                        a.Name AS ArtistName
                                                    FROM
                                                        tblSpotifyNewMusicFridayPlaylistTrack AS tl
                                                            INNER JOIN
                                                        tblSpotifyTrack2 AS t ON t.TrackId = tl.trackId
                                                            INNER JOIN
                                                        tblSpotifyTrackAlbum AS talb ON talb.TrackId = t.TrackId
                                                            INNER JOIN
                                                        tblSpotifyTrackArtist AS ta ON ta.TrackId = t.TrackId 
                                                            INNER JOIN
                                                        tblSpotifyArtist AS a ON a.ArtistId = ta.ArtistId
                                                            INNER JOIN
                                                        tblSpotifyAlbum AS alb ON alb.AlbumId = talb.AlbumId
                                                    WHERE
                                                        date = @date
                                                            AND tl.PlaylistId = @playlistId
                                                    ORDER BY tl.PlaylistIndex ASC , ta.ArtistOrder ASC", conn))
            {
                // Sent as a MySQL Date parameter, so rows are filtered by day.
                command.Parameters.Add("@date", MySqlDbType.Date).Value = date;
                command.Parameters.AddWithValue("@playlistId", playlistId);
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (reader.Read())
                    {
                        // Rows are grouped by TrackId: the first row for a track creates the model
                        // with its first artist, later rows only append artists. Example: a track
                        // with artists of ArtistOrder 1 and 2 gives two rows and one model whose
                        // Artists list holds both in that order. Track, album, index and date
                        // fields are taken from the first row only.
                        var trackId = reader.GetString("trackId");
                        if (!tracks.ContainsKey(trackId))
                        {
                            tracks.Add(trackId,
                            new NewMusicFridayPlaylistTrackCacheModel
                            {
                                TrackId = trackId,
                                AlbumUpc = reader.GetString("AlbumUpc"),
                                AlbumImageUrl = reader.GetString("AlbumImage"),
                                Artists = new List<SpotifyArtistReference>
                                {
                                    new SpotifyArtistReference{ Name = reader.GetString("ArtistName"), Id = reader.GetString("ArtistId") }
                                },
                                Date = reader.GetDateTime("Date"),
                                Isrc = reader.GetString("ISRC"),
                                PlaylistId = reader.GetString("PlaylistId"),
                                PlaylistIndex = reader.GetInt32("PlaylistIndex"),
                                TrackName = reader.GetString("TrackName"),
                                Added = reader.GetUtcDateTimeOrDefault("Added")
                            });
                        }
                        else
                        {
                            // Adds this row's artist to the model already created for the track,
                            // after the artists read from earlier rows.
                            tracks[trackId].Artists?.Add(new SpotifyArtistReference
                            {
                                Name = reader.GetString("ArtistName"),
                                Id = reader.GetString("ArtistId")
                            });
                        }
                    }
                }
            }

            // Copies the grouped models into a new list, which the manager stores in the cache.
            return new List<NewMusicFridayPlaylistTrackCacheModel>(tracks.Values);
        }
    }
}
