/*
 * Copies selected tables from the dbSony_dbo database into dbSonyStaging on the same MySQL server
 * by piping a mysqldump process into a mysql process. ExecuteAsync calls RunDbSyncScriptAsync,
 * which copies each table in turn through CopyTableAsync. Each copy reads the host and credentials
 * from the db connection string and throws when the pipeline does not succeed, which stops any
 * later tables.
 */
using NLog;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using Medallion.Shell;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.LastModified;
using Sony.Norraro.Core.SpotifyBrowse;
using Sony.Norraro.Core.SpotifyRegion;
using Sony.Norraro.Core.TopLists;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.Globalization.v3;
using Sony.Norraro.Utility;

namespace Sony.Norraro.Tasks.Tasks
{
    public class SyncStagingDatabaseTask : IScheduledTask
    {
        private readonly IApplicationInstanceManager _applicationInstanceManager;
        private readonly SpotifyBrowseManager _spotifyBrowseManager;
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly SpotifyRegionManager _spotifyRegionManager;
        private readonly LastModifiedManager _lastModifiedManager;
        private readonly ScheduledTaskManager _scheduledTaskManager;
        private readonly MarketGlobalizationHandler _marketGlobalizationHandler;
        private readonly TopListManager _topListManager;
        private readonly DistributedCacheHandler _distributedCacheHandler;
        private readonly NLog.Logger _logger;

        public SyncStagingDatabaseTask(IApplicationInstanceManager applicationInstanceManager, SpotifyBrowseManager spotifyBrowseManager, EditorialPlaylistManager editorialPlaylistManager, SpotifyRegionManager spotifyRegionManager, LastModifiedManager lastModifiedManager, ScheduledTaskManager scheduledTaskManager, MarketGlobalizationHandler marketGlobalizationHandler, TopListManager topListManager, DistributedCacheHandler distributedCacheHandler)
        {
            _applicationInstanceManager = applicationInstanceManager;
            _spotifyBrowseManager = spotifyBrowseManager;
            _editorialPlaylistManager = editorialPlaylistManager;
            _spotifyRegionManager = spotifyRegionManager;
            _lastModifiedManager = lastModifiedManager;
            _scheduledTaskManager = scheduledTaskManager;
            _marketGlobalizationHandler = marketGlobalizationHandler;
            _topListManager = topListManager;
            _distributedCacheHandler = distributedCacheHandler;
            _logger = LogManager.GetLogger("ClearDBSyncCacheTask");
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            _logger.Debug("Start");
            var latestSyncDate = DateTime.Today.AddDays(-30);

            _logger.Info("Begin syncing tables.");
            await RunDbSyncScriptAsync(latestSyncDate);
            _logger.Info("Done syncing tables.");
            _logger.Debug("Done");

            return null;
        }

        private async Task RunDbSyncScriptAsync(DateTime latestSyncDate)
        {
            // Both tables are copied in full with drop and recreate, so each staging copy is
            // replaced rather than merged; they run one after another in this order.
            await CopyTableAsync("BuzzUser", null, true);
            await CopyTableAsync("tblAppleMusicCurator", null, true);
        }

        /// <summary>
        /// Builds argument lists for both tools and runs them as a pipeline. With dropAndRecreate
        /// false, the dump has no DROP or CREATE statements, so rows go into the existing staging
        /// table; a non-null where limits the dumped rows.
        /// </summary>
        private async Task CopyTableAsync(string table, string where = null, bool dropAndRecreate = true)
        {
            MySqlConnectionStringBuilder mySqlCon = new MySqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["db"].ConnectionString);
            var host = mySqlCon.Server;
            var userName = mySqlCon.UserID;
            var userPassword = mySqlCon.Password;

            // Without these settings, the tools are looked up by name on the process PATH.
            var mysqldumpPath = ConfigurationManager.AppSettings["MysqldumpPath"] ?? "mysqldump";
            var mysqlPath = ConfigurationManager.AppSettings["MysqlPath"] ?? "mysql";

            List<string> mysqldumpArgs = new List<string>();
            mysqldumpArgs.Add("--host=" + host);
            mysqldumpArgs.Add("--user=" + userName);
            mysqldumpArgs.Add("--password=" + userPassword);
            // For transactional tables, --single-transaction reads a consistent snapshot without
            // locking. --quick streams rows instead of buffering the whole table. --insert-ignore
            // emits INSERT IGNORE, so rows whose key already exists in the target are skipped.
            mysqldumpArgs.Add("--single-transaction");
            mysqldumpArgs.Add("--quick"); // use for larger data sets
            mysqldumpArgs.Add("--lock-tables=false");
            mysqldumpArgs.Add("--default-character-set=utf8mb4");
            mysqldumpArgs.Add("--insert-ignore");

            if (!dropAndRecreate)
            {
                mysqldumpArgs.Add("--add-drop-table=false");
                mysqldumpArgs.Add("--no-create-info");
            }

            if (where != null)
            {
                // Passed as one argument, so the condition needs no shell quoting.
                mysqldumpArgs.Add("--where=" + where);
            }

            // Positional arguments: the source database, then the table to dump.
            mysqldumpArgs.Add("dbSony_dbo");
            mysqldumpArgs.Add(table);

            List<string> mysqlArgs = new List<string>();
            mysqlArgs.Add("--host=" + host);
            mysqlArgs.Add("--user=" + userName);
            mysqlArgs.Add("--password=" + userPassword);
            mysqlArgs.Add("--default-character-set=utf8mb4");
            mysqlArgs.Add("--quick");
            // The dump output is replayed into this staging database.
            mysqlArgs.Add("dbSonyStaging");

            if (string.IsNullOrWhiteSpace(where))
            {
                _logger.Info("Syncing table " + table + ".");
            }
            else
            {
                _logger.Info("Syncing table " + table + ". With where-statement:" + where);
            }

            // The pipe operator feeds the standard output of mysqldump into the standard input of
            // mysql; awaiting Task waits for the whole pipeline to finish.
            var command = await (Command.Run(mysqldumpPath, mysqldumpArgs) | Command.Run(mysqlPath, mysqlArgs)).Task;
            // Error output is logged even when the pipeline succeeds, so an error line here alone
            // does not mean the copy failed.
            if (!string.IsNullOrWhiteSpace(command.StandardError))
            {
                _logger.Error("stdErr:" + command.StandardError);
            }

            if (!string.IsNullOrWhiteSpace(command.StandardOutput))
            {
                _logger.Info(command.StandardOutput);
            }

            // A failed pipeline throws, which ends the task before any following table is copied.
            if (!command.Success)
            {
                throw new Exception("Could not sync table " + table + "!");
            }
        }
    }
}
