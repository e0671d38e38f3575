/*
 * Reads and rewrites the stored track list of a playlist, and upserts audio features per track, in
 * a MySQL database. GetTrackListAsync loads one playlist's rows into UpdatePlaylistTrack objects
 * through a read-only connection. SetSpotifyTrackList replaces those rows in one transaction by
 * deleting them and then running a single multi-row insert. SaveAudioFeaturesForTracksAsync writes
 * all features in one multi-row insert that overwrites rows whose key already exists. Both inserts
 * are built as SQL text: strings pass through MySqlHelper.EscapeString, and nullable values pass
 * through the SafeGetValue overloads, which return either a literal or the keyword null.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using MySql.Data.MySqlClient;
using Sony.Norraro.Database;
using Sony.Norraro.Playlists.Models;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Playlists.Spotify
{
    public class SpotifyPlaylistFactory
    {
        private readonly IFormatProvider _defaultCulture = CultureInfo.GetCultureInfo("sv-SE");
        /// <summary>
        /// A date becomes quoted round-trip ("O") text; a missing date becomes the unquoted keyword
        /// null, so the column receives SQL NULL.
        /// </summary>
        private string SafeGetValue(DateTime? nullable) => nullable.HasValue ? $"'{nullable.Value.ToString("O", _defaultCulture)}'" : "null";
        private string SafeGetValue(double? nullable)
        {
            // Forcing "." keeps a value such as 0.5 from being written as 0,5, which inside a
            // VALUES tuple would split into two values.
            var format = new NumberFormatInfo { NumberDecimalSeparator = "." };
            return nullable.HasValue ? nullable.Value.ToString(format) : "null";
        }
 
        public async Task<List<UpdatePlaylistTrack>> GetTrackListAsync(string playlistId)
        {
            var tracklistItems = new List<UpdatePlaylistTrack>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // There is no ORDER BY, so row order comes from the database; the position of each
                // track is carried by PlaylistIndex.
                var selectCommand = new MySqlCommand("SELECT tl.PlaylistIndex, tl.trackId, tl.Added, tl.EarliestAdded FROM tblSpotifyPlaylistTrackList2 tl WHERE tl.PlaylistId = @playlistId ", conn);
                selectCommand.Parameters.AddWithValue("@playlistId", playlistId);
                using (var reader = await selectCommand.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Only the track id is filled in on the track; no other track data is
                        // stored in this table.
                        var trackItem = new UpdatePlaylistTrack()
                        {
                            Track = new GeneralSpotifyTrack
                            {
                                Id = reader.GetString("trackId")
                            },
                            PlaylistIndex = reader.GetInt32("playlistIndex"),
                            Added = reader.GetDateTimeOrDefault("added"),
                            EarliestAdded = reader.GetDateTimeOrDefault("earliestAdded")

                        };
                        tracklistItems.Add(trackItem);
                    }
                }
            }
            return tracklistItems;
        }

        public async Task SetSpotifyTrackList(string playlistId, List<UpdatePlaylistTrack> tracks)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            using (var tran = await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadUncommitted))
            {
                try
                {
                    // Deleting first makes this call a full replacement: with null or empty
                    // tracks, the playlist is left with no rows at all.
                    var deleteCommand = new MySqlCommand("DELETE FROM tblSpotifyPlaylistTrackList2 WHERE playlistId=@playlistId", conn, tran);
                    deleteCommand.Parameters.Add(new MySqlParameter("@playlistId", playlistId));
                    await deleteCommand.ExecuteNonQueryAsync();

                    if (tracks != null && tracks.Any())
                    {
                        var sql = $"INSERT INTO tblSpotifyPlaylistTrackList2 (PlaylistId, TrackId, PlaylistIndex, EarliestAdded, Added) VALUES ";
                        var sb = new List<string>();

                        foreach (var track in tracks)
                        {
                            // The tuple order must match the column list above: playlist, track,
                            // index, EarliestAdded, Added.
                            var item =
                                $"({"'" + MySqlHelper.EscapeString(playlistId) + "'"}," +
                                $"{"'" + MySqlHelper.EscapeString(track.Track.Id) + "'"}," +
                                $"{track.PlaylistIndex}," +
                                $"{SafeGetValue(track.EarliestAdded) ?? ""}," +
                                $"{SafeGetValue(track.Added) ?? ""})";
                            sb.Add(item);
                        }

                        // Two tracks give "... VALUES (...),(...)", so the whole list goes to the
                        // database in one statement.
                        sql += string.Join(",",sb);
                        var insertCommand = new MySqlCommand(sql, conn, tran);
                        await insertCommand.ExecuteNonQueryAsync();
                    }
                    // Commit runs only after both the delete and the insert succeed.
                    tran.Commit();
                }
                catch (Exception)
                {
                    // Any failure undoes the delete as well, so the previous track list remains,
                    // and the exception is rethrown to the caller.
                    tran.Rollback();
                    throw;
                }
            }
        }

        public async Task SaveAudioFeaturesForTracksAsync(IEnumerable<TrackAudioFeature> audioFeatures)
        {
            // Null entries are dropped, and the result is materialized once so that Any and Select
            // do not enumerate the caller's sequence again.
            audioFeatures = audioFeatures.Where(a => a != null).ToArray();
            // Returning early avoids opening a connection and avoids an insert with an empty
            // VALUES list.
            if (!audioFeatures.Any())
            {
                return;
            }

            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // {0} receives the comma-joined tuples; when a TrackId already exists, every
                // feature column is overwritten with the incoming value.
                var sql = "INSERT IGNORE INTO tblSpotifyTrack2 (TrackId, Danceability, Energy, `Key`, Loudness, Mode, Speechiness, Acousticness, Instrumentalness, Liveness, Valence, Tempo) VALUES {0} ON DUPLICATE KEY UPDATE Danceability = VALUES(Danceability), Energy = VALUES(Energy), `Key` = VALUES(`Key`), Loudness = VALUES(Loudness), Mode = VALUES(Mode), Speechiness = VALUES(Speechiness), Acousticness = VALUES(Acousticness), Instrumentalness = VALUES(Instrumentalness), Liveness = VALUES(Liveness), Valence = VALUES(Valence), Tempo = VALUES(Tempo)";
                var vals = audioFeatures.Select(a =>
                {
                    return $"({"'" + MySqlHelper.EscapeString(a.id) + "'"}," +
                           $"{SafeGetValue(a.danceability)}," +
                           $"{SafeGetValue(a.energy)}," +
                           $"{SafeGetValue(a.key)}," +
                           $"{SafeGetValue(a.loudness)}," +
                           $"{SafeGetValue(a.mode)}," +
                           $"{SafeGetValue(a.speechiness)}," +
                           $"{SafeGetValue(a.acousticness)}," +
                           $"{SafeGetValue(a.instrumentalness)}," +
                           $"{SafeGetValue(a.liveness)}," +
                           $"{SafeGetValue(a.valence)}," +
                           $"{SafeGetValue(a.tempo)})";
                }).ToList();
                
                // The tuples are passed as a format argument and not as part of the format string,
                // so any braces inside them are not parsed as placeholders.
                sql = string.Format(sql, string.Join(",", vals));

                // The statement runs without a transaction, because the upsert is one single
                // statement.
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
    }
}
