/*
 * Imports the owned public Spotify playlists of every buzz import user into playlist tracking,
 * skipping playlists on the Spotify ignore list. ImportBuzzPlaylistsAsync gathers usernames from
 * two sources through GetUsersToImportFromAsync and loads the ignored ids once. For each user,
 * GetOwnPublicPlaylistsAsync fetches and filters the playlists, and BuildPlaylistReference maps
 * them to tracking references, which are saved per user. Failures are contained per user. The
 * returned task log holds one data log whose row count is the number of users.
 */
using MoreLinq;
using NLog;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.Playlists;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility.Extensions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class ImportBuzzPlaylists : IScheduledTask
    {
        private readonly BuzzManager _buzzManager;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly ScheduledTaskManager _scheduledTaskManager;
        private readonly IgnoredPlaylistsManager _ignoredPlaylistsManager;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly BuzzAccountManager _buzzAccountManager;

        private readonly Logger _logger;

        public ImportBuzzPlaylists(BuzzManager buzzManager, SpotifyWebApi spotifyWebApi,
            BuzzAccountManager buzzAccountManager, ScheduledTaskManager scheduledTaskManager, IgnoredPlaylistsManager ignoredPlaylistsManager, SpotifyPlaylistManager spotifyPlaylistManager)
        {
            this._buzzManager = buzzManager;
            _spotifyWebApi = spotifyWebApi;
            _scheduledTaskManager = scheduledTaskManager;
            _ignoredPlaylistsManager = ignoredPlaylistsManager;
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _buzzAccountManager = buzzAccountManager;

            _logger = LogManager.GetLogger("ImportBuzzPlaylists");
        }
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            return await ImportBuzzPlaylistsAsync(scheduledTaskLogId);
        }
        private async Task<ScheduledTaskLog> ImportBuzzPlaylistsAsync(Guid scheduledTaskLogId)
        {
            ScheduledTaskLog taskLog = new ScheduledTaskLog();

            var dataLog = new ScheduledTaskDataLog("ImportSpotifyBuzzPlaylist", DateTimeOffset.UtcNow, scheduledTaskLogId);
            var importUsers = await GetUsersToImportFromAsync();


            var latestComplete = await _scheduledTaskManager.GetLatestFinishedLogAsync(nameof(ImportBuzzPlaylists));

            var ignoredPlaylists = await _ignoredPlaylistsManager.GetIgnoredPlaylistsAsync(MusicService.Spotify);
            // A hash set gives fast lookups for every playlist of every user; the Distinct before
            // it only removes duplicate ids.
            var ignoredPlaylistIds = Enumerable.ToHashSet(ignoredPlaylists.Select(p => p.PlaylistId).Distinct());

            try
            {
                // Sets the process-wide default per-host connection limit, which applies to
                // service points created after this assignment, not just to this task.
                ServicePointManager.DefaultConnectionLimit = 25;
                // Each user's playlists are saved as soon as they are fetched, so a failure for a
                // later user leaves earlier users' playlists already stored.
                await importUsers.ForEachAsync(10, async spotifyUsername =>
                {
                    // This inner catch keeps one user's failure from ending the loop; the outer
                    // catch handles what escapes outside the per-user callback.
                    try
                    {
                        var playlists = await GetOwnPublicPlaylistsAsync(spotifyUsername);
                        // Filters by id against the ignore set loaded before the loop; a user
                        // whose playlists are all ignored falls into the else branch and logs as
                        // if none were found.
                        var playlistsToSave = playlists.Where(p => !ignoredPlaylistIds.Contains(p.PlaylistId)).ToList();
                        if (playlistsToSave.Any())
                        {
                            _logger.Debug($"Begin saving {playlistsToSave.Count} playlists for user: {spotifyUsername}");
                            await _spotifyPlaylistManager.AddSpotifyPlaylistsForTrackingAsync(playlistsToSave);
                        }
                        else
                        {
                            _logger.Debug("Could not find any playlists for user {0}", spotifyUsername);
                        }

                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Got error importing playlists for " + spotifyUsername);
                    }
                });
            }
            catch (Exception top)
            {
                _logger.Error(top, "Exception: {0}", top);
                Sony.Norraro.ErrorLogging.ErrorLoggingManager.Instance.LogError(top);
            }


            _logger.Info("Ended ImportBuzzPlaylists");

            dataLog.Finished = DateTimeOffset.UtcNow;
            // Counts users attempted, not playlists saved: with 3 users and 40 playlists, Rows is
            // 3.
            dataLog.Rows = importUsers.Count();
            taskLog.DataLogs.Add(dataLog);
            return taskLog;
        }

        /// <summary>
        /// Merges legacy import users with Spotify buzz accounts flagged ImportPlaylists; a name in
        /// both lists appears once, but Distinct is case-sensitive, so names differing only in case
        /// give two entries.
        /// </summary>
        private async Task<List<string>> GetUsersToImportFromAsync()
        {
            _logger.Info("Begin ImportBuzzPlaylists");

            var oldImportUsers = _buzzManager.GetBuzzImportUsers();
            _logger.Debug("Found " + oldImportUsers.Count() + " old import users.");

            var importFrom = new List<string>();
            importFrom.AddRange(oldImportUsers.Select(p => p.SpotifyUserName));

            var newImportUsers = await _buzzAccountManager.GetBuzzUsersAsync(buzzCategoryId: null, musicServiceId: (int)MusicService.Spotify);
            importFrom.AddRange(newImportUsers.Where(p => {
                return p.ImportPlaylists;
            }).Select(p => p.Username));

            return importFrom.Distinct().ToList();
        }

        /// <summary>
        /// Never returns null: a null or empty API result, or any exception, yields an empty list,
        /// which the caller logs as no playlists found.
        /// </summary>
        private async Task<List<SpotifyPlaylistTrackingReference>> GetOwnPublicPlaylistsAsync(string spotifyUsername)
        {
            try
            {
                _logger.Debug("Begin GetPublicPlaylists for user: {0}", spotifyUsername);
                var pp = await _spotifyWebApi.GetAllPublicPlaylistsAsync(spotifyUsername, "items(id,name,owner.id),total");
                if (pp != null && pp.Any())
                {
                    _logger.Debug("Found {0} playlists for {1}", pp.Count, spotifyUsername);
                    // Keeps only playlists whose owner id matches the username, ignoring case,
                    // dropping playlists by other owners.
                    var ownPlaylists = pp.Where(p => p.owner.id.Equals(spotifyUsername, StringComparison.InvariantCultureIgnoreCase)).ToList();
                    _logger.Debug("Found {0} own playlists for {1}", ownPlaylists.Count, spotifyUsername);
                    return ownPlaylists.Select(p => BuildPlaylistReference(p)).ToList();
                }
            }
            catch (Exception e)
            {
                // The error goes to the shared error log as well as to NLog, then falls through to
                // the empty list below.
                Sony.Norraro.ErrorLogging.ErrorLoggingManager.Instance.LogError(e);
                _logger.Error(e, "Could not get playlist for user {0}", spotifyUsername);
            }

            return new List<SpotifyPlaylistTrackingReference>();


        }

        /// <summary>
        /// The null-conditional owner?.id allows a missing owner, though items from
        /// GetOwnPublicPlaylistsAsync already had owner.id read by its filter.
        /// </summary>
        private SpotifyPlaylistTrackingReference BuildPlaylistReference(PlaylistItem playlistItem)
        {
            return new SpotifyPlaylistTrackingReference
            {
                PlaylistId = playlistItem.id,
                Name = playlistItem.name,
                User = playlistItem.owner?.id,
                SaveTracklist = true,
            };
        }
    }


}
