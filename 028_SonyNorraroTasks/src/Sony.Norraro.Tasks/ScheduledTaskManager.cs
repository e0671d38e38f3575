/*
 * Stores and reads the run history of scheduled tasks in MySQL. A run is registered with
 * LogTaskStartedAsync under a Guid the caller chooses and closed with LogTaskFinishedAsync using
 * the same Guid. Per-data entries for that run are inserted with AddTaskDataLogAsync, which fills
 * in their generated Id, and are later rewritten by that Id with UpdateTaskDataLogAsync. Tasks
 * themselves are looked up or created by key, and the latest successful run can be read back by
 * task name. Each method opens its own connection and disposes it before returning.
 */
using MySql.Data.MySqlClient;
using Sony.Norraro.Database;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks
{
    public class ScheduledTaskManager
    {
        /// <summary>
        /// The caller supplies the log Id, so it must be unique per run, and it is the key
        /// LogTaskFinishedAsync later uses; the start time is the current UTC time.
        /// </summary>
        public async Task LogTaskStartedAsync(ScheduledTask scheduledTask, Guid scheduledTaskLogId)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmd = new MySqlCommand(@"INSERT INTO tblScheduledTaskLog (Id, ScheduledTaskId, Started) VALUES (@Id, @scheduledTaskId, @started)", conn);
                cmd.Parameters.AddWithValue("@Id", scheduledTaskLogId);
                cmd.Parameters.AddWithValue("@scheduledTaskId", scheduledTask.Id);
                cmd.Parameters.AddWithValue("@started", DateTime.UtcNow);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Only updates an existing row: if no start was logged for this Id, no row matches and
        /// nothing is written.
        /// </summary>
        public async Task LogTaskFinishedAsync(Guid scheduledTaskLogId, ScheduledTaskLog log)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmd = new MySqlCommand(
                    @"UPDATE tblScheduledTaskLog SET finished=@finished, Error=@error, ErrorMessage=@errorMessage WHERE Id=@scheduledTaskLogId",
                    conn);
                cmd.Parameters.AddWithValue("@scheduledTaskLogId", scheduledTaskLogId);
                cmd.Parameters.AddWithValue("@finished", DateTime.UtcNow);
                cmd.Parameters.AddWithValue("@error", log.Error);
                cmd.Parameters.AddWithValue("@errorMessage", log.ErrorMessage);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Inserts the data log row and copies the auto-increment Id that MySQL generated back onto
        /// the same object, which is then returned; UpdateTaskDataLogAsync needs that Id.
        /// </summary>
        public async Task<ScheduledTaskDataLog> AddTaskDataLogAsync(ScheduledTaskDataLog dataLog)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var dataLogCmd = new MySqlCommand(
                    @"INSERT INTO tblScheduledTaskDataLog (ScheduledTaskLogId, DataId, Started, Finished, RepresentationDate, DataSource, `Rows`, FailedRows, Error, ErrorMessage) VALUES (@ScheduledTaskLogId, @dataId, @started, @finished, @representationDate, @dataSource, @rows, @failedRows, @error, @errorMessage) ",
                    conn);
                dataLogCmd.Parameters.AddWithValue("@scheduledTaskLogId", dataLog.ScheduledTaskLogId);
                dataLogCmd.Parameters.AddWithValue("@dataId", dataLog.DataId);
                dataLogCmd.Parameters.AddWithValue("@started", dataLog.Started);
                dataLogCmd.Parameters.AddWithValue("@Finished", dataLog.Finished);
                dataLogCmd.Parameters.AddWithValue("@representationDate", dataLog.RepresentationDate);
                dataLogCmd.Parameters.AddWithValue("@dataSource", dataLog.DataSource);
                dataLogCmd.Parameters.AddWithValue("@rows", dataLog.Rows);
                dataLogCmd.Parameters.AddWithValue("@failedRows", dataLog.FailedRows);
                dataLogCmd.Parameters.AddWithValue("@error", dataLog.Error);
                dataLogCmd.Parameters.AddWithValue("@errorMessage", dataLog.ErrorMessage);
                await dataLogCmd.ExecuteNonQueryAsync();
                // LastInsertedId is a long and is narrowed to int here to match the Id property.
                dataLog.Id = (int)dataLogCmd.LastInsertedId;
            }

            return dataLog;
        }

        /// <summary>
        /// Rewrites every column except ScheduledTaskLogId and DataId for the row with dataLog.Id.
        /// The object must first have been through AddTaskDataLogAsync; with the default Id of 0 it
        /// targets the row with Id 0.
        /// </summary>
        public async Task UpdateTaskDataLogAsync(ScheduledTaskDataLog dataLog)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmd = new MySqlCommand(
                    @"UPDATE tblScheduledTaskDataLog SET Started = @started, Finished = @finished, RepresentationDate = @representationDate, DataSource = @dataSource, `Rows` = @rows, FailedRows = @failedRows, Error = @error, ErrorMessage = @errorMessage WHERE Id = @dataLogId",
                    conn);
                cmd.Parameters.AddWithValue("@dataLogId", dataLog.Id);
                cmd.Parameters.AddWithValue("@started", dataLog.Started);
                cmd.Parameters.AddWithValue("@Finished", dataLog.Finished);
                cmd.Parameters.AddWithValue("@representationDate", dataLog.RepresentationDate);
                cmd.Parameters.AddWithValue("@dataSource", dataLog.DataSource);
                cmd.Parameters.AddWithValue("@rows", dataLog.Rows);
                cmd.Parameters.AddWithValue("@failedRows", dataLog.FailedRows);
                cmd.Parameters.AddWithValue("@error", dataLog.Error);
                cmd.Parameters.AddWithValue("@errorMessage", dataLog.ErrorMessage);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns the task whose ParameterId equals key and creates it when it is missing. A new
        /// task gets key as both its Name and its ParameterId, so GetLatestFinishedLogAsync, which
        /// matches on name, finds it by the same key.
        /// </summary>
        public async Task<ScheduledTask> GetOrAddScheduledTaskAsync(string key)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmd = new MySqlCommand(@"SELECT Id, Name FROM tblScheduledTask WHERE ParameterId=@parameterId",
                    conn);
                cmd.Parameters.AddWithValue("@parameterId", key);
                var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    var id = reader.GetInt32(0);
                    var name = reader.GetString(1);
                    var task = new ScheduledTask
                    {
                        Id = id,
                        Name = name
                    };
                    // The reader is closed before returning, and before the insert below, because
                    // a MySQL connection cannot run another command while a reader on it is still
                    // open.
                    reader.Close();
                    return task;
                }

                reader.Close();

                // task does not exists -> insert
                var addCmd = new MySqlCommand(
                    @"INSERT INTO tblScheduledTask (Name, ParameterId) VALUES (@parameterId, @parameterId)", conn);
                addCmd.Parameters.AddWithValue("@parameterId", key);
                await addCmd.ExecuteNonQueryAsync();

                var newTask = new ScheduledTask
                {
                    Id = (int)addCmd.LastInsertedId,
                    Name = key
                };

                return newTask;
            }
        }

        /// <summary>
        /// Returns the most recent run of the named task that has finished with Error = 0, or null
        /// when there is none; runs still in progress or marked as errors are ignored. Matching is
        /// on tblScheduledTask.Name, not ParameterId.
        /// </summary>
        public async Task<ScheduledTaskLog> GetLatestFinishedLogAsync(string scheduledTaskName)
        {
            const string query =
                @"SELECT tl.Finished, tl.Error, tl.ErrorMessage FROM tblScheduledTaskLog AS tl INNER JOIN tblScheduledTask AS t ON tl.ScheduledTaskId = t.id WHERE t.name = @scheduledTaskName AND tl.finished IS NOT NULL AND Error = 0 ORDER BY Finished DESC LIMIT 1";

            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            using (var cmd = new MySqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@scheduledTaskName", scheduledTaskName);
                using (var dataReader = await cmd.ExecuteReaderAsync())
                {
                    if (dataReader.Read())
                    {
                        var finished = dataReader.GetUtcDateTime("Finished");
                        // Because the query filters on Error = 0, the value read here is always
                        // false.
                        var error = dataReader.GetBoolean("Error");
                        var errorMessage = dataReader.GetString("ErrorMessage");

                        return new ScheduledTaskLog
                        {
                            Finished = finished,
                            Error = error,
                            ErrorMessage = errorMessage
                        };
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// A scheduled task row as loaded or created by GetOrAddScheduledTaskAsync: its database Id and
    /// its name.
    /// </summary>
    public class ScheduledTask
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class ScheduledTaskLog
    {
        /// <summary>
        /// DataLogs starts as an empty list so callers can add entries without a null check.
        /// </summary>
        public ScheduledTaskLog()
        {
            DataLogs = new List<ScheduledTaskDataLog>();
        }

        /// <summary>
        /// Null until a finish time is known; GetLatestFinishedLogAsync always sets it.
        /// </summary>
        public DateTimeOffset? Finished { get; set; }
        public bool Error { get; set; }
        public string ErrorMessage { get; set; }

        public List<ScheduledTaskDataLog> DataLogs { get; set; }
    }

    public class ScheduledTaskDataLog
    {
        /// <summary>
        /// Sets the fields needed for the insert. Id stays 0 until AddTaskDataLogAsync assigns the
        /// generated one, and the remaining values keep their defaults until they are set.
        /// </summary>
        public ScheduledTaskDataLog(string dataId, DateTimeOffset started, Guid scheduledTaskLogId)
        {
            DataId = dataId;
            Started = started;
            ScheduledTaskLogId = scheduledTaskLogId;
        }

        public int Id { get; set; }
        public Guid ScheduledTaskLogId { get; set; }
        public string DataId { get; set; }
        public DateTimeOffset Started { get; set; }
        public DateTimeOffset Finished { get; set; }
        public DateTime RepresentationDate { get; set; }
        public string DataSource { get; set; }
        public int Rows { get; set; }
        public int FailedRows { get; set; }
        public bool Error { get; set; }
        public string ErrorMessage { get; set; }
    }
}
