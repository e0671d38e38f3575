/*
 * Brings the stored follower counts of every known Spotify artist up to date for the current day.
 * ExecuteAsync gets the artist ids from SpotifyArtistManager, drops those that already have a
 * follower log row for today, and fetches the rest from the Web API in batches of 50. The fetched
 * artists then go through four writes in order: a bulk replace of the current follower counts, a
 * pipe-separated CSV file, a MySQL bulk load of that file into the follower log table, and per-row
 * updates of the matching Buzz artists. The CSV write and the bulk load share one file path, so
 * they must run in that order before the file is deleted.
 */
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using PetaPoco.Business;
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.Database;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Spotify.Artists;
using Sony.Norraro.Spotify.Artists.Data;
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
    public class ImportArtistFollowersTask : IScheduledTask
    {
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly ErrorLoggingManager _errorLoggingManager;
        private readonly BuzzArtistManager _buzzArtistManager;
        protected readonly Logger Logger;
        protected readonly SpotifyArtistManager SpotifyArtistManager;

        /// <summary>
        /// The path is relative, so the file lands under the process's current working directory;
        /// ExecuteAsync creates the folder before anything writes to _FilePath.
        /// </summary>
        private const string _FileDirectory = @"artistfollowers\";
        private const string _TempFileName = @"artistfollowersimport.csv";
        private const string _FilePath = _FileDirectory + _TempFileName;

        public ImportArtistFollowersTask(
            SpotifyWebApi spotifyWebApi,
            ErrorLoggingManager errorLoggingManager,
            BuzzArtistManager buzzArtistManager,
            SpotifyArtistManager spotifyArtistManager,
            string loggerId = nameof(ImportArtistFollowersTask))
        {
            _spotifyWebApi = spotifyWebApi;
            _errorLoggingManager = errorLoggingManager;
            _buzzArtistManager = buzzArtistManager;
            SpotifyArtistManager = spotifyArtistManager;
            Logger = LogManager.GetLogger(loggerId);
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            // Create the directory where the csv-files will be saved
            Directory.CreateDirectory(_FileDirectory);

            try
            {
                Logger.Info("Starting import of artist followers...");
                // The ids come from the virtual GetArtistIdsAsync, so a subclass can narrow or
                // replace the set of artists to import.
                var artistIds = await GetArtistIdsAsync();

                var date = DateTime.Today;
                var artistsWithFollowerData = await GetArtistsWithFollowerDataAsync(date);
                // Except also removes duplicate ids. An artist that already has a log row dated
                // today is skipped, so a second run on the same day fetches only what is still
                // missing.
                var artistIdsMissingFollowerData = artistIds.Except(artistsWithFollowerData).ToList();
                var notFoundArtistIds = new ConcurrentBag<string>();

                Logger.Debug($"Importing follower data for {artistIdsMissingFollowerData.Count} artists...");

                if (artistIdsMissingFollowerData.Any())
                {
                    var artists = new ConcurrentBag<SpotifyWebAPI.Model.Artist>();
                    // Splits the ids into lists of at most 50. For example, 120 ids give batches
                    // of 50, 50 and 20, and batches.Count is 3 in the progress log.
                    var batches = artistIdsMissingFollowerData.Batch(50).ToList();
                    // The batch lambdas may run concurrently, which is why the results are
                    // collected in ConcurrentBag instances rather than plain lists.
                    await batches.ItemIndex().ForEachAsync(5, async artistBatch =>
                    {
                        try
                        {
                            Logger.Debug($"Fetching batch {artistBatch.Index} of {batches.Count}.");
                            var response = await _spotifyWebApi.GetAllArtistsAsync(artistBatch.Item.ToList());
                            response.ForEach(artists.Add);

                            // Ids that were sent but are absent from the response are recorded as
                            // not found; for example, a batch of 50 that returns 48 artists adds 2
                            // ids.
                            var missingData = artistBatch.Item.Except(response.Select(p => p.id)).ToList();
                            if (missingData.Any())
                            {
                                missingData.ForEach(p => notFoundArtistIds.Add(p));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed batch is logged and dropped so the other batches continue;
                            // its ids end up neither in artists nor in notFoundArtistIds.
                            Logger.Error(ex);
                            _errorLoggingManager.LogError(ex);
                        }
                    });

                    // Save the extracted data to database
                    if (artists.Any())
                    {
                        Logger.Debug("Saving follower data to database...");
                        
                        // The CSV write and the bulk load share _FilePath, and the file is deleted
                        // only after the load and the Buzz updates have finished. An exception in
                        // any of these steps skips the delete and goes to the outer catch.
                        await UpdateArtistFollowersAsync(artists);
                        await SaveFollowerDataToCsvAsync(artists, date);
                        await BulkAddFollowerDataAsync();

                        UpdateBuzzArtistFollowers(artists);

                        File.Delete(_FilePath);
                    }

                    if (notFoundArtistIds.Any())
                    {
                        Logger.Info($"{notFoundArtistIds.Count} artists not found:\n{string.Join("|", notFoundArtistIds)}");
                    }
                }
                Logger.Debug("All done!");
            }
            catch (Exception e)
            {
                _errorLoggingManager.LogError(new Exception("ImportArtistFollowers", e));
                Logger.Error(e, "Exception :(  {0}", e);
            }
            // Returns null both on success and after a caught failure; errors are reported only
            // through the logger and ErrorLoggingManager.
            return null;
        }

        /// <summary>
        /// Reads all artists synchronously and wraps the id list in a completed task to fit the
        /// async signature.
        /// </summary>
        protected virtual Task<List<string>> GetArtistIdsAsync() =>
            Task.FromResult(SpotifyArtistManager.GetArtists()
                .Select(x => x.ArtistId)
                .ToList());

        private async Task<List<string>> GetArtistsWithFollowerDataAsync(DateTime date) =>
            (await _buzzArtistManager.GetSpotifyArtistFollowerLogAsync(date))
                    .Select(a => a.ArtistId)
                    .ToList();

        private static async Task UpdateArtistFollowersAsync(IEnumerable<SpotifyWebAPI.Model.Artist> artists)
        {
            // Skips null artists and those without a follower total, then bulk-loads the rest
            // through PetaPoco with Replace, so an existing row with the same key is overwritten
            // rather than duplicated.
            var data = artists
                .Where(x => x != null && x.followers.total.HasValue)
                .Select(x => new SpotifyArtistFollowers
                {
                    ArtistId = x.id,
                    Followers = x.followers.total.Value,
                });
            await PetaPocoRepository.Instance.ImportBulkFileLoaderAsync(data, MySqlBulkLoaderConflictOption.Replace);
        }

        private void UpdateBuzzArtistFollowers(IEnumerable<SpotifyWebAPI.Model.Artist> artistInfo)
        {
            // Inner join of SpotifyArtistId against the API id. Buzz artists that were not fetched
            // in this run are left untouched, and each match is saved with its own
            // UpdateBuzzArtist call.
            var artists = _buzzArtistManager.GetBuzzArtists()
                .Join(artistInfo,
                    buzzArtist => buzzArtist.SpotifyArtistId,
                    apiArtist => apiArtist.id,
                    (buzzArtist, apiArtist) => new { BuzzArtist = buzzArtist, apiArtist });

            foreach (var bi in artists)
            {
                var artist = bi.BuzzArtist;
                // A missing total is stored as 0 here, unlike UpdateArtistFollowersAsync, which
                // skips such artists.
                artist.Followers = bi.apiArtist.followers.total ?? 0;

                _buzzArtistManager.UpdateBuzzArtist(artist);
            }
        }

        private async Task SaveFollowerDataToCsvAsync(IEnumerable<SpotifyWebAPI.Model.Artist> artistInformation, DateTime importDate)
        {
            var cultureInfo = CultureInfo.GetCultureInfo("sv-SE");
            using (FileStream saveFile = File.Open(_FilePath, FileMode.OpenOrCreate))
            using (StreamWriter fileWriter = new StreamWriter(saveFile))
            {
                foreach (var artist in artistInformation.Where(a => a != null))
                {
                    // Each line is id|date|followers, with the date formatted using the sv-SE
                    // short date pattern; a null total leaves the last field empty.
                    var text = string.Join("|", artist.id, importDate.ToString(cultureInfo.DateTimeFormat.ShortDatePattern), artist.followers.total);
                    await fileWriter.WriteLineAsync(text);
                }
            }
        }

        private async Task BulkAddFollowerDataAsync()
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Local = true makes the client read _FilePath and send it to the server. Fields
                // split on | and lines on the platform newline, matching what
                // SaveFollowerDataToCsvAsync wrote, and Replace overwrites rows with a duplicate
                // key.
                MySqlBulkLoader bulkLoader = new MySqlBulkLoader(conn)
                {
                    Local = true,
                    FileName = _FilePath,
                    TableName = "tblSpotifyArtistFollowerLog",
                    FieldTerminator = "|",
                    LineTerminator = Environment.NewLine,
                    ConflictOption = MySqlBulkLoaderConflictOption.Replace
                };
                await bulkLoader.LoadAsync();
            }
        }
    }
}
