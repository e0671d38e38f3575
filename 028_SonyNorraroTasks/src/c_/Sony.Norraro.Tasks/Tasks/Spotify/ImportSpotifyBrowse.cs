/*
 * Imports daily browse data from the Spotify Web API for each market: featured playlists plus the
 * playlists of every browse category. ExecuteAsync first loads the categories already stored for
 * today, so a rerun on the same day fetches only what is missing. It then runs ImportRegionAsync
 * for two regions at a time. That step bulk-loads category names into MySQL through a temporary
 * pipe-delimited file, registers the playlists for tracking, saves the browse rows and refreshes
 * peak positions. Afterwards, unknown playlist owners are added as buzz users, and an Excel export
 * for the day is uploaded to S3.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Amazon.S3.Model;
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using Sony.Norraro.Applications;
using Sony.Norraro.Buzz;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.Core.SpotifyBrowse;
using Sony.Norraro.Core.SpotifyRegion;
using Sony.Norraro.Database;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class ImportSpotifyBrowse : IScheduledTask
    {
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly Logger _logger;
        private readonly ApplicationInstanceManager _applicationInstanceManager;
        private readonly SpotifyBrowseManager _spotifyBrowseManager;
        private readonly ErrorLoggingManager _errorLoggingManager;
        private readonly SpotifyRegionManager _spotifyRegionManager;
        private readonly BuzzAccountManager _buzzAccountManager;
        private readonly StorageFactory _storageFactory;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        /// <summary>
        /// Relative to the process working directory. SaveCategoriesToCsvAsync builds its path from
        /// the same folder written as a literal, so a change here must be made there too.
        /// </summary>
        private const string _FileDirectory = @"spotifybrowse\";
        /// <summary>
        /// Used both to join the CSV fields and as the bulk loader's field terminator, which keeps
        /// the writer and the loader in agreement.
        /// </summary>
        private const string _FieldTerminator = "|";

        /// <summary>
        /// These category ids are added to a region's category list whenever the API returns any
        /// categories at all, so their playlists are requested even when the API does not list
        /// them.
        /// </summary>
        private readonly List<string> _hiddenCategories = new List<string>
        {
            "word",
            "inspirational",
        };

        public ImportSpotifyBrowse(SpotifyWebApi spotifyWebApi, ApplicationInstanceManager applicationInstanceManager, SpotifyBrowseManager spotifyBrowseManager, ErrorLoggingManager errorLoggingManager, SpotifyRegionManager spotifyRegionManager, BuzzAccountManager buzzAccountManager, StorageFactory storageFactory, SpotifyPlaylistManager spotifyPlaylistManager)
        {
            _spotifyWebApi = spotifyWebApi;
            _applicationInstanceManager = applicationInstanceManager;
            _spotifyBrowseManager = spotifyBrowseManager;
            _errorLoggingManager = errorLoggingManager;
            _spotifyRegionManager = spotifyRegionManager;
            _buzzAccountManager = buzzAccountManager;
            _storageFactory = storageFactory;
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _logger = LogManager.GetLogger(nameof(ImportSpotifyBrowse));
        }

        /// <summary>
        /// Always returns null, including after errors, which are logged rather than thrown.
        /// </summary>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var regions = await GetRegionsAsync();

            // Today's stored rows, reduced below to market and category, decide which API calls
            // each region skips.
            var existingData = _spotifyBrowseManager.GetSpotifyBrowseData(DateTime.Today);

            // Both levels ignore case. For example, stored rows for market "US" with category
            // "Pop" make region "us" skip category "pop".
            var existingDataLookup = new ConcurrentDictionary<string, HashSet<string>>(
                existingData.GroupBy(g => g.Market)
                    .ToDictionary(k => k.Key, v => Enumerable.ToHashSet(v
                        .Select(vi => vi.Category)
                        , StringComparer.InvariantCultureIgnoreCase)),
                StringComparer.InvariantCultureIgnoreCase);

            // The 1 here is the same value given as MusicServiceId to users created in
            // AddNewBuzzUsers.
            var buzzUsers = await _buzzAccountManager.GetBuzzUsersAsync(null, 1);

            // Built with the default comparer, but AddNewBuzzUsers compares against it with a
            // case-insensitive comparer.
            var buzzUserLookup = Enumerable.ToHashSet(buzzUsers.Select(b => b.Username));

            // Must exist before SaveCategoriesToCsvAsync opens its per-region file.
            if (!Directory.Exists(_FileDirectory))
            {
                Directory.CreateDirectory(_FileDirectory);
            }

            // Raises the process-wide limit on concurrent connections per host, since up to two
            // regions with two categories each can be fetching at once.
            ServicePointManager.DefaultConnectionLimit = 30;

            try
            {
                var playlists = new ConcurrentBag<SimplifiedPlaylist>();

                // Two regions run concurrently. An exception in one region is logged here and does
                // not stop the others.
                await regions.ForEachAsync(2, async region =>
                {
                    try
                    {
                        // A region with nothing stored today gets an empty set, so every category
                        // is fetched.
                        var existingDataForRegion = existingDataLookup.GetValueOrDefault(region) ?? new HashSet<string>();

                        var regionPlaylists = await ImportRegionAsync(region, existingDataForRegion);

                        // The shared bag collects playlists from all regions for the owner lookup
                        // that follows.
                        regionPlaylists.ForEach(p => playlists.Add(p));

                        // if we didn't get any data, don't bother refreshing
                        // the aggregate table
                        if (regionPlaylists.Any())
                        {
                            await UpdatePeakPositionsForRegionAsync(region);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Got error for region {0}: {1}", region, ex);
                        _errorLoggingManager.LogError(ex);
                    }
                });

                // A failure while adding users is only logged, so the export below still runs.
                try
                {
                    await AddNewBuzzUsers(playlists, buzzUserLookup);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Could not add new buzz users.");
                }


                // When every category was already stored today, nothing is fetched and no new
                // export is produced.
                if (playlists.Any())
                {
                    await SaveBrowseExportFileAsync(DateTime.Today);
                }

                _logger.Info("All done!");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception :( ");
                _errorLoggingManager.LogError(ex);
            }

            return null;
        }

        /// <summary>
        /// Collects the distinct owner ids not already known, then fetches each profile one after
        /// another. For example, owners "Abc", "abc" and "x" with the known user "ABC" leave only
        /// "x". A failure for one owner is logged and the loop continues.
        /// </summary>
        private async Task AddNewBuzzUsers(IEnumerable<SimplifiedPlaylist> playlists, HashSet<string> buzzUserLookup)
        {
            var uniqueOwners = playlists.Select(p => p.owner.id)
                .Distinct()
                .Except(buzzUserLookup, StringComparer.InvariantCultureIgnoreCase);

            foreach (var user in uniqueOwners)
            {
                try
                {
                    var userResponse = await _spotifyWebApi.GetUserAsync(user);

                    // New users are tagged "from-browse" and have playlist import turned off.
                    await _buzzAccountManager.AddBuzzUserAsync(new Contracts.Entities.Buzz.BuzzUser
                    {
                        MusicServiceId = 1,
                        Username = user,
                        DisplayName = userResponse.display_name,
                        ImportPlaylists = false,
                        Tags = new List<string> { "from-browse" }
                    });
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Could not add new buzz user " +  user);
                }
            }
        }

        /// <summary>
        /// Merges the two-letter region codes of the applications with the regions the region
        /// manager reports, ignoring case, and lowercases the result. For example, "US" and "GB"
        /// plus "us" and "se" give "us", "gb", "se".
        /// </summary>
        private async Task<List<string>> GetRegionsAsync()
        {
            var applicationRegions = _applicationInstanceManager.GetApplications()
                .Select(a => a.SpotifyRegionCode)
                .Where(a => a.Length == 2)
                .Distinct();

            var supportedRegions = await _spotifyRegionManager.GetAvailableRegionsAsync();

            return applicationRegions.Union(supportedRegions, StringComparer.InvariantCultureIgnoreCase)
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .Select(r => r.ToLowerInvariant())
                .ToList();
        }

        /// <summary>
        /// Fetches the missing categories for one region, then writes all category names, registers
        /// the playlists for tracking and saves the browse data. It returns the playlists fetched
        /// in this run, with a playlist listed once for each category it appears in.
        /// </summary>
        private async Task<List<SimplifiedPlaylist>> ImportRegionAsync(string region, HashSet<string> existingDataForRegion)
        {
            var playlistsPerCategory = new ConcurrentDictionary<string, List<SimplifiedPlaylist>>();

            // Get Featured playlists
            if (!existingDataForRegion.Contains("featured"))
            {
                _logger.Info("Getting featured playlists for {0}...", region);
                var featuredPlaylists = await _spotifyWebApi.GetBrowseFeaturedPlaylists(region);

                // A null response or a null playlist page skips featured. The count logged is the
                // API's total, not the number of items.
                if (featuredPlaylists?.playlists != null)
                {
                    _logger.Info("Loaded {0}!", featuredPlaylists.playlists.total);
                    playlistsPerCategory.TryAdd("featured", featuredPlaylists.playlists.items);
                }
            }

            // Get all the categories...
            var browseCategories = await GetAllCategoriesAsync(region);
            _logger.Info("Loaded {0} categories.", browseCategories.Count);

            // get all the playlists
            await browseCategories.ForEachAsync(2, async category =>
            {
                // Categories are fetched two at a time. An error in one is logged and leaves that
                // category out of this run.
                try
                {
                    if (!existingDataForRegion.Contains(category.Key))
                    {
                        var regionCategoryPlaylists = await _spotifyWebApi.GetAllBrowseCategoryPlaylistsAsync(category.Key, region);

                        // An empty or null result stores nothing for the category, so it is not
                        // passed to SaveBrowseDataAsync.
                        if (regionCategoryPlaylists != null && regionCategoryPlaylists.Any())
                        {
                            _logger.Info("Loaded {0} playlists for category {1}.", regionCategoryPlaylists.Count, category.Value);
                            playlistsPerCategory.TryAdd(category.Key, regionCategoryPlaylists);
                        }
                        else
                        {
                            _logger.Warn("Could not load playlists for category {0} in {1}", category.Key, region);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Playlist load failed for market {0} with category {1}. Exception: {2}", region, category, ex);
                    _errorLoggingManager.LogError(ex);
                }
            });


            // Names are written for every category, including ones skipped because they were
            // already stored.
            var filePath = await SaveCategoriesToCsvAsync(browseCategories, region);

            await BulkAddCategoriesAsync(filePath);

            // The file is deleted only after the load succeeds. An exception in the load
            // propagates to the region's handler and leaves the file behind.
            File.Delete(filePath);

            // Every fetched playlist is requested with its tracklist saved. A playlist found in
            // several categories appears once per category.
            var fromBrowse = playlistsPerCategory.SelectMany(p => p.Value)
                .Select(p => new SpotifyPlaylistTrackingReference
                {
                    PlaylistId = p.id,
                    User = p.owner.id,
                    Name = p.name,
                    SaveTracklist = true
                }).ToList();

            _logger.Debug($"Adding {fromBrowse.Count} playlists");
            await _spotifyPlaylistManager.AddSpotifyPlaylistsForTrackingAsync(fromBrowse);

            await _spotifyBrowseManager.SaveBrowseDataAsync(playlistsPerCategory, DateTime.Today, region);

            _logger.Info("Done with {0}.", region);
            return playlistsPerCategory.SelectMany(a => a.Value).ToList();
        }

        /// <summary>
        /// Maps category id to display name. A duplicate id in the API response makes ToDictionary
        /// throw, which ends the region's import.
        /// </summary>
        private async Task<Dictionary<string, string>> GetAllCategoriesAsync(string region)
        {
            var browseCategories = (await _spotifyWebApi.GetAllBrowseCategoriesAsync(region))
                .ToDictionary(k => k.id, v => v.name);

            // An empty API response is returned unchanged, so the hidden categories are not added
            // to it.
            if (browseCategories.Any())
            {
                foreach (var category in _hiddenCategories)
                {
                    if (!browseCategories.ContainsKey(category))
                    {
                        // Hidden categories use their id as their name.
                        browseCategories.Add(category, category);
                    }
                }
            }

            return browseCategories;
        }

        /// <summary>
        /// Writes one line per category in the form region|id|name, falling back to the id when the
        /// name is blank. For example, "us|pop|Pop". The region is part of the file name, so
        /// regions running in parallel write separate files, and FileMode.Create overwrites any
        /// leftover file.
        /// </summary>
        private async Task<string> SaveCategoriesToCsvAsync(Dictionary<string, string> categories, string region)
        {
            var filePath = $@"spotifybrowse\browseCategories{region}.csv";

            using (var saveFile = File.Open(filePath, FileMode.Create))
            {
                using (var fileWriter = new StreamWriter(saveFile))
                {
                    foreach (var category in categories)
                    {
                        var line = string.Join(_FieldTerminator, new[]
                        {
                            region,
                            category.Key,
                            string.IsNullOrWhiteSpace(category.Value)
                                ? category.Key
                                : category.Value
                        });

                        await fileWriter.WriteLineAsync(line);
                    }
                }
            }

            return filePath;
        }

        /// <summary>
        /// Local mode sends the client-side file to the server. Ignore skips rows that collide with
        /// an existing unique key, so names already stored keep their old values. The line
        /// terminator matches the default of StreamWriter.WriteLineAsync.
        /// </summary>
        private async Task BulkAddCategoriesAsync(string filePath)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                await new MySqlBulkLoader(conn)
                {
                    Local = true,
                    FileName = filePath,
                    TableName = "tblSpotifyBrowseCategoryName",
                    FieldTerminator = _FieldTerminator,
                    LineTerminator = Environment.NewLine,
                    CharacterSet = "utf8mb4",
                    ConflictOption = MySqlBulkLoaderConflictOption.Ignore
                }.LoadAsync();
            }
        }

        /// <summary>
        /// Builds the export for the given date from the stored browse data rather than from this
        /// run's playlists. The file is written under browseExport, any object with the same key
        /// (ignoring case) is deleted from the bucket, and then the file is uploaded under that
        /// key.
        /// </summary>
        public async Task SaveBrowseExportFileAsync(DateTime browseDate)
        {
            _logger.Info("Saving export file for {0}.", browseDate.ToString("yyyy-MM-dd"));

            var playlistBrowseFileName = _spotifyBrowseManager.GetSpotifyBrowseExportFileName(browseDate);
            var browseItems = await _spotifyBrowseManager.GetSpotifyBrowseForExportAsync(null, browseDate);

            const string folder = @"browseExport\";
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var playlistBrowseFilePath = folder + playlistBrowseFileName;

            await SaveExcelFileAsync(browseItems, browseDate, playlistBrowseFilePath);

            var objects = await _storageFactory.ListObjectsAsync(_spotifyBrowseManager.SpotifyBrowseS3BucketName);
            if (objects != null && objects.S3Objects.Any(s => s.Key.Equals(playlistBrowseFileName, StringComparison.InvariantCultureIgnoreCase)))
            {
                await _storageFactory.DeleteObjectAsync(_spotifyBrowseManager.SpotifyBrowseS3BucketName, playlistBrowseFileName);
                _logger.Info("Deleting old export file.", browseDate.ToString("yyyy-MM-dd"));
            }

            await _storageFactory.PutObjectAsync(playlistBrowseFileName, _spotifyBrowseManager.SpotifyBrowseS3BucketName, File.OpenRead(playlistBrowseFilePath));

            _logger.Info($"Done saving {playlistBrowseFileName}.");
        }

        /// <summary>
        /// File.Create truncates an existing file, so a rerun for the same date replaces the local
        /// copy.
        /// </summary>
        private async Task SaveExcelFileAsync(List<Contracts.Entities.SpotifyBrowseTopListItem> browseItems, DateTime date, string filePath)
        {
            using (var excelFile = File.Create(filePath))
            {
                await ExcelFileUtility.GetExcelStream(browseItems, date).CopyToAsync(excelFile);
            }
        }

        /// <summary>
        /// Recomputes every peak for the market from scratch as the minimum position per playlist
        /// and category. For example, positions 5, 2 and 7 give a peak of 2. REPLACE overwrites any
        /// existing row with the same key.
        /// </summary>
        private async Task UpdatePeakPositionsForRegionAsync(string region)
        {
            _logger.Info($"Updating peak positions for {region}.");

            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                const string function = @"REPLACE INTO tblSpotifyBrowsePeakPosition2 (PlaylistId, Category, Market, PeakPosition)
                        (SELECT PlaylistId, Category, Market, Min(Position) AS Peak FROM tblSpotifyBrowseFeaturedPlaylist2 WHERE Market = @market GROUP BY PlaylistId, Category)";

                var cmd = new MySqlCommand(function, conn);

                cmd.Parameters.AddWithValue("@market", region);

                await cmd.ExecuteNonQueryAsync();
            }

            _logger.Info($"Peak positions updated for {region}.");
        }
    }
}
