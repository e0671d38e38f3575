/*
 * Stores Apple Music songs, artists and song-to-artist links in MySQL and reads them back by
 * storefront. Each write builds one multi-row INSERT as text and runs it on a connection from
 * DatabaseHandler. String values are escaped and quoted through SafeGetStringValueParameter or
 * MySqlHelper.EscapeString, and numbers are written as plain text. The artist write and the
 * song-artist write run inside a transaction that rolls back and rethrows on any failure. The
 * reads find songs whose album or artist rows are absent, look up ISRC codes by song id, and build
 * full songs with an ordered artist list from joined rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using MoreLinq;
using MySql.Data.MySqlClient;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.Database;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.AppleMusic
{
    public class AppleMusicSongManager
    {
        /// <summary>
        /// Upserts a batch of songs in one statement. Null or empty input returns before any
        /// connection is opened, because the statement needs at least one row tuple in its VALUES
        /// list.
        /// </summary>
        public async Task AddOrUpdateSongsAsync(IEnumerable<AppleMusicSong> localAppleMusicSongs)
        {
            // Materialized once, so the emptiness check and the loop below each walk this list
            // rather than enumerating the caller's sequence again.
            var appleMusicSongs = localAppleMusicSongs?.ToList();
            if (appleMusicSongs == null || !appleMusicSongs.Any())
            {
                return;
            }

            // {0} is replaced by the comma-joined row tuples. On a key collision the listed
            // columns take the incoming values, while Id and Storefront, which are not in the
            // update list, stay as stored.
            var query = "INSERT IGNORE INTO tblAppleMusicSong (Id, Storefront, Name, ArtistId, ArtistName, AlbumId, ArtworkUrl, ComposerName, TrackNumber, Duration, DiscNumber, ISRC, ReleaseDate) VALUES {0} ON DUPLICATE KEY UPDATE Name = VALUES(Name), ArtistId = VALUES(ArtistId), ArtistName = VALUES(ArtistName), AlbumId = VALUES(AlbumId), ArtworkUrl = VALUES(ArtworkUrl), ComposerName = VALUES(ComposerName), TrackNumber = VALUES(TrackNumber), Duration = VALUES(Duration), DiscNumber = VALUES(DiscNumber), ISRC = VALUES(Isrc), ReleaseDate = Values(ReleaseDate) ";

            var values = new List<string>();

            // DistinctBy keeps the first song seen for each Id. If a batch holds two entries with
            // the same Id, only the first contributes a tuple and the second entry's values are
            // not written.
            foreach (AppleMusicSong appleMusicSong in appleMusicSongs.DistinctBy(t => t.Id))
            {
                // Builds one tuple in the column order of the INSERT list. Strings become quoted
                // escaped literals or NULL, while ids and counts are written as their number text.
                // ReleaseDate uses the sv-SE short date pattern, which gives a year-month-day
                // string with hyphens, or NULL when it has no value.
                var value = "(" + string.Join(",", appleMusicSong.Id, SafeGetStringValueParameter(appleMusicSong.Storefront), SafeGetStringValueParameter(appleMusicSong.Name), appleMusicSong.ArtistId, SafeGetStringValueParameter(appleMusicSong.ArtistName), appleMusicSong.AlbumId, SafeGetStringValueParameter(appleMusicSong.ArtworkUrl), SafeGetStringValueParameter(appleMusicSong.ComposerName), appleMusicSong.TrackNumber, appleMusicSong.Duration, appleMusicSong.DiscNumber, SafeGetStringValueParameter(appleMusicSong.Isrc), appleMusicSong.ReleaseDate.HasValue ? SafeGetStringValueParameter(appleMusicSong.ReleaseDate.Value.ToString("d", System.Globalization.CultureInfo.GetCultureInfo("sv-SE"))) : "NULL") + ")";

                values.Add(value);
            }

            // string.Format fills the single {0} placeholder; the query text has no other braces,
            // so nothing else in it needs escaping.
            query = string.Format(query, string.Join(",", values));

            // Unlike AddOrUpdateSongArtistConnectionsAsync, this statement runs without the retry
            // policy or an explicit transaction.
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                using (var cmd = new MySqlCommand(query, conn))
                {
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Inserts the artists for one storefront as (storefront, Id, Name) tuples in a single
        /// statement. There is no ON DUPLICATE clause, and INSERT IGNORE skips any row whose key
        /// already exists, so existing artists keep their stored name.
        /// </summary>
        public async Task AddOrUpdateArtistsAsync(string storefront, IEnumerable<AppleMusicArtist> localAppleMusicArtists)
        {
            var query = "INSERT IGNORE INTO tblAppleMusicArtist (Storefront, Id, Name) VALUES ";

            var values = localAppleMusicArtists.Select(a => "(" + string.Join(",", "'" + MySqlHelper.EscapeString(storefront) + "'", a.Id, "'" + MySqlHelper.EscapeString(a.Name) + "'") + ")").ToList();

            query += string.Join(",", values);

            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // The commit happens only after the insert succeeds; any exception rolls the
                // transaction back and is rethrown to the caller.
                using (MySqlTransaction tran = await conn.BeginTransactionAsync())
                {
                    try
                    {
                        using (var cmd = new MySqlCommand(query, conn, tran))
                        {
                            await cmd.ExecuteNonQueryAsync();
                            tran.Commit();
                        }
                    }
                    catch (Exception)
                    {
                        tran.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a string into an SQL literal for the hand-built INSERT statements. Null becomes
        /// the bare keyword NULL; any other value is passed through MySqlHelper.EscapeString and
        /// wrapped in single quotes.
        /// </summary>
        private static string SafeGetStringValueParameter(string value)
        {
            if (value == null)
            {
                return "NULL";
            }

            return "'" + MySqlHelper.EscapeString(value) + "'";
        }

        /// <summary>
        /// Maps song id to ISRC for one storefront. Songs with a NULL ISRC, or with no stored row,
        /// are absent from the map. A null or empty id list returns an empty map without querying.
        /// The ids are inlined as numbers into the IN list, while storefront is bound as a
        /// parameter.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<long, string>> GetISRCAsync(string storefront, System.Collections.Generic.List<long> songIds)
        {
            var result = new System.Collections.Generic.Dictionary<long, string>();
            if (songIds == null || !System.Linq.Enumerable.Any(songIds))
            {
                return result;
            }

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var query = "SELECT Id, ISRC FROM tblAppleMusicSong WHERE storefront = @storefront AND id IN (" + string.Join(",", songIds) + ") AND isrc IS NOT NULL";
                using (var cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("storefront", storefront);
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            result.Add(reader.GetInt64(0), reader.GetString(1));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces a song's artist links in one storefront by deleting its existing rows and then
        /// inserting one row per ArtistIds entry, with ArtistOrder set to the entry's zero-based
        /// position. For example, ArtistIds [10, 20] yields (storefront, songId, 10, 0) and
        /// (storefront, songId, 20, 1). The whole body runs under MySqlRetryPolicyAsync, so a
        /// retried attempt opens a fresh connection and transaction and starts again from the
        /// delete.
        /// </summary>
        public async Task AddOrUpdateSongArtistConnectionsAsync(string storefront, AppleMusicSong song)
        {
            await FaultHandlingPolicy.MySqlRetryPolicyAsync.ExecuteAsync(async () =>
            {
                using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
                {
                    using (MySqlTransaction tran = await conn.BeginTransactionAsync())
                    {
                        try
                        {
                            using (var delCmd = new MySqlCommand("DELETE FROM tblAppleMusicSongArtist WHERE Storefront = @storefront AND SongId=@songId", conn, tran))
                            {
                                delCmd.Parameters.AddWithValue("@songId", song.Id);
                                delCmd.Parameters.AddWithValue("@storefront", storefront);
                                await delCmd.ExecuteNonQueryAsync();
                            }

                            var query = "INSERT IGNORE INTO tblAppleMusicSongArtist (Storefront, SongId, ArtistId, ArtistOrder) VALUES ";

                            var values = new List<string>();

                            values.AddRange(song.ArtistIds.Select((artistId, index) => "(" + string.Join(",", "'" + MySqlHelper.EscapeString(storefront) + "'", song.Id, artistId, index) + ")"));

                            query += string.Join(",", values);

                            using (var addCmd = new MySqlCommand(query, conn, tran))
                            {
                                await addCmd.ExecuteNonQueryAsync();
                            }

                            // The commit comes after both statements, so the delete and the insert
                            // take effect together or, on failure, not at all.
                            tran.Commit();
                        }
                        catch (Exception)
                        {
                            tran.Rollback();
                            throw;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns song ids grouped by lower-cased storefront for songs whose album row is absent,
        /// or that have a link to an artist id with no artist row. A song with no link rows at all
        /// also matches, because the left joins then leave ar.id NULL. A song with several link
        /// rows can match on more than one of them, so its id may appear more than once in its
        /// list.
        /// </summary>
        public async Task<Dictionary<string, List<long>>> GetSongsMissingDataAsync()
        {
            var songIdsByStorefront = new Dictionary<string, List<long>>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var query = "SELECT s.id, s.storefront FROM tblAppleMusicSong AS s " +
                            "LEFT JOIN tblAppleMusicSongArtist AS sa ON s.Id = sa.SongId AND s.storefront = sa.storefront " +
                            "LEFT JOIN tblAppleMusicArtist AS ar ON sa.ArtistId = ar.id AND ar.storefront = sa.Storefront " +
                            "LEFT JOIN tblAppleMusicAlbum AS al ON s.albumId = al.id AND al.storefront = s.Storefront WHERE ar.id IS NULL OR al.id IS NULL";
                using (var cmd = new MySqlCommand(query, conn))
                {
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var songId = reader.GetInt64(0);
                            var storefront = reader.GetString(1);
                            // Lower-casing puts storefront values that differ only in letter case
                            // under one key.
                            storefront = storefront.ToLowerInvariant();
                            if (!songIdsByStorefront.ContainsKey(storefront))
                            {
                                songIdsByStorefront.Add(storefront, new List<long>());
                            }
                            songIdsByStorefront[storefront].Add(songId);
                        }
                    }
                }
            }

            return songIdsByStorefront;
        }

        /// <summary>
        /// Same grouping as GetSongsMissingDataAsync but checks only for an absent album row. The
        /// query is capped at 100000 rows with no ORDER BY, so when more songs qualify, MySQL
        /// decides which ones are returned.
        /// </summary>
        public async Task<Dictionary<string, List<long>>> GetSongsWithoutAlbumAsync()
        {
            var songIdsByStorefront = new Dictionary<string, List<long>>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var query = "SELECT s.id, s.storefront FROM tblAppleMusicSong AS s " +
                            "LEFT JOIN tblAppleMusicAlbum AS a ON s.albumId = a.id AND s.storefront = a.storefront WHERE a.id IS NULL LIMIT 100000";
                using (var cmd = new MySqlCommand(query, conn))
                {
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var songId = reader.GetInt64(0);
                            var storefront = reader.GetString(1);
                            storefront = storefront.ToLowerInvariant();
                            if (!songIdsByStorefront.ContainsKey(storefront))
                            {
                                songIdsByStorefront.Add(storefront, new List<long>());
                            }
                            songIdsByStorefront[storefront].Add(songId);
                        }
                    }
                }
            }

            return songIdsByStorefront;
        }

        /// <summary>
        /// Loads full songs for one storefront. The query returns one row per song-artist link,
        /// ordered by song id and then artist order. These rows are folded into one
        /// AppleMusicFullSong per id, whose Artists list keeps that order. An empty id list returns
        /// an empty list without querying.
        /// </summary>
        public async Task<List<AppleMusicFullSong>> GetSongsAsync(string storefront, List<long> songIds)
        {
            var result = new List<AppleMusicFullSong>();
            if (!System.Linq.Enumerable.Any(songIds))
            {
                return result;
            }

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // COALESCE falls back to the song's own artistName when no artist row joins. A
                // song with no link rows still produces one row, with a NULL artistId.
                var query = "SELECT s.id, s.storefront, s.name, s.albumId, s.artworkUrl, s.composerName, s.trackNumber, s.duration, s.discNumber, s.isrc, a.id as artistId, COALESCE(a.name, s.artistname) as artistName, sa.artistOrder " +
                "FROM tblAppleMusicSong AS s LEFT JOIN tblAppleMusicSongArtist AS sa ON sa.songId = s.id AND sa.storefront = s.storefront LEFT JOIN tblAppleMusicArtist AS a ON a.storefront = sa.storefront AND a.Id = sa.artistId " +
                "WHERE s.storefront = @storefront AND s.id IN (" + string.Join(",", songIds) + ") " +
                "ORDER BY s.id, sa.artistOrder";
                var tempSongs = new Dictionary<long, AppleMusicFullSong>();
                using (var cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("storefront", storefront);
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var songId = reader.GetLong("id");
                            // A NULL artistId becomes 0, so a song without links gets a single
                            // reference with ArtistId 0 and the song's stored artist name.
                            var artist = new Data.AppleMusicArtistReference()
                            {
                                ArtistId = reader.GetLongOrDefault("artistId") ?? 0,
                                Name = reader.GetString("artistName")
                            };

                            // Later rows for the same song only append their artist. For rows (5,
                            // order 0, A) and (5, order 1, B), song 5 gets Artists [A, B], and its
                            // ArtistId and ArtistName come from A on the first row.
                            var song = tempSongs.GetValueOrDefault(songId);
                            if (song != null)
                            {
                                song.Artists.Add(artist);
                                continue;
                            }

                            song = new Data.AppleMusicFullSong()
                            {
                                Id = songId,
                                Storefront = reader.GetString("storefront"),
                                Name = reader.GetString("name"),
                                AlbumId = reader.GetLong("albumId"),
                                ArtworkUrl = reader.GetString("artworkUrl"),
                                ComposerName = reader.GetString("composerName"),
                                TrackNumber = reader.GetInt32("trackNumber"),
                                Duration = reader.GetInt32("duration"),
                                DiscNumber = reader.GetInt32("DiscNumber"),
                                Isrc = reader.GetString("isrc"),
                                ArtistId = artist.ArtistId,
                                ArtistName = artist.Name,
                                Artists = new List<Data.AppleMusicArtistReference>()
                        {
                            artist
                        }
                            };
                            tempSongs.Add(songId, song);
                        }
                    }
                }
                return tempSongs.Values.ToList();
            }
        }
    }
}
