/*
 * Records and reads daily Deezer fan counts for playlists and users in two MySQL log tables, with
 * DeezerFanStat as the row shape for both inserts and reads. Each add method builds a single
 * multi-row INSERT IGNORE with numbered parameters and runs it on a writable connection. Each get
 * method opens a read-only connection, runs one SELECT and maps every returned row into a fresh
 * list. Every method opens and disposes its own connection, so the methods share no state beyond
 * the fixed culture and can be called in any order.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Playlists.Deezer
{
    /// <summary>
    /// One fan count for one Deezer entity on one day; the same shape serves the playlist table and
    /// the user table.
    /// </summary>
    [Serializable]
    public class DeezerFanStat
    {
        /// <summary>
        /// Holds a playlist id or a user id, depending on which add or get method fills or reads
        /// it.
        /// </summary>
        public long DeezerEntityId { get; set; }

        public int Fans { get; set; }

        public DateTime Date { get; set; }
    }

    public class DeezerFanLogManager
    {
        /// <summary>
        /// Fixes how days are written to the database regardless of the machine's culture; the
        /// Swedish short date pattern gives a year-month-day string.
        /// </summary>
        private readonly CultureInfo _defaultCulture = CultureInfo.GetCultureInfo("sv-SE");

        public async Task AddDeezerPlaylistFansStatsAsync(List<DeezerFanStat> deezerFanStats)
        {
            using (var conn =
                await Database.DatabaseHandler.GetOpenConnectionAsync())
            {
                // The VALUES list gets one numbered group per stat, so two stats give " (@id0,
                // @fans0, @day0), (@id1, @fans1, @day1)"; INSERT IGNORE lets MySQL skip rows that
                // would break a unique key instead of failing the whole batch.
                var q = string.Format("INSERT IGNORE INTO tblDeezerPlaylistFansLog (intDeezerPlaylistId, intFans, datDay) VALUES ") +
                        string.Join(",", deezerFanStats.Select((p, i) => string.Format(" (@id{0}, @fans{0}, @day{0})", i)));
                var cmd = conn.CreateCommand();
                cmd.CommandText = q;
                // Parameter names must use the same index i as the SELECT projection above so each
                // placeholder finds its value.
                for (var i = 0; i < deezerFanStats.Count; i++)
                {
                    cmd.Parameters.AddWithValue("@id" + i, deezerFanStats[i].DeezerEntityId);
                    cmd.Parameters.AddWithValue("@fans" + i, deezerFanStats[i].Fans);
                    // Only the day part is sent, formatted as text, so any time of day on Date is
                    // dropped.
                    cmd.Parameters.AddWithValue("@day" + i, deezerFanStats[i].Date.ToString("d", _defaultCulture));
                }
                await cmd.ExecuteNonQueryAsync();
            }
        }
       
        /// <summary>
        /// Returns every playlist fan row whose datDay equals the given value; an empty list means
        /// no rows matched.
        /// </summary>
        public async Task<List<DeezerFanStat>> GetDeezerPlaylistFansStatsAsync(DateTime day)
        {
            var fans = new List<DeezerFanStat>();
            using (var conn =
               await Database.DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var q = @"SELECT intDeezerPlaylistId, intFans, datDay FROM tblDeezerPlaylistFansLog WHERE datDay = @datDay";
                var cmd = conn.CreateCommand();
                cmd.CommandText = q;
                cmd.Parameters.AddWithValue("datDay", day);
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        fans.Add(new DeezerFanStat() {DeezerEntityId = reader.GetInt32(0), Fans = reader.GetInt32(1), Date = reader.GetDateTime(2)});
                    }
                }
            }
            return fans;
        }

        /// <summary>
        /// Joins the playlist fan log with DeezerPlaylist on the Deezer id and keeps rows for
        /// playlists whose creator is the given user, covering all logged days of those playlists.
        /// </summary>
        public async Task<List<DeezerFanStat>> GetDeezerPlaylistFansStatsForUserAsync(int deezerUserId)
        {
            var fans = new List<DeezerFanStat>();
            using (var conn =
                await Database.DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var q = @"SELECT l.intDeezerPlaylistId, l.intFans, l.datTimestamp FROM tblDeezerPlaylistFansLog AS l  INNER JOIN DeezerPlaylist AS dp ON l.intDeezerPlaylistID = dp.DeezerId  WHERE dp.CreatorId = @deezerUserId";
                var cmd = conn.CreateCommand();
                cmd.CommandText = q;
                cmd.Parameters.AddWithValue("@deezerUserId", deezerUserId);
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        fans.Add(new DeezerFanStat() { DeezerEntityId = reader.GetInt32(0), Fans = reader.GetInt32(1), Date = reader.GetDateTime(2) });
                    }
                }
            }
            return fans;
        }

        /// <summary>
        /// Same batching scheme as the playlist insert, but writes to the user fan log table.
        /// </summary>
        public async Task AddDeezerUserFansStatsAsync(List<DeezerFanStat> deezerFanStats)
        {
            using (var conn =
                await Database.DatabaseHandler.GetOpenConnectionAsync())
            {
                var q = string.Format("INSERT IGNORE INTO tblDeezerUserFansLog (intDeezerUserId, intFans, datDay) VALUES ") +
                        string.Join(",", deezerFanStats.Select((p, i) => string.Format(" (@id{0}, @fans{0}, @day{0})", i)));
                var cmd = conn.CreateCommand();
                cmd.CommandText = q;
                for (var i = 0; i < deezerFanStats.Count; i++)
                {
                    cmd.Parameters.AddWithValue("@id" + i, deezerFanStats[i].DeezerEntityId);
                    cmd.Parameters.AddWithValue("@fans" + i, deezerFanStats[i].Fans);
                    cmd.Parameters.AddWithValue("@day" + i, deezerFanStats[i].Date.ToString("d", _defaultCulture));
                }
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns all logged rows for one user, with no day filter.
        /// </summary>
        public async Task<List<DeezerFanStat>> GetDeezerUserFansStatsAsync(int deezerUserId)
        {
            var fans = new List<DeezerFanStat>();
            using (var conn =
                await Database.DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var q = @"SELECT intDeezerUserId, intFans, datTimestamp FROM tblDeezerUserFansLog WHERE intDeezerUserId = @deezerUserId";
                var cmd = conn.CreateCommand();
                cmd.CommandText = q;
                cmd.Parameters.AddWithValue("@deezerUserId", deezerUserId);
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        fans.Add(new DeezerFanStat() { DeezerEntityId = reader.GetInt32(0), Fans = reader.GetInt32(1), Date = reader.GetDateTime(2) });
                    }
                }
            }
            return fans;
        }

        /// <summary>
        /// Day-filtered counterpart of the user read, matching datDay exactly.
        /// </summary>
        public async Task<List<DeezerFanStat>> GetDeezerUserFansStatsAsync(DateTime day)
        {
            var fans = new List<DeezerFanStat>();
            using (var conn =
               await Database.DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var q = @"SELECT intDeezerUserId, intFans, datDay FROM tblDeezerUserFansLog WHERE datDay = @datDay";
                var cmd = conn.CreateCommand();
                cmd.CommandText = q;
                cmd.Parameters.AddWithValue("datDay", day);
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        fans.Add(new DeezerFanStat() { DeezerEntityId = reader.GetInt32(0), Fans = reader.GetInt32(1), Date = reader.GetDateTime(2) });
                    }
                }
            }
            return fans;
        }
    }
}
