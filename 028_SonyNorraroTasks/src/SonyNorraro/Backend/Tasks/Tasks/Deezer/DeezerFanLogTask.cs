/*
 * Records today's follower counts for Deezer users and playlists, so there is one fan count per
 * entity per day. User ids come from the editorial import users and from Deezer buzz users whose
 * usernames parse as numbers. Playlists come from the stored Deezer playlists. For each, anything
 * that already has a nonzero count for today is skipped. The rest are fetched from the Deezer API
 * and saved in one batch. Buzz users also get their display name, subscriber count and error flag
 * refreshed along the way.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using static System.DateTime;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MoreLinq;
using NLog;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.DeezerAPI;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Playlists.Deezer;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.Deezer
{
    public class DeezerFanLogTask : IScheduledTask
    {
        private readonly DeezerPlaylistManager _deezerPlaylistManager;
        private readonly DeezerApi _deezerApi;
        private readonly DeezerFanLogManager _deezerFanLogManager;
        private readonly BuzzAccountManager _buzzAccountManager;
        private readonly EditorialPlaylistImportManager _editorialPlaylistImportManager;
        private Logger _logger;

        public DeezerFanLogTask(DeezerPlaylistManager deezerPlaylistManager, DeezerApi deezerApi, DeezerFanLogManager deezerFanLogManager, BuzzAccountManager buzzAccountManager, EditorialPlaylistImportManager editorialPlaylistImportManager)
        {
            _deezerPlaylistManager = deezerPlaylistManager;
            _deezerApi = deezerApi;
            _deezerFanLogManager = deezerFanLogManager;
            _buzzAccountManager = buzzAccountManager;
            _editorialPlaylistImportManager = editorialPlaylistImportManager;
            _logger = LogManager.GetLogger(nameof(DeezerFanLogTask));
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(System.Guid scheduledTaskLogId)
        {
            // This is a process-wide setting that allows up to 100 concurrent connections per host
            // for ServicePoint-based HTTP clients, so the parallel API calls below are not held to
            // the default limit.
            ServicePointManager.DefaultConnectionLimit = 100;
            // User fans are fetched and saved before playlist fans are started. A task log is
            // never returned.
            await FetchDeezerUserFans();
            await FetchPlaylistFans();
            _logger.Info("All done!");
            return null;
        }

        private async Task<ConcurrentBag<DeezerFanStat>> FetchDeezerUserFans()
        {
            var deezerUserFanStats = new ConcurrentBag<DeezerFanStat>();

            List<EditorialPlaylistDeezerImportUser> deezerImportUsers = _editorialPlaylistImportManager.GetDeezerImportUsers();
            _logger.Info($"Found {deezerImportUsers.Count} deezer editorial playlist import users in database");

            IEnumerable<BuzzUser> buzzUsers = await _buzzAccountManager.GetBuzzUsersAsync(musicServiceId: (int)Contracts.Definitions.MusicService.Deezer);
            // Buzz usernames are read as Deezer user ids; FilterNull keeps only the ones that were
            // converted to a value.
            List<long> buzzUserIds = buzzUsers.Select(u => u.Username.ToLongOrDefault()).FilterNull().ToList();
            _logger.Info($"Found {buzzUsers.Count()} deezer buzz users in database");
            // Keyed by the raw username string, so lookups below use userId.ToString().
            // ToDictionary throws if two buzz users share a username.
            Dictionary<string, BuzzUser> deezerBuzzUsersLookup = buzzUsers.ToDictionary(k => k.Username, v => v);

            // Import users and buzz users are merged into one id list, so an id in both is fetched
            // once.
            var deezerUsers = buzzUserIds.Union(deezerImportUsers.Select(u => u.UserId)).Distinct().ToList();

            var existingFanStats = await _deezerFanLogManager.GetDeezerUserFansStatsAsync(Today);
            // Only today's rows with a nonzero fan count count as done. For example, if today
            // holds user 5 with 120 fans and user 7 with 0, user 5 is skipped and user 7 is
            // fetched again, so reruns on the same day retry zeros and failures.
            var existingFanStatsUsers = Enumerable.ToHashSet(existingFanStats.Where(p => p.Fans != 0).Select(p => p.DeezerEntityId).Distinct());
            deezerUsers = deezerUsers.Where(u => !existingFanStatsUsers.Contains(u)).ToList();

            // Results go into a ConcurrentBag so the callbacks can add to it without a lock if
            // they overlap.
            await deezerUsers.ForEachAsync(10, async (userId) =>
            {
                _logger.Debug($"Fetching followers (fans) for user {userId}");
                try
                {
                    var deezerUserFollowers = await _deezerApi.GetUserFollowersAsync(userId);
                    deezerUserFanStats.Add(new DeezerFanStat()
                    {
                        Date = Today,
                        DeezerEntityId = userId,
                        Fans = deezerUserFollowers.total
                    });

                    // Only ids that came from buzz users have a lookup entry. Import-only users
                    // get just the fan stat.
                    if (deezerBuzzUsersLookup.ContainsKey(userId.ToString()))
                    {
                        // This second API call is only for the profile name. The follower total
                        // comes from the earlier call.
                        var deezerUser = await _deezerApi.GetUserAsync(userId);
                        BuzzUser buzzUser = deezerBuzzUsersLookup[userId.ToString()];
                        buzzUser.DisplayName = deezerUser.name;
                        buzzUser.Subscribers = deezerUserFollowers?.total;
                        // A successful refresh clears any error flag left by an earlier run. Only
                        // the three named columns are written.
                        buzzUser.Error = false;
                        await _buzzAccountManager.UpdateBuzzUserAsync(buzzUser, new List<string>() { "DisplayName", "Subscribers", "Error" });
                    }
                }
                catch (System.Exception exception)
                {
                    _logger.Error(exception, $"Could not get fans for user: {userId}");
                    ErrorLoggingManager.Instance.LogError(exception);

                    // If the profile call or update fails after the stat was added, the stat is
                    // still saved but the buzz user is flagged with an error.
                    if (deezerBuzzUsersLookup.ContainsKey(userId.ToString()))
                    {
                        BuzzUser buzzUser = deezerBuzzUsersLookup[userId.ToString()];
                        buzzUser.Error = true;
                        await _buzzAccountManager.UpdateBuzzUserAsync(buzzUser, new List<string>() { "Error" });
                    }
                }
            });

            // Everything is written in one call after all fetches finish. When every user was
            // skipped or failed, nothing is written.
            if (deezerUserFanStats.Any())
            {
                _logger.Info("Saving stats for deezer users.");
                await _deezerFanLogManager.AddDeezerUserFansStatsAsync(deezerUserFanStats.ToList());
                _logger.Info("Done saving stats for deezer users.");
            }
            else
            {
                _logger.Debug("No stats to save for deezer users.");
            }

            return deezerUserFanStats;
        }

        private async Task<ConcurrentBag<DeezerFanStat>> FetchPlaylistFans()
        {
            List<DeezerPlaylist> playlists = _deezerPlaylistManager.GetPlaylists();
            _logger.Info($"Found {playlists.Count} deezer playlists in database");

            // Same skip rule as for users: a playlist with a nonzero count stored today is not
            // fetched again.
            var existingFanStats = await _deezerFanLogManager.GetDeezerPlaylistFansStatsAsync(Today);
            var existingFanStatsPlaylists = Enumerable.ToHashSet(existingFanStats.Where(p => p.Fans != 0).Select(p => p.DeezerEntityId).Distinct());
            playlists = playlists.Where(u => !existingFanStatsPlaylists.Contains(u.DeezerId)).ToList();

            var deezerPlaylistFanStats = new ConcurrentBag<DeezerFanStat>();
            
            await playlists.ForEachAsync(10, async (DeezerPlaylist playlist) =>
            {
                _logger.Debug($"Fetching fans for playlist {playlist.DeezerId}");
                try
                {
                    var deezerPlaylist = await _deezerApi.GetPlaylistAsync(playlist.DeezerId);
                    // A null response adds no stat and logs nothing, so the playlist is simply
                    // retried on the next run.
                    if (deezerPlaylist != null)
                    {
                        deezerPlaylistFanStats.Add(new DeezerFanStat()
                        {
                            Date = Today,
                            DeezerEntityId = playlist.DeezerId,
                            Fans = deezerPlaylist.fans
                        });
                    }
                }
                catch (System.Exception exception)
                {
                    _logger.Error(exception, $"Could not get fans for playlist: {playlist.Title}");
                    ErrorLoggingManager.Instance.LogError(exception);
                }
            });

            if (deezerPlaylistFanStats.Any())
            {
                _logger.Info("Saving stats for deezer playlists.");
                await _deezerFanLogManager.AddDeezerPlaylistFansStatsAsync(deezerPlaylistFanStats.ToList());
                _logger.Info("Done saving stats for deezer playlists.");
            }
            else
            {
                _logger.Debug("No stats to save for deezer playlists.");
            }

            return deezerPlaylistFanStats;
        }
    }
}
