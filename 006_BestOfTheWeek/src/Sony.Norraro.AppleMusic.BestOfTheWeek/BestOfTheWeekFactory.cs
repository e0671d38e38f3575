/*
 * Reads and writes the Best of the Week playlist tables in MySQL, through the PetaPoco
 * repositories or hand-written commands. Playlists are listed and bulk inserted, and a summary
 * query gives each one's name and latest track date. Tracklists are stored per playlist,
 * storefront and day; writing one replaces that day's rows inside a single transaction. The
 * detailed read joins the song and artist tables and folds one row per artist into one model per
 * song. Reads use read-only connections, and writes use the main connection.
 */
using MySql.Data.MySqlClient;
using NLog;
using PetaPoco.Business;
using Sony.Norraro.AppleMusic.BestOfTheWeek.Caching.Models;
using Sony.Norraro.AppleMusic.BestOfTheWeek.Entities;
using Sony.Norraro.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Sony.Norraro.AppleMusic.BestOfTheWeek
{
    public class BestOfTheWeekFactory
    {
        /// <summary>
        /// Returns every playlist row, unfiltered, from the read-only repository.
        /// </summary>
        public IList<AppleMusicBestOfTheWeekPlaylist> GetPlaylists()
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicBestOfTheWeekPlaylist>();
        }

        /// <summary>
        /// Inserts all given playlists in one bulk call on the writable repository; no duplicate
        /// check is made here.
        /// </summary>
        public async Task AddPlaylists(IEnumerable<AppleMusicBestOfTheWeekPlaylist> playlists)
        {
            await PetaPocoRepository.Instance.BulkInsertAsync(playlists);
        }

        /// <summary>
        /// Builds one summary per playlist and storefront. The inner join on tracks leaves out
        /// playlists with no stored tracks, the left join leaves Name null when no storefront data
        /// row exists, and LastDate is the newest track date.
        /// </summary>
        public async Task<IList<BestOfTheWeekPlaylistData>> GetPlaylistsData()
        {
            var playlists = new List<BestOfTheWeekPlaylistData>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            using (var command = new MySqlCommand(@"SELECT p.PlaylistId, p.Storefront, ps.Name, MAX(pt.Date) AS LastDate
                                                    FROM tblAppleMusicBestOfTheWeekPlaylist AS p
                                                        INNER JOIN tblAppleMusicBestOfTheWeekPlaylistTrack AS pt ON pt.PlaylistId = p.PlaylistId AND pt.Storefront = p.Storefront
                                                        LEFT JOIN tblAppleMusicPlaylistStorefrontData AS ps ON ps.PlaylistId = p.PlaylistId AND ps.Storefront = p.Storefront
                                                    GROUP BY p.PlaylistId, p.Storefront, ps.Name", conn))
            using (var reader = await command.ExecuteReaderAsync())
            {
                while (reader.Read())
                {
                    playlists.Add(new BestOfTheWeekPlaylistData
                    {
                        PlaylistId = reader.GetString("PlaylistId"),
                        Storefront = reader.GetString("Storefront"),
                        Name = reader.GetString("Name"),
                        FridayLastUpdatedDate = reader.GetDateTime("LastDate")
                    });
                }
            }
            return playlists;
        }

        /// <summary>
        /// The time part of utcFriday is dropped, so any time on that day selects the same rows.
        /// </summary>
        public IList<AppleMusicBestOfTheWeekPlaylistTrack> GetPlaylistTracksForFriday(BestOfTheWeekPlaylistReference playlist, DateTime utcFriday)
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicBestOfTheWeekPlaylistTrack>("WHERE PlaylistId=@0 AND Storefront=@1 AND Date=@2", playlist.PlaylistId, playlist.Storefront, utcFriday.Date);
        }

        /// <summary>
        /// Replaces the stored tracklist of one playlist, storefront and day with the given tracks.
        /// Every track must match the reference and the day, or the method throws before touching
        /// the database. An empty list passes the check and only clears that day's tracks.
        /// </summary>
        public async Task SetPlaylistTracksForFriday(IList<AppleMusicBestOfTheWeekPlaylistTrack> tracks, BestOfTheWeekPlaylistReference playlist, DateTime utcFriday, Logger logger)
        {
            if (tracks.Any(x => x.PlaylistId != playlist.PlaylistId || x.Storefront != playlist.Storefront || x.Date.Date != utcFriday.Date))
            {
                throw new InvalidOperationException("Not all BotW-tracks have the same Playlist ID, Storefront and Date as input");
            }

            // The delete and the insert share one transaction, so a failure during the insert
            // rolls back and leaves the old tracklist in place.
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            using (var transaction = await conn.BeginTransactionAsync())
            {
                try
                {
                    using (var command = new MySqlCommand("DELETE FROM tblAppleMusicBestOfTheWeekPlaylistTrack WHERE PlaylistId=@playlistId AND Storefront=@storefront AND Date=@date", conn, transaction))
                    {
                        command.Parameters.AddWithValue("@playlistId", playlist.PlaylistId);
                        command.Parameters.AddWithValue("@storefront", playlist.Storefront);
                        // The parameter is typed as Date, so only the day part is compared.
                        command.Parameters.Add("@date", MySqlDbType.Date).Value = utcFriday.Date;
                        await command.ExecuteNonQueryAsync();
                    }

                    if (tracks.Any())
                    {
                        // All rows go into one INSERT with numbered parameters: for three tracks
                        // they run from @playlistId0 to @date2, and each row's values text ends
                        // with a comma and a space.
                        using (var command = new MySqlCommand(string.Empty, conn, transaction))
                        {
                            var sb = new StringBuilder("INSERT INTO tblAppleMusicBestOfTheWeekPlaylistTrack (PlaylistId, SongId, Storefront, PlaylistIndex, Date) VALUES ");
                            for (var i = 0; i < tracks.Count; i++)
                            {
                                command.Parameters.AddWithValue($"@playlistId{i}", tracks[i].PlaylistId);
                                command.Parameters.AddWithValue($"@songId{i}", tracks[i].SongId);
                                command.Parameters.AddWithValue($"@storefront{i}", tracks[i].Storefront);
                                command.Parameters.AddWithValue($"@playlistIndex{i}", tracks[i].PlaylistIndex);
                                command.Parameters.Add($"@date{i}", MySqlDbType.Date).Value = tracks[i].Date.Date;
                                sb.Append($"(@playlistId{i}, @songId{i}, @storefront{i}, @playlistIndex{i}, @date{i}), ");
                            }
                            // Strips the trailing comma and space left after the last row.
                            sb.Remove(sb.Length - 2, 2);

                            command.CommandText = sb.ToString();
                            await command.ExecuteNonQueryAsync();
                        }
                    }
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    // Any failure in the delete, the insert or the commit rolls back, is logged
                    // with the playlist, storefront and day, and is rethrown to the caller.
                    transaction.Rollback();
                    logger.Error(e, $"Could not set tracks for {playlist.PlaylistId} in {playlist.Storefront} on {utcFriday:yyyy-MM-dd}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Loads one day's tracklist with song and artist details. The query yields one row per
        /// song and artist pair, ordered by playlist position and then by artist order. Songs
        /// missing from the song table are left out by the inner join.
        /// </summary>
        public async Task<List<BestOfTheWeekPlaylistTrackCacheModel>> GetPlaylistTracksAsync(BestOfTheWeekPlaylistReference playlist, DateTime date)
        {
            // Keyed by song id, so later rows for the same song only add an artist.
            var tracks = new Dictionary<long, BestOfTheWeekPlaylistTrackCacheModel>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            using (var command = new MySqlCommand(@"SELECT tl.Date, tl.PlaylistId, tl.Storefront, tl.PlaylistIndex, tl.SongId, s.ISRC, s.Name AS TrackName, s.ArtworkUrl,
                                                        a.Id AS ArtistId, COALESCE(a.Name, s.ArtistName) AS ArtistName
                                                    FROM tblAppleMusicBestOfTheWeekPlaylistTrack AS tl
                                                        INNER JOIN tblAppleMusicSong AS s ON s.Id = tl.SongId AND s.Storefront = tl.Storefront
                                                        LEFT JOIN tblAppleMusicSongArtist AS sa ON sa.SongId = s.Id AND sa.Storefront = s.Storefront
                                                        LEFT JOIN tblAppleMusicArtist AS a ON a.Id = sa.ArtistId AND a.Storefront = sa.Storefront
                                                    WHERE tl.Date = @date AND tl.PlaylistId = @playlistId AND tl.Storefront = @storefront
                                                    ORDER BY tl.PlaylistIndex ASC, sa.ArtistOrder ASC", conn))
            {
                command.Parameters.Add("@date", MySqlDbType.Date).Value = date.Date;
                command.Parameters.AddWithValue("@playlistId", playlist.PlaylistId);
                command.Parameters.AddWithValue("@storefront", playlist.Storefront);
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (reader.Read())
                    {
                        var songId = reader.GetLong("SongId");
                        // When a song has no artist link, the left joins give a null ArtistId, so
                        // Id stays null and Name falls back to the song's own ArtistName.
                        var artist = new BestOfTheWeekArtistReference
                        {
                            Name = reader.GetString("ArtistName"),
                            Id = reader.GetLongOrDefault("ArtistId")?.ToString()
                        };
                        // A further row for a song appends its artist in ArtistOrder order and
                        // does not rebuild the track.
                        if (tracks.TryGetValue(songId, out var track))
                        {
                            track.Artists.Add(artist);
                            continue;
                        }

                        // The first row for a song creates the model, with that row's artist as
                        // its first entry.
                        tracks.Add(songId, new BestOfTheWeekPlaylistTrackCacheModel
                        {
                            TrackId = songId.ToString(),
                            PlaylistId = reader.GetString("PlaylistId"),
                            Storefront = reader.GetString("Storefront"),
                            PlaylistIndex = reader.GetInt32("PlaylistIndex"),
                            Date = reader.GetDateTime("Date"),
                            Isrc = reader.GetString("ISRC"),
                            TrackName = reader.GetString("TrackName"),
                            AlbumImageUrl = reader.GetString("ArtworkUrl"),
                            Artists = new List<BestOfTheWeekArtistReference> { artist }
                        });
                    }
                }
            }

            return new List<BestOfTheWeekPlaylistTrackCacheModel>(tracks.Values);
        }
    }
}
