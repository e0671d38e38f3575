/*
 * Synchronizes each active playlist sync definition in two passes. The first pass runs every
 * active definition. The second reloads the active list and reruns only those whose Id the first
 * pass did not return as successful, which covers definitions added during the run and ones that
 * failed. SyncPlaylistsAsync does the work for each definition and returns the successful ones. It
 * catches and logs each failure, so one bad definition does not stop the rest.
 */
using NLog;
using MoreLinq;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.PlaylistSynchronization;
using Sony.Norraro.PlaylistSynchronization.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks
{
    public class PlaylistSynchronizationTask : IScheduledTask
    {
        private readonly PlaylistSynchronizationManager _playlistSynchronizationManager;
        private readonly IServiceAccountManager _serviceAccountManager;
        private readonly Logger _logger;

        public PlaylistSynchronizationTask(PlaylistSynchronizationManager playlistSynchronizationManager, IServiceAccountManager serviceAccountManager)
        {
            _playlistSynchronizationManager = playlistSynchronizationManager;
            _serviceAccountManager = serviceAccountManager;
            _logger = LogManager.GetLogger("PlaylistSynchronization");
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            _logger.Info("Begin playlist sync");

            var playlistSyncs = _playlistSynchronizationManager.GetPlaylistSynchronizations(null, true).ToList();
            _logger.Info("Found {0} playlist sync definitions", playlistSyncs.Count);

            var processedDailyPlaylistSyncs = await SyncPlaylistsAsync(playlistSyncs);

            // Check if any new playlist syncs has been added or failed during the sync
            var updatedPlaylistSyncs = _playlistSynchronizationManager.GetPlaylistSynchronizations(null, onlyActive: true)
                .ToList();
            // Compares by Id only. Example: a first pass over Ids 1, 2, 3 where 2 fails returns
            // {1, 3}; if the reload yields 1, 2, 3, 4, the second pass gets 2 and 4.
            var unprocessedPlaylistSyncs = updatedPlaylistSyncs.ExceptBy(processedDailyPlaylistSyncs, synchronization => synchronization.Id)
                                                               .ToList();
            _logger.Info("Found {0} playlist sync definitions that had been added during the run or failed",
                         unprocessedPlaylistSyncs.Count);

            // The second pass result is not kept, so a definition that fails again is only logged
            // until the next scheduled run.
            await SyncPlaylistsAsync(unprocessedPlaylistSyncs);

            _logger.Info("Done with playlist sync");

            return null;
        }

        private async Task<List<PlaylistSynchronization.Data.PlaylistSynchronization>> SyncPlaylistsAsync(List<PlaylistSynchronization.Data.PlaylistSynchronization> playlistSyncs)
        {
            var processedPlaylistSyncs = new List<PlaylistSynchronization.Data.PlaylistSynchronization>();

            foreach (var playlist in playlistSyncs)
            {
                try
                {
                    // Reloads the definition by Id so that a sync disabled or changed since the
                    // list was read is handled in its current state.
                    var playlistSyncToUse = _playlistSynchronizationManager.GetPlaylistSynchronization(playlist.Id);

                    if (!playlistSyncToUse.Active)
                    {
                        _logger.Debug("Playlist sync has been disabled, skipping.");
                        continue;
                    }
                    _logger.Debug("Synchronizing playlist {0} to {1}", playlistSyncToUse.FromPlaylistId,
                                 playlistSyncToUse.ToPlaylistId);

                    var toServiceAccount = _serviceAccountManager.GetServiceAccount(playlistSyncToUse.ToServiceAccountId);
                    var result = await _playlistSynchronizationManager.ExecutePlaylistSyncAsync(playlistSyncToUse, toServiceAccount);

                    // Only results without error text count as processed; skipped inactive
                    // definitions, results with error text and thrown exceptions are all left out
                    // of the returned list.
                    if (string.IsNullOrWhiteSpace(result.ErrorText))
                    {
                        processedPlaylistSyncs.Add(playlistSyncToUse);
                    }
                }
                catch (Exception e)
                {
                    // Each failure goes to both the shared error log and this task's logger, then
                    // the loop moves on to the next definition.
                    ErrorLoggingManager.Instance.LogError(e);
                    _logger.Error("Error when synchronizing playlistSync with id {0}, exception: {1}", playlist.Id, e);
                }
            }

            return processedPlaylistSyncs;
        }
    }
}
