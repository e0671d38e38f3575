/*
 * Refreshes follower counts and profile details for the Spotify user accounts stored as Buzz users
 * under music service 1. ExecuteAsync groups those accounts by the Spotify user name parsed from
 * their link, skips users already logged for today, and queries the Web API for each remaining
 * link, with the callbacks possibly running at once. Each success records the follower total in a
 * shared dictionary and updates every Buzz user in that group; a missing user or an exception
 * flags the group with an error instead. Afterwards the collected totals are written to a
 * pipe-separated CSV file, bulk-loaded into the user follower log table, and the file is deleted.
 */
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.SpotifyUserFollowers;
using Sony.Norraro.Database;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.SpotifyImages;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class ImportSpotifyUserFollowers : IScheduledTask
    {
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly BuzzAccountManager _buzzAccountManager;
        private readonly EditorialPlaylistManager _editorialPlaylistManager;        
        private readonly ErrorLoggingManager _errorLoggingManager;
        private readonly SpotifyUserFollowersManager _spotifyUserFollowersManager;
        private readonly SpotifyImageDownloader _spotifyImageHandler;
        private readonly Logger _logger;

        public ImportSpotifyUserFollowers(
           SpotifyWebApi spotifyWebApi,
           BuzzAccountManager buzzAccountManager,
           EditorialPlaylistManager editorialPlaylistManager,           
           ErrorLoggingManager errorLoggingManager,
           SpotifyUserFollowersManager spotifyUserFollowersManager,
            SpotifyImageDownloader spotifyImageHandler)
        {
            // dependencies
            _spotifyWebApi = spotifyWebApi;
            _buzzAccountManager = buzzAccountManager;
            _editorialPlaylistManager = editorialPlaylistManager;            
            _errorLoggingManager = errorLoggingManager;
            _spotifyUserFollowersManager = spotifyUserFollowersManager;
            _spotifyImageHandler = spotifyImageHandler;

            // logger
            var loggerId = "ImportSpotifyUserFollowers";
            // Sets the application name on the injected ErrorLoggingManager instance itself, so
            // the change applies to that instance wherever else it is used.
            _errorLoggingManager.CurrentApplicationName = loggerId;
            _logger = LogManager.GetLogger(loggerId);
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            // Create the directory where the csv-files will be saved
            if (!Directory.Exists(@"spotifyUserFollowers\"))
            {
                Directory.CreateDirectory(@"spotifyUserFollowers\");
            }
            
            try
            {
                // Keyed by Spotify user name and written from the concurrent lambdas, so it needs
                // to be a thread-safe dictionary; if a name repeats, TryAdd keeps the first count.
                var userFollowers = new ConcurrentDictionary<string, int>();

                // Start the sync process
                _logger.Debug("Starting import of spotify user followers...");

                // Get all buzzAccounts
                var allBuzzUsers = await _buzzAccountManager.GetBuzzUsersAsync(musicServiceId: 1);

                // Several Buzz users can point at the same Spotify user, so grouping by the
                // extracted name lets one API call update all of them.
                var groupedBuzzUsers = allBuzzUsers
                    .GroupBy(b => SpotifyLink.ParseUserLink(b.Username).ExtractSpotifyUserName())
                    .ToDictionary(k => k.Key, v => v.ToList());
                var existingEntityData = await _spotifyUserFollowersManager.GetFollowerDataAsync(DateTime.Today);
                // These are the names already logged for today. The filter below compares them
                // with each Buzz user's raw Username before that value is parsed.
                var usersWithExistingData = Enumerable.ToHashSet(existingEntityData.Select(d => d.Username));

                // Distinct drops repeated links as SpotifyLink equality defines them, so a
                // repeated link is fetched only once.
                var spotifyUserLinks = allBuzzUsers
                    .Select(b => b.Username)
                    .Where(u => !usersWithExistingData.Contains(u))
                    .Select(SpotifyLink.ParseUserLink)
                    .Distinct()
                    .ToList();
                _logger.Debug($"Importing follower data for {spotifyUserLinks.Count} users...");

                // Run the query on 10 threads async
                await spotifyUserLinks.ForEachAsync(10, async spotifyUserLink =>
                {
                    var spotifyUserName = spotifyUserLink.ExtractSpotifyUserName();
                    _logger.Debug("Fetching follower data for {0}", spotifyUserName);
                    try
                    {
                        var userInfo = await _spotifyWebApi.GetUserAsync(spotifyUserName);
                        if (userInfo != null)
                        {
                            // Save spotify followers to the list
                            userFollowers.TryAdd(spotifyUserName, userInfo.followers.total ?? 0);

                            // Also update corresponding buzzusers
                            var buzzUsers = groupedBuzzUsers.GetValueOrDefault(spotifyUserName);
                            // GetValueOrDefault yields null when no group has this name; in that
                            // case only the log count is kept.
                            if (buzzUsers != null)
                            {
                                // The image is saved once per Spotify user, and its file name is
                                // reused for every Buzz user in the group.
                                var imageFilename = await _spotifyImageHandler.SaveUserImageAsync(userInfo);
                                foreach (var buzzUser in buzzUsers)
                                {
                                    buzzUser.DisplayName = userInfo.display_name;
                                    buzzUser.Subscribers = userInfo.followers?.total;
                                    buzzUser.Image = imageFilename;
                                    buzzUser.Error = false;
                                    // Passes the names of the four changed properties along with
                                    // the entity. Error is reset to false, so an earlier failure
                                    // no longer marks the account.
                                    await _buzzAccountManager.UpdateBuzzUserAsync(buzzUser, new List<string> { "Displayname", "Subscribers", "Image", "Error" });
                                }
                            }
                        }
                        else
                        {
                            _logger.Debug("Could not fetch follower data for {0}", spotifyUserName);
                            // A null response counts as a failed lookup and flags the whole group.
                            await SetBuzzUserErrorAsync(groupedBuzzUsers, spotifyUserName);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error when fetching follower for user {0}.", spotifyUserName);
                        _errorLoggingManager.LogError(e);
                        // The exception is contained per user, so the loop goes on with the other
                        // links.
                        await SetBuzzUserErrorAsync(groupedBuzzUsers, spotifyUserName);
                    }
                });

                _logger.Debug($"Saving follower data to database...");
                // Runs even when no user was fetched, so an empty file can be written and loaded.
                // An exception in these steps skips File.Delete and lands in the catch below.
                await SaveFollowerDataToCsvAsync(@"spotifyUserFollowers\spotifyUserFollowersImport.csv", userFollowers, DateTime.Today);
                await BulkAddFollowerDataAsync(@"spotifyUserFollowers\spotifyUserFollowersImport.csv");
                File.Delete($@"spotifyUserFollowers\spotifyUserFollowersImport.csv");
                _logger.Debug("All done!");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception :( ");
                _errorLoggingManager.LogError(e);
            }
            // Returns null in every path; failures are reported only by logging.
            return null;
        }
        
        /// <summary>
        /// Marks every Buzz user in the group with Error = true and saves only that column; a name
        /// with no group does nothing.
        /// </summary>
        private async Task SetBuzzUserErrorAsync(Dictionary<string, List<BuzzUser>> groupedBuzzUsers, string spotifyUserName)
        {
            var buzzUsers = groupedBuzzUsers.GetValueOrDefault(spotifyUserName);
            if (buzzUsers != null)
            {
                foreach (var buzzUser in buzzUsers)
                {
                    buzzUser.Error = true;
                    await _buzzAccountManager.UpdateBuzzUserAsync(buzzUser, new List<string> { "Error" });
                }
            }
        }

        private async Task SaveFollowerDataToCsvAsync(string filePath, ConcurrentDictionary<string, int> userFollowers, DateTime importDate)
        {            
            var cultureInfo = CultureInfo.GetCultureInfo("sv-SE");
            // Each dictionary entry becomes one line, name|date|count, with the date in the sv-SE
            // short date pattern, matching the terminators the bulk loader expects.
            using (FileStream saveFile = File.Open(filePath, FileMode.OpenOrCreate))
            using (StreamWriter fileWriter = new StreamWriter(saveFile))
            {
                foreach (var item in userFollowers)
                {
                    var line = string.Join("|", item.Key, importDate.ToString(cultureInfo.DateTimeFormat.ShortDatePattern), item.Value);
                    await fileWriter.WriteLineAsync(line);
                }
            }
        }

        private async Task BulkAddFollowerDataAsync(string filePath)
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Uses the same loader settings as the artist import, aimed at
                // tblSpotifyUserFollowerLog. The client sends the local file, fields split on |
                // and lines on the platform newline, and Replace overwrites rows whose key already
                // exists.
                MySqlBulkLoader bulkLoader = new MySqlBulkLoader(conn)
                {
                    Local = true,
                    FileName = filePath,
                    TableName = "tblSpotifyUserFollowerLog",
                    FieldTerminator = "|",
                    LineTerminator = Environment.NewLine,
                    ConflictOption = MySqlBulkLoaderConflictOption.Replace
                };
                await bulkLoader.LoadAsync();
            }
        }
    }
}
