/*
 * Stores and reads daily playlist follower counts in tblSpotifyPlaylistFollowerHistory. Writes go
 * row by row as upserts over one writable connection. Reads open a read-only connection and return
 * either per-playlist rows or follower sums grouped by date, for a set of playlists or for all
 * playlists of one user. Playlist id lists become numbered SQL parameters through two private
 * helpers, which must agree on names and order. The class holds no state, so each call stands
 * alone.
 */
namespace Sony.Norraro.Core.EditorialPlaylists
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using MySql.Data.MySqlClient;
    using Sony.Norraro.Contracts.Entities;
    using Sony.Norraro.Database;

    public class EditorialPlaylistStatsFactory
    {
        public async Task AddPlaylistSubscriberStatisticsAsync(List<PlaylistStat> playlistStats)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                foreach (var stat in playlistStats)
                {
                    // Each stat gets its own command, all on the same connection and with no
                    // transaction, so a failure partway leaves the earlier rows written. When a
                    // row collides with an existing unique key, only Followers is overwritten
                    // instead of the insert failing.
                    var cmd = new MySqlCommand("INSERT INTO tblSpotifyPlaylistFollowerHistory (PlaylistId, Date, Followers) VALUES (@playlistId, @date, @followers) " +
                                               "ON DUPLICATE KEY UPDATE Followers = VALUES(Followers)", conn);
                    cmd.Parameters.AddWithValue("@playlistId", stat.PlaylistId);
                    // Truncating to midnight gives every write made on the same day the same Date
                    // value.
                    cmd.Parameters.AddWithValue("@date", stat.Date.Date);
                    cmd.Parameters.AddWithValue("@followers", stat.Subscribers);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        public async Task<List<PlaylistStat>> GetStatsAsync(List<string> playlistIds, DateTime startDate, DateTime endDate)
        {
            var stats = new List<PlaylistStat>();
            // An empty id list would produce an empty IN () clause, which is invalid SQL. The
            // method therefore returns early without opening a connection.
            if (!playlistIds.Any())
            {
                return stats;
            }

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand("SELECT PlaylistId, Date, Followers FROM tblSpotifyPlaylistFollowerHistory " +
                                           $"WHERE PlaylistId IN ({this.FormatPlaylistIdParameters(playlistIds)}) AND Date >= @startDate AND Date <= @endDate ORDER BY Date", conn);
                this.AddPlaylistIdParameters(cmd, playlistIds);
                // Only the start is truncated to midnight, so rows from the whole first day are
                // included. The end bound keeps its time as given.
                cmd.Parameters.AddWithValue("@startDate", startDate.Date);
                cmd.Parameters.AddWithValue("@endDate", endDate);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        stats.Add(new PlaylistStat
                        {
                            PlaylistId = reader.GetString("PlaylistId"),
                            Date = reader.GetDateTime("Date"),
                            Subscribers = (uint)reader.GetLongOrFallback("Followers", 0)
                        });
                    }
                }
            }

            return stats;
        }

        public async Task<Dictionary<DateTime, uint>> GetCombinedPlaylistStatsAsync(List<SpotifyLink> playlists, DateTime startDate, DateTime? endDate)
        {
            // Duplicate links resolve to the same id, and Distinct keeps one, so each id is bound
            // only once.
            var playlistIds = playlists.Select(p => p.ExtractPlaylistID()).Distinct().ToList();
            var combined = new Dictionary<DateTime, uint>();
            if (!playlistIds.Any())
            {
                return combined;
            }

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand("SELECT Date, SUM(Followers) AS Followers FROM tblSpotifyPlaylistFollowerHistory " +
                                           $"WHERE PlaylistId IN ({this.FormatPlaylistIdParameters(playlistIds)}) AND Date >= @startDate AND (@endDate IS NULL OR Date <= @endDate) " +
                                           "GROUP BY Date ORDER BY Date", conn);
                this.AddPlaylistIdParameters(cmd, playlistIds);
                cmd.Parameters.AddWithValue("@startDate", startDate.Date);
                // A null end is sent as DBNull, which makes the @endDate IS NULL test true and
                // removes the upper bound.
                cmd.Parameters.AddWithValue("@endDate", endDate ?? (object)DBNull.Value);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // GROUP BY makes each date unique. For example, two playlists with 100 and
                        // 50 followers on one day give a single entry of 150.
                        combined[reader.GetDateTime("Date")] = (uint)reader.GetLongOrFallback("Followers", 0);
                    }
                }
            }

            return combined;
        }

        public async Task<List<CombinedStat>> GetCombinedPlaylistStatsAsync(string spotifyUsername, DateTime? startDate, DateTime? endDate)
        {
            var combined = new List<CombinedStat>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // The join keeps only history rows whose playlist has this User in
                // tblSpotifyPlaylist. Both date bounds are optional in the same DBNull way, and
                // the sums stay as long with no uint cast.
                var cmd = new MySqlCommand("SELECT h.Date, SUM(h.Followers) AS Followers FROM tblSpotifyPlaylistFollowerHistory AS h " +
                                           "INNER JOIN tblSpotifyPlaylist AS p ON p.PlaylistId = h.PlaylistId " +
                                           "WHERE p.User = @user AND (@startDate IS NULL OR h.Date >= @startDate) AND (@endDate IS NULL OR h.Date <= @endDate) " +
                                           "GROUP BY h.Date ORDER BY h.Date", conn);
                cmd.Parameters.AddWithValue("@user", spotifyUsername);
                cmd.Parameters.AddWithValue("@startDate", startDate?.Date ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@endDate", endDate ?? (object)DBNull.Value);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        combined.Add(new CombinedStat
                        {
                            Timestamp = reader.GetDateTime("Date"),
                            Subscribers = reader.GetLongOrFallback("Followers", 0)
                        });
                    }
                }
            }

            return combined;
        }

        private string FormatPlaylistIdParameters(List<string> playlistIds)
        {
            // For three ids this yields "@playlistId0,@playlistId1,@playlistId2".
            // AddPlaylistIdParameters binds the same names by the same index, so the two methods
            // must change together.
            return string.Join(",", playlistIds.Select((p, index) => "@playlistId" + index));
        }

        private void AddPlaylistIdParameters(MySqlCommand cmd, List<string> playlistIds)
        {
            for (int index = 0; index < playlistIds.Count; index++)
            {
                cmd.Parameters.AddWithValue("@playlistId" + index, playlistIds[index]);
            }
        }
    }
}
