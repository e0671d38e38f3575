/*
 * Imports today's Apple Music charts for every storefront the API lists. ExecuteAsync gets the
 * storefronts and the charts already stored for the current UTC date, then FetchChartsAsync
 * fetches each storefront's overall chart and each genre chart not yet stored, writing each one
 * through SaveChartAsync in its own transaction. The groups fetched in this run then go to
 * SaveCurrentChartSongToplistAsync, which stores each storefront's most-played songs. It reuses a
 * fetched chart where one exists and calls the API otherwise. Failures are logged per storefront,
 * per genre or for the whole run and are never rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using NLog;
using Sentry;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Models;
using Sony.Norraro.AppleMusic.Playlists;
using Sony.Norraro.Core.ResponseCollector;
using Sony.Norraro.Database;
using Sony.Norraro.Tasks.Tasks.AppleMusic.Aggregation;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.AppleMusic
{
    /// <summary>
    /// Scheduled task whose only state is the injected API client, managers, response collector and
    /// logger. All per-run data is passed between methods as arguments.
    /// </summary>
    public class FetchAppleMusicCharts : IScheduledTask
    {
        private readonly AppleMusicApi _appleMusicApi;
        private readonly AppleMusicChartManager _chartsManager;
        private readonly AppleMusicPlaylistManager _appleMusicPlaylistManager;

        private readonly ResponseCollector _responseCollector;
        private readonly Logger _logger;

        /// <summary>
        /// The chartsAggregation argument is accepted but not kept. The logger is named
        /// "ImportAppleMusicData" rather than after this class.
        /// </summary>
        public FetchAppleMusicCharts(AppleMusicApi            appleMusicApi,
                                     AppleMusicChartManager   chartsManager,
                                     ChartsAggregation        chartsAggregation,
                                     AppleMusicPlaylistManager appleMusicPlaylistManager,
                                     ResponseCollector        responseCollector)
        {
            _appleMusicApi = appleMusicApi;
            _chartsManager = chartsManager;
            _appleMusicPlaylistManager = appleMusicPlaylistManager;

            _logger  = LogManager.GetLogger("ImportAppleMusicData");
            _responseCollector = responseCollector;
        }

        /// <summary>
        /// Always returns null, whether the run succeeds or fails. The id argument is not read.
        /// </summary>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            // Sentry is initialised only for the duration of the run. Disposing the returned
            // handle at the end of the using block flushes and shuts the client down.
            using (SentrySdk.Init("https://SENTRY_KEY_PLACEHOLDER@sentry.monitoring.example/10"))
            {
                try
                {
                    _logger.Debug("Getting storefronts");
                    var allStorefrontsResponse = await _appleMusicApi.GetAllStorefrontsAsync();

                    // One UTC midnight value serves both the existing-chart lookup and the
                    // most-played save. A second run on the same UTC day skips charts already
                    // stored, while a run just after midnight UTC starts a new date and fetches
                    // everything again.
                    var today               = DateTime.UtcNow.Date;
                    // Loaded once before fetching and never updated, so charts saved during this
                    // run are not added to this list.
                    var existingCharts      = _chartsManager.GetCharts(today);
                    var storefrontIds       = allStorefrontsResponse.data.Select(p => p.id).ToList();
                    _logger.Debug($"Got {storefrontIds.Count} storefronts");

                    _logger.Debug("Begin importCharts");
                    // Per-storefront failures are swallowed inside FetchChartsAsync, so this call
                    // returns the groups that succeeded rather than throwing.
                    var allCharts = await FetchChartsAsync(storefrontIds, existingCharts);
                    _logger.Debug("Done importCharts");

                    // Runs only after every fetch has finished, so the bag it reads is complete.
                    await SaveCurrentChartSongToplistAsync(storefrontIds, today, allCharts);

                    // In the same try block as the steps above, so it is skipped if anything
                    // earlier throws out of the try.
                    _responseCollector.UploadFile("ResponseData/ChartsResponse.json", "FetchAppleMusicCharts");
                }
                catch (Exception ex)
                {
                    // Reached for failures outside the per-storefront handlers, such as listing
                    // storefronts or loading existing charts. These end the run without an upload.
                    _logger.Error(ex);
                }

                return null;
            }
        }

        /// <summary>
        /// For each storefront, takes the "most-played" song list from that storefront's overall
        /// chart in this run's results. If that chart was skipped because it already existed,
        /// failed to save, or lacks that key, it fetches the list from the API with a limit of 50
        /// instead.
        /// </summary>
        private async Task SaveCurrentChartSongToplistAsync(List<string> storefrontIds, DateTime today,
                                                            ConcurrentBag<ChartDataGroup> allCharts)
        {
            await storefrontIds.ForEachAsync(5, async storefront =>
            {
                try
                {
                    // Only groups with no genre id are overall charts. SingleOrDefault throws when
                    // two groups match, and the catch below then skips this storefront. The
                    // null-conditional makes the whole chain null when no group matches, and
                    // GetValueOrDefault gives null when the key is absent.
                    var chart = allCharts.SingleOrDefault(c => c.Storefront == storefront && !c.GenreId.HasValue)
                                        ?.ChartData.Songs.GetValueOrDefault("most-played");

                    if (chart == null)
                    {
                        _logger.Debug($"Fetching Most played song chart for {storefront}");

                        chart = await _appleMusicApi
                                     .GetPaginatedSongChartAsync(storefront, "most-played", limit: 50);
                    }

                    // An empty list is logged as a warning and nothing is saved for that
                    // storefront.
                    if (chart.Any())
                    {
                        _logger.Debug($"Storing Most played song chart for {storefront}, Count: {chart.Count()}");

                        await _chartsManager.SaveCurrentMostPlayedSongChartAsync(storefront, today, chart);
                    }
                    else
                    {
                        _logger.Warn($"Could not get Most played song chart for {storefront}");
                    }
                }
                catch (Exception ex)
                {
                    // Errors are caught per storefront, so one failing storefront does not stop
                    // the others.
                    _logger.Error(ex);
                }
            });
        }

        /// <summary>
        /// Writes one group's song, album, music video and playlist charts on one connection and
        /// transaction. Each dictionary key becomes a chart row through
        /// _chartsManager.SaveChartAsync, and that row's id is used to store the list's entries. An
        /// exception anywhere leaves the transaction uncommitted, and it propagates to the caller.
        /// </summary>
        private async Task SaveChartAsync(ChartDataGroup fullChartViewModel)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            using (var tran = await conn.BeginTransactionAsync())
            {
                // Song and album lists are written even when empty, while music video and playlist
                // lists are filtered by Any() and empty ones get no chart row.
                var songCharts = fullChartViewModel.ChartData?.Songs;
                if (songCharts != null)
                    foreach (var songChartList in songCharts)
                    {
                        // The chart row call gets the connection but not the transaction, unlike
                        // the entry saves that follow.
                        var songChartId = await _chartsManager.SaveChartAsync(conn, fullChartViewModel.Storefront,
                                                                              fullChartViewModel.GenreId,
                                                                              ChartType.SongChart, songChartList.Key);
                        await _chartsManager.SaveSongChartAsync(conn, tran, songChartId, songChartList.Value);
                        _logger.Log(LogLevel.Info,
                                    $"Saving to db songChartList: {fullChartViewModel.Storefront}, {fullChartViewModel.GenreId}, {ChartType.SongChart}, {songChartList.Key}, {songChartList.Value.Count()}.");
                    }

                var albumCharts = fullChartViewModel.ChartData?.Albums;
                if (albumCharts != null)
                    foreach (var albumChartList in albumCharts)
                    {
                        var albumChartId = await _chartsManager.SaveChartAsync(conn, fullChartViewModel.Storefront,
                                                                               fullChartViewModel.GenreId,
                                                                               ChartType.AlbumChart, albumChartList.Key);
                        await _chartsManager.SaveAlbumChartAsync(conn, tran, albumChartId, albumChartList.Value);
                        _logger.Log(LogLevel.Info,
                                    $"Saving to db albumChartList: {fullChartViewModel.Storefront}, {fullChartViewModel.GenreId}, {ChartType.AlbumChart}, {albumChartList.Key},  {albumChartList.Value.Count()}.");
                    }

                var musicVideoCharts = fullChartViewModel.ChartData?.MusicVideos;
                if (musicVideoCharts != null)
                    foreach (var musicVideoChartList in musicVideoCharts.Where(c => c.Value.Any()))
                    {
                        var musicVideoChartId = await _chartsManager.SaveChartAsync(conn,
                                                                                    fullChartViewModel.Storefront,
                                                                                    fullChartViewModel.GenreId,
                                                                                    ChartType.MusicVideoChart,
                                                                                    musicVideoChartList.Key);
                        await _chartsManager.SaveMusicVideoChartAsync(conn, tran, musicVideoChartId,
                                                                      musicVideoChartList.Value);
                        _logger.Log(LogLevel.Info,
                                    $"Saving to db musicVideoChartList: {fullChartViewModel.Storefront}, {fullChartViewModel.GenreId}, {ChartType.MusicVideoChart}, {musicVideoChartList.Key},  {musicVideoChartList.Value.Count()}.");
                    }

                var playlists = fullChartViewModel.ChartData?.Playlists;
                if (playlists != null)
                    foreach (var playlistList in playlists.Where(c => c.Value.Any()))
                    {
                        // Example: if the chart lists playlists a, b and c and the database knows
                        // a and c, the counts differ (3 vs 2) and Except yields b, which is then
                        // added. A duplicated id also makes the counts differ, but Except then
                        // yields nothing.
                        var playlistIds = playlistList.Value.Select(x => x.id).ToList();

                        // The playlist manager is not given this connection or transaction, either
                        // for this lookup or for the upserts below.
                        var playlistsFromDb = await _appleMusicPlaylistManager.GetPlaylistsByIds(playlistIds);

                        if (playlistIds.Count() != playlistsFromDb.Count)
                        {
                            var missing = playlistIds.Except(playlistsFromDb.Select(x => x.Id));

                            foreach (var id in missing)
                            {
                                // The id came from this same list, so a match is found.
                                var playlist =
                                    (from p in playlistList.Value where p.id == id select p).FirstOrDefault();

                                // The first curator whose name matches is used, and no match
                                // leaves CuratorId null.
                                var curator = (from p in _chartsManager.GetCuratorByName(playlist.attributes.curatorName)
                                               select p).FirstOrDefault();
                                // A missing lastModifiedDate falls back to local time
                                // (DateTime.Now), not UTC. An unparsable value makes
                                // DateTime.Parse throw, which aborts the whole group before
                                // commit.
                                await _appleMusicPlaylistManager.AddOrUpdatePlaylistAsync(
                                    new AppleMusicPlaylist
                                    {
                                        Id           = playlist.id,
                                        Artwork      = playlist.attributes.artwork.url,
                                        CuratorId    = curator?.Id,
                                        LatestUpdate = playlist.attributes.lastModifiedDate != null
                                                                                                   ? DateTime.Parse(
                                                                                                       playlist
                                                                                                          .attributes
                                                                                                          .lastModifiedDate)
                                                                                                   : DateTime.Now,
                                        PlaylistType = playlist.attributes.playlistType,
                                        Name         = playlist.attributes.name

                                    });
                            }
                        }

                        var playlistChartId = await _chartsManager.SaveChartAsync(conn, fullChartViewModel.Storefront,
                                                                                  fullChartViewModel.GenreId,
                                                                                  ChartType.PlaylistChart,
                                                                                  playlistList.Key);
                        // Only the playlist entry saver also receives the storefront.
                        await _chartsManager.SavePlaylistChartAsync(conn, tran, playlistChartId,
                                                                    playlistList.Value,
                                                                    fullChartViewModel.Storefront);
                        _logger.Log(LogLevel.Info,
                                    $"Saving to db playlistChart: {playlistChartId}, {playlistList.Value.Count()}, {fullChartViewModel.Storefront}.");
                    }

                // Reached only if every list above was saved. Otherwise the transaction is
                // disposed without commit.
                tran.Commit();
            }
        }

        /// <summary>
        /// Runs the per-storefront work through ForEachAsync with 5 as its first argument. It
        /// returns only the groups fetched and saved in this run, so charts already stored today,
        /// or ones that failed to fetch or save, are absent.
        /// </summary>
        private async Task<ConcurrentBag<ChartDataGroup>> FetchChartsAsync(List<string> storefrontIds,
                                                                           List<AppleMusicChart> existingCharts)
        {
            // A concurrent collection, because the storefront lambdas may add to it at the same
            // time.
            var allCharts = new ConcurrentBag<ChartDataGroup>();

            await storefrontIds.ForEachAsync(5, async storefrontId =>
            {
                _logger.Debug("Getting chart genres for " + storefrontId);
                try
                {
                    // The overall chart is fetched only when no stored chart for this date has
                    // this storefront and a null genre.
                    if (!existingCharts.Any(c => c.Storefront == storefrontId && !c.GenreId.HasValue))
                    {
                        _logger.Debug("Getting global chart for " + storefrontId);
                        var fullChartViewModel =
                            await _appleMusicApi.GetFullChartAsync(storefrontId, limit: 50);
                        // Songs, MusicVideos, Albums and Playlists are keyed by chart name, so
                        // these counts are numbers of chart lists, not numbers of items.
                        _logger.Log(LogLevel.Info,
                                    $"Fetched from AppleApi for no genre. " +
                                    $"Songs: {fullChartViewModel.Songs.Count()}, " +
                                    $"music videos: {fullChartViewModel.MusicVideos.Count()}, " +
                                    $"albums: {fullChartViewModel.Albums.Count()}, " +
                                    $"playlists: {fullChartViewModel.Playlists.Count()}.");

                        var noGenreDataGroup
                            = new ChartDataGroup
                            {
                                GenreId   = null,
                                Storefront = storefrontId,
                                ChartData = fullChartViewModel
                            };

                        // Saved before being added, so a save failure leaves the group out of the
                        // results and the toplist step falls back to the API.
                        await SaveChartAsync(noGenreDataGroup);
                        allCharts.Add(noGenreDataGroup);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error getting global chart for " + storefrontId);
                }

                // A separate try block, so genre charts are still attempted when the overall chart
                // failed.
                try
                {
                    var chartGenres = await _appleMusicApi.GetChartGenresAsync(storefrontId);
                    // Genres are saved on every run, even when all their charts already exist.
                    await _chartsManager.SaveGenresAsync(storefrontId, chartGenres);

                    foreach (var chartGenre in chartGenres)
                    {
                        try
                        {
                            // Each genre chart is skipped when a stored chart for this date
                            // matches both the storefront and the genre id.
                            if (!existingCharts.Any(c =>
                                                        c.Storefront == storefrontId &&
                                                        c.GenreId == chartGenre.id))
                            {
                                _logger.Debug($"Getting chart for {storefrontId} and genre {chartGenre.attributes.name} ({chartGenre.id})");
                                var fullChartViewModel =
                                    await _appleMusicApi.GetFullChartAsync(storefrontId, chartGenre.id,
                                                                           50);
                                _logger.Log(LogLevel.Info,
                                            $"Fetched from AppleApi for genre: {chartGenre.id} ({chartGenre.attributes.name}). " +
                                            $"Songs: {fullChartViewModel.Songs.Count()}, " +
                                            $"music videos: {fullChartViewModel.MusicVideos.Count()}, " +
                                            $"albums: {fullChartViewModel.Albums.Count()}, " +
                                            $"playlists: {fullChartViewModel.Playlists.Count()}.");
                                // This group carries the genre id, so the toplist lookup, which
                                // needs a null GenreId, ignores it.
                                var noGenreDataGroup = new ChartDataGroup
                                {
                                    GenreId    = chartGenre.id,
                                    Storefront = storefrontId,
                                    ChartData  = fullChartViewModel
                                };
                                await SaveChartAsync(noGenreDataGroup);

                                allCharts.Add(noGenreDataGroup);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Caught per genre, so one failing genre does not stop the rest of
                            // this storefront's genres.
                            _logger.Error(ex,
                                          $"Error getting chart for {storefrontId} and genre {chartGenre.attributes.name} ({chartGenre.id})");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failing to fetch or save the genre list skips every genre chart for this
                    // storefront. The overall chart handled above is unaffected.
                    _logger.Error(ex, "Error getting genres for " + storefrontId);
                }
            });

            return allCharts;
        }
    }
}
