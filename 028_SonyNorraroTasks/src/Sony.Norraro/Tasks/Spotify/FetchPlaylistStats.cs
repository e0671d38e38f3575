/*
 * Collects the current Spotify follower count for each active, non-ignored playlist marked for
 * tracklist saving, then stores it as today's stat and on the playlist row. It then derives
 * follower trends and mails the day's log. ExecuteAsync runs the steps in a fixed order: load ids
 * from MySQL, fetch followers concurrently through the Spotify Web API with one sequential retry
 * pass, stamp the PlaylistStat last-modified date, clear Buzz import user caches, compute trends
 * two ways, and send the log file. The trend steps read back the stats written earlier in the same
 * run, so they must follow the fetch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.LastModified;
using Sony.Norraro.Database;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Playlists;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    /// <summary>
    /// Holds only injected managers and a logger and keeps no per-run state in fields, so each
    /// ExecuteAsync call starts again from what the database holds.
    /// </summary>
    public class FetchPlaylistStats : IScheduledTask
    {
        private readonly LastModifiedManager _lastModifiedManager;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly EditorialPlaylistStatsManager _editorialPlaylistStatsManager;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly BuzzManager _buzzManager;
        private readonly BuzzAccountManager _buzzAccountManager;
        private readonly IgnoredPlaylistsManager _ignoredPlaylistsManager;

        private readonly Logger _logger;

        public FetchPlaylistStats(LastModifiedManager lastModifiedManager, SpotifyWebApi spotifyWebApi, EditorialPlaylistManager editorialPlaylistManager, EditorialPlaylistStatsManager editorialPlaylistStatsManager, SpotifyPlaylistManager spotifyPlaylistManager, BuzzManager buzzManager, BuzzAccountManager buzzAccountManager, IgnoredPlaylistsManager ignoredPlaylistsManager)
        {
            this._lastModifiedManager = lastModifiedManager;
            this._spotifyWebApi = spotifyWebApi;
            this._editorialPlaylistManager = editorialPlaylistManager;
            this._editorialPlaylistStatsManager = editorialPlaylistStatsManager;
            this._spotifyPlaylistManager = spotifyPlaylistManager;
            this._buzzManager = buzzManager;
            this._buzzAccountManager = buzzAccountManager;
            this._ignoredPlaylistsManager = ignoredPlaylistsManager;
            // Entries are written under this fixed logger name, not one taken from the class type.
            this._logger = LogManager.GetLogger("FetchPlaylistStats");
        }

        /// <summary>
        /// Runs one full pass; scheduledTaskLogId is not read and the method returns null.
        /// </summary>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            #region Prepare to get stats

            this._logger.Info("Begin loading playlists from db");
            Stopwatch loadDbTime = Stopwatch.StartNew();
            // Ids are read once up front, so playlists added while the task runs are picked up
            // only by a later run.
            List<string> playlistIds = await this.GetPlaylistIdsToProcessAsync(DateTime.Today);
            loadDbTime.Stop();
            this._logger.Info(string.Format("Loaded sony playlists from db. Took {0} ms", loadDbTime.ElapsedMilliseconds));

            //Adjust for potentially more than two simultaneous web requests from Norraro to a given server.
            ServicePointManager.DefaultConnectionLimit = 100;

            #endregion

            #region Get stats

            // The connection limit set above matches the 100 concurrent operations used in
            // FetchStatsAsync.
            Stopwatch playlistInfo = Stopwatch.StartNew();
            this._logger.Info(String.Format("Fetching for {0} playlists.", playlistIds.Count));
            await this.FetchStatsAsync(playlistIds);
            this._logger.Info("Done with fetching. ");
            playlistInfo.Stop();
            this._logger.Info(String.Format("Collecting and saving stats took {0}s", playlistInfo.Elapsed.TotalSeconds));

            // Set even when individual playlists failed, because FetchStatsAsync catches and logs
            // per-playlist errors instead of throwing.
            this._logger.Info("Setting lastmodified to {0}", DateTime.Now);
            await this.SetLastModifiedAsync();

            this._logger.Info("Clearing cache");
            this.ClearCacheForBuzzImportUsers();

            #endregion

            // Both trend calculations share one try block, so if the per-playlist pass throws, the
            // table-level pass is skipped. The run still goes on to mail the log.
            try
            {
                this._logger.Info("Begin calculate trend");
                // Receives the full id list, including ids beyond the first 1000 that
                // FetchStatsAsync does not fetch; trends for those come from stats stored on
                // earlier runs.
                await this.CalculateRecentChangesAsync(playlistIds);
                await this.CalculateRecentChangesNewAsync();
                this._logger.Info("Done calculating trend");
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Could not calculate recent changes.");
            }

            this._logger.Info("Mailing log file");
            this.MailLogFile();

            this._logger.Info("Done with all!");

            return null;
        }

        /// <summary>
        /// Selects playlists that are not removed, have SaveTracklist set and have no Spotify
        /// ignore entry. The LEFT JOIN on the ignore table followed by the IS NULL test keeps only
        /// playlists without a matching ignore row.
        /// </summary>
        private async Task<List<string>> GetPlaylistIdsToProcessAsync(DateTime today)
        {
            List<string> playlistIds = new List<string>();
            using (MySqlConnection conn = DatabaseHandler.GetOpenConnection())
            {
                MySqlCommand cmd = conn.CreateCommand();

                cmd.CommandText = "SELECT p.playlistId " +
                                  "FROM tblSpotifyPlaylist AS p " +
                                  "LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId " +
                                  "LEFT JOIN tblSpotifyPlaylistFollowerHistory AS f ON f.playlistId = p.playlistId AND f.date = @date " +
                                  "WHERE p.Removed=0 AND ip.playlistId IS NULL AND p.SaveTracklist = 1 ";
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                cmd.Parameters.AddWithValue("@date", today);

                using (DbDataReader sqlReader = await cmd.ExecuteReaderAsync())
                {
                    while (await sqlReader.ReadAsync())
                    {
                        // Column 0 is playlistId; a NULL there would make GetString throw and end
                        // the load.
                        playlistIds.Add(sqlReader.GetString(0));
                    }
                }
            }
            return playlistIds;
        }


        /// <summary>
        /// Rebuilds the follower snapshot table in one statement. For each active, non-ignored
        /// playlist it joins the history rows for today and for 1, 7, 14, 28 and 56 days back,
        /// leaving a column NULL when that day has no row. Unlike the id query, it does not require
        /// SaveTracklist, so playlists not fetched today get a NULL current count.
        /// </summary>
        private async Task CalculateRecentChangesNewAsync()
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // GROUP BY collapses the joins to one row per playlist URI. Rows whose key already
                // exists are overwritten with the new values through ON DUPLICATE KEY UPDATE.
                string query =
                    "INSERT IGNORE INTO tblSpotifyPlaylistFollowers (PlaylistUri, PlaylistId, Followers, Followers1dayAgo, Followers7daysAgo, Followers14daysAgo, Followers28daysAgo, Followers56daysAgo) " +
                    "SELECT p.PlaylistUri, p.playlistId, l1.Followers, l2.Followers as Followers1dayAgo, l3.Followers as Followers7dayAgo, l4.Followers as Followers14daysAgo, l5.Followers as Followers28daysAgo, l6.Followers as Followers56daysAgo " +
                    "FROM tblSpotifyPlaylist AS p " +
                    "LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId " +
                    "LEFT JOIN tblSpotifyPlaylistFollowerHistory As l1 ON p.PlaylistId = l1.PlaylistId AND l1.Date = @today " +
                    "LEFT JOIN tblSpotifyPlaylistFollowerHistory As l2 ON p.PlaylistId = l2.PlaylistId AND l2.Date = @dayAgo1 " +
                    "LEFT JOIN tblSpotifyPlaylistFollowerHistory As l3 ON p.PlaylistId = l3.PlaylistId AND l3.Date = @dayAgo7 " +
                    "LEFT JOIN tblSpotifyPlaylistFollowerHistory As l4 ON p.PlaylistId = l4.PlaylistId AND l4.Date = @dayAgo14 " +
                    "LEFT JOIN tblSpotifyPlaylistFollowerHistory As l5 ON p.PlaylistId = l5.PlaylistId AND l5.Date = @dayAgo28 " +
                    "LEFT JOIN tblSpotifyPlaylistFollowerHistory As l6 ON p.PlaylistId = l6.PlaylistId AND l6.Date = @dayAgo56 " +
                    "WHERE p.removed = 0 AND ip.playlistID IS NULL GROUP BY p.PlaylistUri " +
                    "ON DUPLICATE KEY UPDATE " +
                    "Followers = VALUES(Followers), Followers1dayAgo = VALUES(Followers1dayAgo), Followers7daysAgo = VALUES(Followers7daysAgo), Followers14daysAgo = VALUES(Followers14daysAgo), Followers28daysAgo = VALUES(Followers28daysAgo), Followers56daysAgo = VALUES(Followers56daysAgo) ";

                MySqlCommand cmd = new MySqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                // All offsets are whole days from local midnight, so they line up with history
                // rows stamped with DateTime.Today by FetchStatsAsync. Example: on day D, @dayAgo7
                // is D minus 7 at 00:00.
                cmd.Parameters.AddWithValue("@today", DateTime.Today);
                cmd.Parameters.AddWithValue("@dayAgo1", DateTime.Today.AddDays(-1));
                cmd.Parameters.AddWithValue("@dayAgo7", DateTime.Today.AddDays(-7));
                cmd.Parameters.AddWithValue("@dayAgo14", DateTime.Today.AddDays(-14));
                cmd.Parameters.AddWithValue("@dayAgo28", DateTime.Today.AddDays(-28));
                cmd.Parameters.AddWithValue("@dayAgo56", DateTime.Today.AddDays(-56));

                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Fetches followers for at most the first 1000 ids, running the callback concurrently up
        /// to the limit below, then retries failures one at a time. Each success is written twice:
        /// once as the playlist's current follower count and once as a dated stat row.
        /// </summary>
        private async Task FetchStatsAsync(List<string> playlistIds)
        {
            const int maxSimultaneousOperations = 100;

            int totalPlaylists = playlistIds.Count;
            List<string> failedSpotifyLinks = new List<string>();
            int index = 0;
            // Captured once so every stat in the main pass carries the same date even if the run
            // crosses midnight; the retry pass reads DateTime.Today again instead.
            DateTime date = DateTime.Today;

            await playlistIds.Take(1000).ForEachAsync(maxSimultaneousOperations, async (playlistId) =>
            {
                // Blank ids and the literal "starred" are skipped and are not queued for retry.
                if (String.IsNullOrWhiteSpace(playlistId) || playlistId.Equals("starred"))
                {
                    this._logger.Warn("Playlist {0} is not valid", playlistId);
                    return;
                }
                try
                {
                    this._logger.Info("Getting stats for {0} of {1}. Uri: {2}", index, totalPlaylists, playlistId);
                    // Interlocked keeps the counter consistent across concurrent callbacks; the
                    // logged number is read before the increment, so the log counts from 0.
                    System.Threading.Interlocked.Increment(ref index);

                    //Get follower information for each playlist
                    PlaylistResponse playlistResponse = await this._spotifyWebApi.GetPlaylistByIdAsync(playlistId, "followers(total)");

                    // The field filter asks only for followers.total. A null response is logged as
                    // an error and is not queued for retry.
                    if (playlistResponse == null)
                    {
                        this._logger.Error("Playlist " + playlistId + " could not be fetched.");
                        return;
                    }
                    // Missing or negative totals are logged and skipped, so the uint cast below
                    // only sees values of 0 or more.
                    if (!playlistResponse.followers.total.HasValue)
                    {
                        this._logger.Warn("Playlist " + playlistId + " has no follower info.");
                        return;
                    }
                    if (playlistResponse.followers.total.Value < 0)
                    {
                        this._logger.Warn("Playlist " + playlistId + " has negative number of followers.");
                        return;
                    }
                    PlaylistStat subscriberData = new PlaylistStat()
                                                              {
                                                                  Date = date,
                                                                  PlaylistId = playlistId,
                                                                  Subscribers = (uint)playlistResponse.followers.total.Value
                                                              };

                    // If the stat insert throws after this call, the playlist row is already
                    // updated and the id is queued for retry, which performs both writes again.
                    await this._spotifyPlaylistManager.SetFollowersAsync(subscriberData.PlaylistId, subscriberData.Subscribers);
                    await this._editorialPlaylistStatsManager.AddEditorialPlaylistSubscriptionStatisticAsync(new List<PlaylistStat>() { subscriberData });
                }
                catch (HttpRequestException redirectEx)
                {
                    // Transport-level failures are queued for the retry pass.
                    this._logger.Error(redirectEx, $"HttpRequestException exception when getting playlist: {playlistId}: {redirectEx}");
                    failedSpotifyLinks.Add(playlistId);
                }
                catch (HttpException webEx)
                {
                    // GetHttpCode returns the status carried by the exception; only codes other
                    // than 404 put the id on the retry list.
                    int httpStatusCode = webEx.GetHttpCode();
                    this._logger.Error(webEx, $"HttpException exception when getting playlist: {playlistId}. Got StatusCode: {httpStatusCode}: {webEx}");
                    //Unavailable playlists should not be added to the failed list
                    if (httpStatusCode != (int)HttpStatusCode.NotFound)
                    {
                        failedSpotifyLinks.Add(playlistId);
                    }
                }
                catch (Exception ex)
                {
                    // Unexpected errors are also sent to the shared error log before the id is
                    // queued.
                    ErrorLoggingManager.Instance.LogError(ex);
                    this._logger.Error(ex, $"General exception when getting playlist: {playlistId}: {ex}");
                    failedSpotifyLinks.Add(playlistId);
                }
            }, null);

            // Retry failures:                
            foreach (string failedPlaylistId in failedSpotifyLinks)
            {
                // Retries run sequentially only after all concurrent work has finished, with a 100
                // ms blocking pause before each. Each id gets one more attempt, and a second
                // failure is only logged.
                try
                {
                    this._logger.Info("Trying again for failure: " + failedPlaylistId);
                    Thread.Sleep(100);
                    if (!String.IsNullOrWhiteSpace(failedPlaylistId) && !failedPlaylistId.Equals("starred"))
                    {
                        PlaylistResponse answer = await this._spotifyWebApi.GetPlaylistByIdAsync(failedPlaylistId, "followers(total)");
                        if (answer != null)
                        {
                            // Here a missing total is stored as 0 instead of being skipped.
                            PlaylistStat subscriberData = new PlaylistStat()
                                                                      {
                                                                          Date = DateTime.Today,
                                                                          PlaylistId = failedPlaylistId,
                                                                          Subscribers = (uint)(answer.followers.total ?? 0)
                                                                      };

                            await this._spotifyPlaylistManager.SetFollowersAsync(failedPlaylistId, subscriberData.Subscribers);
                            await this._editorialPlaylistStatsManager.AddEditorialPlaylistSubscriptionStatisticAsync(new List<PlaylistStat>() { subscriberData });
                        }
                    }
                }
                catch (Exception ex)
                {
                    this._logger.Error(ex, $"Failed to get stats for playlist {failedPlaylistId} in failed mode. Exception: {ex}");
                }
            }
        }

        /// <summary>
        /// Sums the follower counts of each Buzz user's playlists and saves the sum as that user's
        /// PlaylistSubscribers. Attributes are grouped by playlist owner name and deduplicated by
        /// Spotify link, so a playlist listed twice is counted once. Users are processed with a
        /// limit of 10 at a time, and only the PlaylistSubscribers column is named in the update.
        /// </summary>
        private async Task SetBuzzAccountPlaylistsFollowersAsync(List<EditorialPlaylist> playlists)
        {
            IEnumerable<BuzzUser> buzzUsers = await this._buzzAccountManager.GetBuzzUsersAsync();

            Dictionary<string, List<ExtendedEditorialPlaylist>> attributesPerUser =
                (await this._editorialPlaylistManager.GetPlaylistAttributesAsync(playlists))
                .GroupBy(k => k.EditorialPlaylist.OwnerUsername, v => v)
                .ToDictionary(k => k.Key,
                              v => v.DistinctBy(p => p.EditorialPlaylist.SpotifyLink).ToList(),
                              StringComparer.InvariantCultureIgnoreCase
                             );
            ConcurrentDictionary<string, List<ExtendedEditorialPlaylist>> concurrentUserPlaylistAttributes =
                new ConcurrentDictionary<string, List<ExtendedEditorialPlaylist>>(attributesPerUser);

            await buzzUsers.ForEachAsync(10, async (BuzzUser user) =>
            {
                // The Buzz username is parsed as a Spotify user link, and the extracted user name
                // is the key used to find that user's playlists.
                string markerUsername = SpotifyLink.ParseUserLink(user.Username).ExtractSpotifyUserName();
                if (concurrentUserPlaylistAttributes.ContainsKey(markerUsername))
                {
                    List<ExtendedEditorialPlaylist> playlistAttribues = concurrentUserPlaylistAttributes[markerUsername];

                    // Playlists without a follower value are left out of the sum; e.g. 120, null
                    // and 30 give 150.
                    user.PlaylistSubscribers = playlistAttribues.Where(p => p.Attributes.Followers.HasValue).Sum(p => p.Attributes.Followers.Value);
                    this._logger.Debug($"User {markerUsername} has {user.PlaylistSubscribers} subscribers");
                    await this._buzzAccountManager.UpdateBuzzUserAsync(user, new List<string>() { "PlaylistSubscribers" });
                }
                else
                {
                    this._logger.Warn("Could not find any playlists for user " + user.Username);
                }
            });
        }

        /// <summary>
        /// Recomputes per-playlist trend attributes from the last 56 days of stored stats. Ids are
        /// loaded in batches of 100 and attributes are saved with a limit of 2 at a time. A failed
        /// batch load skips that whole batch, and a failed save skips only that playlist. Ids with
        /// no stats in the window form no group, so their attributes are not rewritten.
        /// </summary>
        private async Task CalculateRecentChangesAsync(List<string> playlistIds)
        {
            List<IEnumerable<string>> playlistBatches = playlistIds.Batch(100).ToList();

            int i = 0;
            foreach (IEnumerable<string> batch in playlistBatches)
            {
                this._logger.Debug("Getting stats from db for batch {0} of {1}", i++, playlistBatches.Count);
                try
                {
                    IEnumerable<IGrouping<string, PlaylistStat>> playlistStats = (await this._editorialPlaylistStatsManager.GetPlaylistStatsAsync(batch.ToList(), DateTime.Today.AddDays(-56), DateTime.Today)).GroupBy(k => k.PlaylistId);
                    await playlistStats.ForEachAsync(2, async playlistStat =>
                    {
                        try
                        {
                            string playlistId = playlistStat.Key;

                            EditorialPlaylistAttributes playlistAttributes = this.CalculateAttributeFollowerChange(playlistId, playlistStat.ToList());
                            await this._editorialPlaylistManager.SaveAttributesAsync(playlistAttributes);
                        }
                        catch (Exception ex)
                        {
                            string error = string.Format("Could not save attributes for {0}. Exception: {1}", playlistStat.Key, ex);
                            this._logger.Error(ex, error);
                        }
                    });
                }
                catch (Exception ex)
                {
                    string warnMessage = string.Format("Could not load stats for batch. Exception: {0}", ex);
                    this._logger.Error(ex, warnMessage);
                }
            }
        }

        /// <summary>
        /// Builds attributes from one playlist's stats. Followers is the newest stat and
        /// LastFollowers the second-newest. Each change is the newest count minus the stat from
        /// exactly 7, 15 or 30 days before today, or null when that day has no stat.
        /// </summary>
        private EditorialPlaylistAttributes CalculateAttributeFollowerChange(string playlistId, List<PlaylistStat> playlistStat)
        {
            // Matching on Date.Date lets a stat stored with a time part still match its day; if
            // several stats share a day, the first one in list order is used.
            PlaylistStat thirtyDaysBeforeAgo = playlistStat.FirstOrDefault(s => s.Date.Date == DateTime.Today.AddDays(-30));
            PlaylistStat fifteenDaysBeforeAgo = playlistStat.FirstOrDefault(s => s.Date.Date == DateTime.Today.AddDays(-15));
            PlaylistStat sevenDaysBeforeAgo = playlistStat.FirstOrDefault(s => s.Date.Date == DateTime.Today.AddDays(-7));

            uint actualSubscribers = 0;
            if (playlistStat.Any())
            {
                // The newest stat can be older than today if today's fetch failed; the changes are
                // then measured from that earlier count.
                actualSubscribers = playlistStat.OrderByDescending(s => s.Date).First().Subscribers;
            }

            uint lastSubscribers = 0;
            // Requires more than two stats: with exactly two, LastFollowers stays 0 even though a
            // second-newest exists.
            if (playlistStat.Count() > 2)
            {
                lastSubscribers = playlistStat.OrderByDescending(s => s.Date).ElementAt(1).Subscribers;
            }

            int? sevenDayChange = null;
            if (sevenDaysBeforeAgo != null)
            {
                // Casting to int before subtracting allows negative results; e.g. 900 now and 1000
                // seven days earlier gives -100, where uint subtraction would wrap around.
                sevenDayChange = (int)actualSubscribers - (int)sevenDaysBeforeAgo.Subscribers;
            }


            int? fifteenDayChange = null;
            if (fifteenDaysBeforeAgo != null)
            {
                fifteenDayChange = (int)actualSubscribers - (int)fifteenDaysBeforeAgo.Subscribers;
            }


            int? thirtyDayChange = null;
            if (thirtyDaysBeforeAgo != null)
            {
                thirtyDayChange = (int)actualSubscribers - (int)thirtyDaysBeforeAgo.Subscribers;
            }


            // The attributes are keyed by the playlist URI built from the bare id.
            return new EditorialPlaylistAttributes(SpotifyLink.FromPlaylistId(playlistId).Uri)
                   {
                       Followers = actualSubscribers,
                       LastFollowers = lastSubscribers,
                       FollowerChange7 = sevenDayChange,
                       FollowerChange15 = fifteenDayChange,
                       FollowerChange30 = thirtyDayChange
                   };
        }

        /// <summary>
        /// Records a last-modify date for EntityType.PlaylistStat with no specific entity id.
        /// </summary>
        private async Task SetLastModifiedAsync()
        {
            await this._lastModifiedManager.SetLastModifyDateAsync(null, EntityType.PlaylistStat);
        }

        /// <summary>
        /// Reads today's task log and mails it as the message body. A missing or unreadable file
        /// skips the mail, and both read and send errors are only logged as warnings.
        /// </summary>
        private void MailLogFile()
        {
            string logFileContents = null;
            try
            {
                // The file name uses the sv-SE short date pattern, so it does not depend on the
                // server's culture; the path is relative to the working directory.
                string logFilePath = @"logs/ScheduledTask-" + DateTime.Today.ToString("d", System.Globalization.CultureInfo.GetCultureInfo("sv-SE")) + ".txt";
                using (StreamReader sr = new StreamReader(logFilePath))
                {
                    logFileContents = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                this._logger.Warn("Could not read file");
            }

            if (logFileContents != null)
            {
                try
                {
                    // The parameterless SmtpClient takes its host and delivery settings from the
                    // application configuration.
                    SmtpClient mySmtpClient = new SmtpClient();

                    MailMessage myMail = new MailMessage("reports@mailer.example", "reports@mailer.example",
                                                         "Norraro: Subscriptions completed successfully", logFileContents);
                    mySmtpClient.Send(myMail);
                }
                catch (Exception)
                {
                    this._logger.Warn("Could not mail log file");
                }
            }
        }

        /// <summary>
        /// Clears the cache of every Buzz import user one at a time and synchronously, after the
        /// new stats have been saved.
        /// </summary>
        private void ClearCacheForBuzzImportUsers()
        {
            IEnumerable<BuzzImportUser> buzzImportUsers = this._buzzManager.GetBuzzImportUsers();
            foreach (BuzzImportUser buzzImportUser in buzzImportUsers)
            {
                this._buzzManager.ClearBuzzImportUserCache(buzzImportUser);
            }
        }
    }
}
