/*
 * Runs scheduled tasks through the task runner's entry point and checks both their effects and the
 * log rows they leave. Exit codes are 0 for a task that succeeds, 1 for one that fails and 2 for
 * an unknown task name.
 */
using System;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Sony.Norraro.Database;
using Sony.Norraro.TaskRunner;
using Xunit;

namespace Norraro.Tests
{
    public class TaskRunnerTests
    {
        private static object Scalar(string sql, params object[] args)
        {
            using (var connection = DatabaseHandler.GetOpenConnection())
            {
                var command = new MySqlCommand(sql, connection);
                for (var i = 0; i < args.Length; i++)
                {
                    command.Parameters.AddWithValue("@" + i, args[i]);
                }
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The column name is written into the SQL text while the task name is bound. The newest
        /// run comes first, ordered by start and then by finish time.
        /// </summary>
        private static object LatestLog(string task, string column) =>
            Scalar($"SELECT l.{column} FROM tblScheduledTaskLog l JOIN tblScheduledTask t ON t.Id = l.ScheduledTaskId WHERE t.Name = @0 ORDER BY l.Started DESC, l.Finished DESC LIMIT 1", task);

        [Fact]
        public async Task MostPlaylistedTracksAreCountedAndTheRunIsLogged()
        {
            var id = Guid.NewGuid().ToString("N");
            // A random code built from the GUID keeps this track's total apart from other rows in
            // the toplist table.
            var isrc = "SE" + id.Substring(0, 3).ToUpperInvariant() + "24" + new Random().Next(10000, 99999);
            // The same track goes into two playlists of country se, so its playlist total should
            // be 2.
            foreach (var playlist in new[] { "a", "b" })
            {
                Scalar("INSERT INTO tblSpotifyPlaylist (PlaylistId, PlaylistUri, CountryCode) VALUES (@0, @1, 'se')", id + playlist, "spotify:playlist:" + id + playlist);
                Scalar("INSERT INTO tblSpotifyPlaylistTrackList2 (PlaylistId, TrackId, PlaylistIndex, EarliestAdded) VALUES (@0, @1, 0, @2)", id + playlist, id, DateTime.Today);
            }
            Scalar("INSERT INTO tblSpotifyTrack2 (TrackId, ISRC) VALUES (@0, @1)", id, isrc);

            Assert.Equal(0, await Program.RunAsync("SpotifyMostPlaylistedTrackTask"));

            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT TotalPlaylists FROM tblSpotifyPlaylistTrackToplistTotal WHERE isrc = @0", isrc)));
            Assert.NotNull(LatestLog("SpotifyMostPlaylistedTrackTask", "Finished"));
            Assert.False(Convert.ToBoolean(LatestLog("SpotifyMostPlaylistedTrackTask", "Error")));
            // The data log of the latest run must record at least one row.
            Assert.True(Convert.ToInt32(Scalar("SELECT d.Rows FROM tblScheduledTaskDataLog d WHERE d.ScheduledTaskLogId = @0", LatestLog("SpotifyMostPlaylistedTrackTask", "Id"))) >= 1);
        }

        [Fact]
        public async Task FailingTaskIsLoggedWithItsErrorAndExitsNonZero()
        {
            // The test expects this task to fail here, exit with 1 and leave an error flag and
            // message in its latest log row.
            Assert.Equal(1, await Program.RunAsync("SyncStagingDatabaseTask"));

            Assert.True(Convert.ToBoolean(LatestLog("SyncStagingDatabaseTask", "Error")));
            Assert.StartsWith("Could not sync table", (string)LatestLog("SyncStagingDatabaseTask", "ErrorMessage"));
            Assert.Equal(2, await Program.RunAsync("NoSuchTask"));
        }
    }
}
