/*
 * Computes per-market playlist category streams for one day and bulk-stores them. For each of four
 * fixed analytics accounts in turn, the private overload takes one application per Spotify region
 * code, skipping global-push and workout-market applications. For each region it asks
 * SpotifyAnalyticsManager for one result in each of two playlist categories and gathers them. The
 * public method then bulk-loads that account's rows before moving to the next account.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using NLog;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.Spotify.Analytics
{
    public class CalculatePlaylistCategoryStreams
    {
        private readonly IApplicationInstanceManager _applicationInstanceManager;
        private readonly SpotifyAnalyticsManager _spotifyAnalyticsManager;

        private readonly ILogger _logger;

        public CalculatePlaylistCategoryStreams(IApplicationInstanceManager applicationInstanceManager, SpotifyAnalyticsManager spotifyAnalyticsManager)
        {
            _applicationInstanceManager = applicationInstanceManager;
            _spotifyAnalyticsManager = spotifyAnalyticsManager;
            _logger = LogManager.GetLogger("SpotifyStreamingAggregatedReportApi");
        }

        public async Task CalculatePlaylistCategoryStreamsAsync(DateTime date)
        {
            // Accounts are handled one after another, each fully calculated and stored before the
            // next begins.
            var spotifyAnalyticsAccountIds = new List<SpotifyAnalyticsAccount>()
            {
                SpotifyAnalyticsAccount.Sony,
                SpotifyAnalyticsAccount.Orchard,
                SpotifyAnalyticsAccount.SonyMusicEntertainmentJapan,
                SpotifyAnalyticsAccount.SonyMusicEntertainmentJapanInternational
            };

            foreach (var spotifyAnalyticsAccountId in spotifyAnalyticsAccountIds)
            {
                var categoryStreamsForDate = await CalculatePlaylistCategoryStreamsAsync((int)spotifyAnalyticsAccountId, date);

                // Replace lets a recalculation for the same date overwrite earlier rows that
                // collide on a key instead of adding duplicates.
                await PetaPoco.Business.PetaPocoRepository.Instance.ImportBulkFileLoaderAsync(categoryStreamsForDate, MySql.Data.MySqlClient.MySqlBulkLoaderConflictOption.Replace);
            }
        }

        private async Task<List<PlaylistCategoryStreams>> CalculatePlaylistCategoryStreamsAsync(int spotifyAnalyticsAccountId, DateTime streamsDate)
        {
            // A ConcurrentBag is used because the per-region handlers given to ForEachAsync all
            // add to it; the returned list has no set order.
            var categoryStreamsForDate = new ConcurrentBag<PlaylistCategoryStreams>();

            // DistinctBy keeps the first application for each region code, so each region is
            // calculated once. With three distinct regions, each account yields six rows, and a
            // date yields twenty-four.
            await _applicationInstanceManager.GetApplications()
                .Where(a => !a.GlobalPushApplication && !a.WorkoutMarket)
                .DistinctBy(a => a.SpotifyRegionCode)
                .ForEachAsync(5, async (app) =>
                {
                    // All regions tied to the application's region code are passed along with that
                    // application.
                    var appRegions = _applicationInstanceManager.GetApplicationRegions(app.SpotifyRegionCode);

                    _logger.Info($"Calculating category streams for market '{app.SpotifyRegionCode}' and account {spotifyAnalyticsAccountId} for Sony's playlists in {streamsDate}...");

                    // The same calculation runs twice per region, once for each category, and both
                    // results are kept.
                    var musicCategoryStreams = await _spotifyAnalyticsManager.CalculatePlaylistCategoryStreams(spotifyAnalyticsAccountId, streamsDate, app, appRegions, StaticBuzzCategory.WorldwideNewMusic);
                    categoryStreamsForDate.Add(musicCategoryStreams);

                    _logger.Info($"Calculating category streams for market '{app.SpotifyRegionCode}' and account {spotifyAnalyticsAccountId} for Spotify's playlists in {streamsDate}...");

                    var spotifyCategoryStreams = await _spotifyAnalyticsManager.CalculatePlaylistCategoryStreams(spotifyAnalyticsAccountId, streamsDate, app, appRegions, StaticBuzzCategory.FilterSpotifyPlaylists);
                    categoryStreamsForDate.Add(spotifyCategoryStreams);
                });

            return categoryStreamsForDate.ToList();
        }
    }
}
