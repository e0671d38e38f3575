/*
 * Collects song ids that lack stored information from three sources, which are songs in the latest
 * chart, playlist songs and songs missing album or artist data, and merges them by storefront key.
 * It then fetches those songs from the Apple API in batches of at most 300 ids and passes
 * everything it gathered to the update helper, which saves the songs with their related data. The
 * steps run in order: identify, fetch, save. A failing batch or storefront is logged and skipped,
 * so saving goes ahead with whatever songs were fetched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ConcurrentCollections;
using MoreLinq;
using NLog;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Helpers;
using Sony.Norraro.AppleMusic.Playlists;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.ConsoleUtility;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.AppleMusic
{
    public class UpdateAppleMusicSongsTask : IScheduledTask
    {
        private readonly AppleMusicSongManager _appleMusicSongManager;
        private readonly AppleMusicPlaylistManager _appleMusicPlaylistManager;
        private readonly AppleMusicChartManager _appleMusicChartManager;
        private readonly AppleMusicUpdateHelper _appleMusicUpdateHelper;
        private readonly Logger _logger;
        /// <summary>
        /// This is the number of ids sent per API request, so 650 ids for one storefront become
        /// batches of 300, 300 and 50.
        /// </summary>
        private const int _MaxSongBatchSize = 300; // Apple says the max is 300

        public UpdateAppleMusicSongsTask(AppleMusicSongManager appleMusicSongManager,
                                         AppleMusicPlaylistManager appleMusicPlaylistManager,
                                         AppleMusicChartManager appleMusicChartManager,
                                         AppleMusicUpdateHelper appleMusicUpdateHelper)
        {
            _appleMusicSongManager = appleMusicSongManager;
            _appleMusicPlaylistManager = appleMusicPlaylistManager;
            _appleMusicChartManager = appleMusicChartManager;
            _appleMusicUpdateHelper = appleMusicUpdateHelper;
            _logger = LogManager.GetLogger("UpdateAppleMusicSongsTask");
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var addMissingSongInformation = AddMissingSongInformationAsync();

            await addMissingSongInformation.ConfigureAwait(false);

            return null;
        }

        private async Task AddMissingSongInformationAsync()
        {
            var missingSongIdsByStorefront = await IdentifySongsToFetchAsync().ConfigureAwait(false);
            var songs = await GetSongsAsync(missingSongIdsByStorefront).ConfigureAwait(false);
            await _appleMusicUpdateHelper.SaveSongsWithRelatedDataAsync(songs, _logger).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets a list of songs that does not yet exist in AM data for all songs in Apple Music charts and playlists
        /// </summary>
        /// <returns>List of song ids</returns>
        private async Task<Dictionary<string, List<long>>> IdentifySongsToFetchAsync()
        {
            _logger.Debug("Checking which chart songs need information...");
            // The dictionary starts empty, so when there is no chart date the chart source adds
            // nothing to the merge.
            var chartSongs = new Dictionary<string, List<long>>();
            var latestChartDate = await _appleMusicChartManager.GetLatestChartDateAsync().ConfigureAwait(false);
            if (latestChartDate != null)
            {
                chartSongs = await _appleMusicChartManager.GetSongIdsWithoutInformationByStorefrontAsync(latestChartDate.Value).ConfigureAwait(false);
            }

            _logger.Debug("Checking which songs are missing album or artist...");
            var songsMissingArtist = await _appleMusicSongManager.GetSongsMissingDataAsync().ConfigureAwait(false);

            _logger.Debug("Checking which playlist songs need information...");
            var playlistSongs = await _appleMusicPlaylistManager.GetSongIdsWithoutInformationByStorefrontAsync().ConfigureAwait(false);

            // merge song ids by storefront and distinct
            var mergedStorefrontSongs = chartSongs.Union(playlistSongs).Union(songsMissingArtist).GroupBy(k => k.Key, v => v.Value).ToDictionary(k => k.Key, v => v.SelectMany(p => p).Distinct().ToList());
            var totalIds = mergedStorefrontSongs.Sum(s => s.Value.Count);
            _logger.Debug($"Got {totalIds} missing songs to get information for.");

            return mergedStorefrontSongs;
        }

        /// <summary>
        /// Get the Songs from the Apple API
        /// </summary>
        public async Task<IList<AppleMusicSong>> GetSongsAsync(Dictionary<string, List<long>> mergedStorefrontSongs)
        {
            // A ConcurrentBag is used so that batch callbacks can add songs without extra locking
            // if they run at the same time.
            var allSongs = new ConcurrentBag<AppleMusicSong>();

            foreach (var storefront in mergedStorefrontSongs)
            {
                _logger.Debug($"Fetching a total of {storefront.Value.Count} songs from API for {storefront.Key}.");

                try
                {
                    // MoreLinq Batch splits the ids into chunks of at most _MaxSongBatchSize, and
                    // only the last chunk can be smaller.
                    var byGroup = storefront.Value.Batch(_MaxSongBatchSize).ToList();
                    var count = byGroup.Count;

                    // The progress bar counts batches rather than songs, and the using declaration
                    // disposes it when this storefront's iteration ends.
                    using var progress = new ConsoleProgressBarCount(count);
                    // ForEachAsync is given 10, the batch callback and the progress bar.
                    await byGroup.ForEachAsync(10, async songIdsBatch =>
                    {
                        try
                        {
                            var songs = await _appleMusicUpdateHelper.FetchAppleMusicSongsAsync(storefront.Key, songIdsBatch).ConfigureAwait(false);
                            songs.ForEach(allSongs.Add);
                        }
                        catch (Exception e)
                        {
                            // The failed batch's songs are dropped, while the other batches and
                            // storefronts continue.
                            _logger.Error(e, "Could not load batch of songs");
                        }
                    }, progress);
                }
                catch (Exception e)
                {
                    // This outer catch handles failures outside a single batch and moves on to the
                    // next storefront.
                    _logger.Error(e, $"Could not load songs from {storefront}");
                }
            }

            // The result is a snapshot of the bag, so song order does not follow storefront or
            // batch order.
            return allSongs.ToList();
        }
    }
}
