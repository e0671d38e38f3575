/*
 * Collects popular artist names from the Last.fm global chart and from per-market geo charts,
 * removes the names already stored as buzz artists, looks each remaining name up on Spotify, and
 * bulk loads the matches into tblBuzzArtist. ExecuteAsync drives the whole path in order:
 * GetArtists, the buzz-artist filter, GetArtistSpotifyInfoAsync, SaveTracksToCsvAsync and
 * BulkAddArtistDataAsync. The CSV writer and the bulk loader share the fixed FilePath, so the file
 * must be fully written and closed before the load starts, and it is deleted afterwards. Failures
 * for a single market or artist are logged and skipped, while any other exception ends the run
 * after being logged.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using Sony.Norraro.Applications;
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.Database;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.PlaylistGeneration.MusicInfoStore;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    /// <summary>
    /// One time -use method that gets amount of artists and stores them in database as buzzartists
    /// Only created to make it easier to maintain the buzzartist with artist that we store
    /// </summary>
    public class FetchPopularArtists : IScheduledTask
    {
        private readonly LastFmManager _lastFmManager;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly ApplicationInstanceManager _applicationInstanceManager;
        private readonly BuzzArtistManager _buzzArtistManager;
        private readonly DistributedCacheHandler _distributedCacheHandler;
        private readonly Logger _logger;

        public FetchPopularArtists(
            LastFmManager lastFmManager,
            SpotifyWebApi spotifyWebApi,
            ApplicationInstanceManager applicationInstanceManager,
            BuzzArtistManager buzzArtistManager,
            DistributedCacheHandler distributedCacheHandler)
        {
            _lastFmManager = lastFmManager;
            _spotifyWebApi = spotifyWebApi;
            _applicationInstanceManager = applicationInstanceManager;
            _buzzArtistManager = buzzArtistManager;
            _distributedCacheHandler = distributedCacheHandler;
            // The logger is named after the class, so its output can be filtered apart from other
            // scheduled tasks.
            _logger = LogManager.GetLogger(nameof(FetchPopularArtists));
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            // File.Open with FileMode.Create does not create missing folders, so the directory has
            // to exist before SaveTracksToCsvAsync runs.
            if (!Directory.Exists(FileDirectory))
            {
                Directory.CreateDirectory(FileDirectory);
            }

            try
            {
                var topArtists = await GetArtists();
                // Only the ArtistName of each stored buzz artist is used, so the comparison is by
                // name and not by Spotify id.
                var currentBuzzArtists = _buzzArtistManager.GetBuzzArtists();
                // Except compares names case-insensitively and also returns each remaining name
                // once, so if "abba" is already stored, both "ABBA" and "Abba" are dropped from
                // the fetched list.
                topArtists = topArtists.Except(currentBuzzArtists.Select(a => a.ArtistName),
                    StringComparer.InvariantCultureIgnoreCase).ToList();

                _logger.Info($"Total amount of unique artist names: {topArtists.Count}\n");
                _logger.Info("Getting Spotify info for artists...");
                
                var spotifyArtists = await GetArtistSpotifyInfoAsync(topArtists);
                _logger.Info($"Adding {spotifyArtists.Count} Spotify artists to database...");

                // The CSV has to be written and closed before the bulk loader reads the same path,
                // which is why these two calls are awaited one after the other.
                await SaveTracksToCsvAsync(spotifyArtists);
                await BulkAddArtistDataAsync();

                // If the load throws, this line is skipped and the file stays on disk, but the
                // next run overwrites it because the writer opens it with FileMode.Create.
                File.Delete(FilePath);
                _logger.Info("Done adding to database...");
            }
            catch (Exception ex)
            {
                // The exception is only logged and not rethrown, so the scheduler gets the same
                // result whether the run succeeded or failed.
                _logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Get global top artists and top artists per country
        /// </summary>
        /// <returns></returns>
        private async Task<List<string>> GetArtists()
        {
            var allArtists = new List<string>();

            _logger.Info($"Getting top { GlobalAmount} global artists...");

            // GlobalAmount is 500, so up to 500 names come from the global chart.
            var globalChartsTopArtists = (await GetPopularArtistsFromLastFmAsync(GlobalAmount)).ToList();
            allArtists.AddRange(globalChartsTopArtists.ToList());

            _logger.Info($"Getting top { CountryAmount} artists per market...");

            var countryChartTopArtists = (await GetPopularArtistsFromLastFmForAllMarketsAsync(CountryAmount)).ToList();
            allArtists.AddRange(countryChartTopArtists);

            // This Distinct uses the default case-sensitive comparer, so names that differ only in
            // case both survive until the case-insensitive Except in ExecuteAsync.
            allArtists = allArtists.Distinct().ToList();
            _logger.Info($"Total amount of artists: {allArtists.Count}\n");

            return allArtists;
        }

        /// <summary>
        /// Gets all market amount of artists from each country's top streamed artist. A bit of a generic approach.
        /// </summary>
        /// <param name="amount"></param>
        /// <returns></returns>
        private async Task<List<string>> GetPopularArtistsFromLastFmForAllMarketsAsync(int amount)
        {
            var countryTopArtists = new ConcurrentBag<string>();
            // Markets come from each application's GACountryName; null names and the listed
            // non-country values are left out case-insensitively, and Except also collapses
            // duplicates, so each country is queried once.
            var markets = _applicationInstanceManager.GetApplications()
                            .Where(a => a.GACountryName != null)
                            .Select(a => a.GACountryName)
                            .Except(new List<string> { "All", "Global", "-", "se", "workout", "workout all", "CA", "Latin" }, StringComparer.InvariantCultureIgnoreCase);

            // A ConcurrentBag collects the results because the callback passed to ForEachAsync may
            // run for several markets at once.
            await markets.ForEachAsync(5, async (marketCountry) =>
            {
                _logger.Info("Getting top artists for market {0}...", marketCountry);
                // A failure for one market is logged and the remaining markets still run, so the
                // returned list can be partial.
                try
                {
                    (await _lastFmManager.GetGeoTopArtistAsync(marketCountry, amount)).ForEach(a => countryTopArtists.Add(a));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception in GetPopularArtistsFromLastFMForAllMarketsAsync for market {0}. Exception:{1}", marketCountry, ex);
                }
            });

            // ConcurrentBag keeps no insertion order, so names from different markets come back in
            // no fixed order.
            return countryTopArtists.ToList();
        }

        /// <summary>
        /// Get artists from lastfm
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="market"></param>
        /// <returns></returns>
        private async Task<List<string>> GetPopularArtistsFromLastFmAsync(int amount, string market = null)
        {
            // Returns the Last.fm global chart top artists, limited to amount.
            var results = await _lastFmManager.GetChartTopArtistsAsync(amount);

            return results;
        }

        /// <summary>
        /// Get Spotify info for the artists (Artist ID)
        /// </summary>
        /// <param name="topArtists"></param>
        /// <returns></returns>
        private async Task<List<Artist>> GetArtistSpotifyInfoAsync(IEnumerable<string> topArtists)
        {
            var spotifyArtists = new ConcurrentBag<Artist>();

            // The lookups go through ForEachAsync and add to a ConcurrentBag, like the market
            // loop.
            await topArtists.ForEachAsync(5, async (artist) =>
            {
                try
                {
                    _logger.Debug("Doing lookup on Spotify for artist {0}...", artist);

                    var response = await _spotifyWebApi.SearchArtistsAsync(artist);

                    // When the search returns no artists, nothing is added and no warning is
                    // logged; a warning is only written when results exist and none of them match.
                    if (response.artists != null && response.artists.items.Any())
                    {
                        // Takes the first search result, in the order Spotify returned them, whose
                        // name passes LooksLikeSpecifiedArtist for the queried name.
                        var foundArtist = response.artists.items.FirstOrDefault(a => a.name.LooksLikeSpecifiedArtist(artist));
                        if (foundArtist != null)
                        {
                            spotifyArtists.Add(foundArtist);
                            _logger.Debug("Found artist {0} on Spotify...", artist);
                        }
                        else
                        {
                            _logger.Warn("Could not find artist {0} on Spotify...", artist);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed search for one artist is logged and does not stop the others.
                    _logger.Error(ex, "Error searching for artist {0}.", artist);
                }
            });

            return spotifyArtists.ToList();
        }

        /// <summary>
        /// Create CSV for mass insert
        /// </summary>
        /// <param name="artistInformation"></param>
        /// <returns></returns>
        private async Task SaveTracksToCsvAsync(IEnumerable<Artist> artistInformation)
        {
            // FileMode.Create truncates any file left over from an earlier run.
            using (var saveFile = File.Open(FilePath, FileMode.Create))
            using (var fileWriter = new StreamWriter(saveFile, Encoding.UTF8))
            {
                foreach (var artist in artistInformation)
                {
                    // Each line has six pipe-separated fields in tblBuzzArtist column order: empty
                    // ChartID, the Spotify name, the Spotify id, an empty field, then 0 and 0 for
                    // Streams.
                    var csvLine = string.Join("|",
                        string.Empty, // ChartID
                        artist.name, // ArtistName
                        artist.id, // ArtistId
                        string.Empty,
                        0,
                        0 // Streams
                        );

                    // WriteLineAsync ends each line with the writer's default Environment.NewLine,
                    // which matches the bulk loader's LineTerminator.
                    await fileWriter.WriteLineAsync(csvLine);
                }
            }
        }

        /// <summary>
        /// Execute sql bulk load that places the file into the database
        /// </summary>
        /// <returns></returns>
        private async Task BulkAddArtistDataAsync()
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Local makes the client send the file to the server. Ignore skips rows that clash
                // with an existing unique key instead of failing the load. The terminators must
                // match the format written by SaveTracksToCsvAsync.
                var bl = new MySqlBulkLoader(conn)
                {
                    Local = true,
                    FileName = FilePath,
                    TableName = "tblBuzzArtist",
                    FieldTerminator = "|",
                    LineTerminator = Environment.NewLine,
                    ConflictOption = MySqlBulkLoaderConflictOption.Ignore,
                    CharacterSet = "utf8"
                };

                await bl.LoadAsync();
            }
        }

        /// <summary>
        /// FilePath must stay equal to FileDirectory plus the file name, because ExecuteAsync
        /// creates only FileDirectory.
        /// </summary>
        private const string FileDirectory = @"popularartists\";
        private const string TempFileName = @"artistImport.csv";
        private const string FilePath = @"popularartists\artistImport.csv";

        /// <summary>
        /// GlobalAmount and CountryAmount are the numbers of names requested from the global chart
        /// and from each market's chart.
        /// </summary>
        private const int GlobalAmount = 500;
        private const int CountryAmount = 500;
        private const int FromDbAmount = 0;
    }
}
