/*
 * Builds a weekly top-20 track chart for each storefront from an Apple Music chart playlist, then
 * rebuilds per-track chart summaries. ExecuteAsync loops over the chart playlists and skips
 * storefronts that already have today's chart. For each other storefront it fetches the playlist's
 * tracks through GetPlaylistChartSongsAsync, saves them as a chart, and saves them again as the
 * current most-played chart. After the loop it merges playlist and most-played chart positions and
 * passes them to the aggregation. It then uploads the collected API responses and returns the task
 * log.
 */
using NLog;
using ConcurrentCollections;
using MoreLinq;
using MySql.Data.MySqlClient;
using Sentry;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Models;
using Sony.Norraro.Core.ResponseCollector;
using Sony.Norraro.Database;
using Sony.Norraro.Tasks.Tasks.AppleMusic.Aggregation;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks.AppleMusic
{
    /// <summary>
    /// Fetches the chart playlist tracks
    /// </summary>
    public class FetchAppleMusicChartPlaylistTracks : IScheduledTask
    {
        /// <summary>
        /// Injected collaborators, held for the object's lifetime; the chart manager does all chart
        /// reads and writes, the aggregation does summary building and saving.
        /// </summary>
        private readonly AppleMusicChartManager _chartManager;
        private readonly AppleMusicApi _appleMusicApi;
        private readonly ChartsAggregation _chartsAggregation;
        private readonly ResponseCollector _responseCollector;
        private readonly Logger _logger;

        /// <summary>
        /// Fetches the chart playlist tracks
        /// </summary>
        public FetchAppleMusicChartPlaylistTracks(
            AppleMusicChartManager chartManager,
            AppleMusicApi appleMusicApi,
            ChartsAggregation chartsAggregation,
            ResponseCollector responseCollector)
        {
            _chartManager = chartManager;
            _appleMusicApi = appleMusicApi;
            _chartsAggregation = chartsAggregation;
            _responseCollector = responseCollector;
            // Named logger, so this task's messages can be filtered apart from other tasks.
            _logger = LogManager.GetLogger("AppleMusicChartPlaylistTracks");
        }

        /// <inheritdoc/>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            // Sentry stays initialised for the whole run and is disposed when the method returns.
            using (SentrySdk.Init("https://YOUR_SENTRY_KEY@sentry.example/12"))
            {
                var scheduledTaskLog = new ScheduledTaskLog();

                var playlists = await _chartManager.GetChartPlaylistIdsPerStorefrontAsync();
                // Today's UTC WeeklyTop20 charts are loaded once before the loop, so a storefront
                // saved earlier today is skipped on a second run the same day.
                var existingPlaylistCharts = _chartManager.GetCharts(
                    new ChartsFilter { ChartType = ChartType.WeeklyTop20, Date = DateTime.UtcNow.Date });
                // One open connection is shared by every playlist save and by the summary
                // aggregation after the loop.
                using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
                {
                    foreach (var chartPlaylist in playlists)
                    {
                        // Each playlist has its own try, so one failing storefront is logged and
                        // the loop moves on to the next.
                        try
                        {
                            // Storefronts are matched case-insensitively, so a stored "SE" and a
                            // playlist display storefront "se" count as the same chart.
                            if (existingPlaylistCharts.Any(c => c.Storefront.Equals(chartPlaylist.DisplayStorefront, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                continue;
                            }
                            // Tracks are read from TracklistStorefront, but the chart is saved
                            // under DisplayStorefront, so the two may differ.
                            var playlistChartSongs = await GetPlaylistChartSongsAsync(chartPlaylist.TracklistStorefront, chartPlaylist.PlaylistId);

                            _logger.Log(LogLevel.Info, $"Fetched amount of songs from AppleApi: {playlistChartSongs?.Count ?? 0}.");
                            // A null list means the playlist or its track relationship was
                            // missing; an empty list is not null and is still saved.
                            if (playlistChartSongs == null)
                            {
                                _logger.Error("Could not get tracks for " + chartPlaylist.PlaylistId + " in " + chartPlaylist.DisplayStorefront);
                                continue;
                            }
                            _logger.Log(LogLevel.Info, $"Fetched amount of songs from AppleApi: {playlistChartSongs.Count()} for storefront {chartPlaylist.TracklistStorefront}.");
                            // SaveSongChartAsync runs inside this transaction, and the songs are
                            // only committed when Commit is reached without an exception.
                            using (var tran = await conn.BeginTransactionAsync())
                            {
                                var chartId = await _chartManager.SaveChartAsync(
                                    conn,
                                    chartPlaylist.DisplayStorefront, null,
                                    chartType: ChartType.WeeklyTop20,
                                    chartName: "track_chart_playlist");
                                await _chartManager.SaveSongChartAsync(conn, tran, chartId, playlistChartSongs);
                                tran.Commit();

                                _logger.Log(LogLevel.Info, "Saved playlist based track chart for " + chartPlaylist.PlaylistId +
                                  " in " + chartPlaylist.DisplayStorefront + ".");
                            }

                            // The same songs are also stored as the most-played chart for today's
                            // UTC date, after the commit and outside the transaction.
                            await _chartManager.SaveCurrentMostPlayedSongChartAsync(
                                chartPlaylist.DisplayStorefront, DateTime.UtcNow.Date, playlistChartSongs);

                            _logger.Log(LogLevel.Info,
                              $"Saved MostPlayedSongChart for {chartPlaylist.DisplayStorefront}. Amount of tracks: {playlistChartSongs.Count()}");
                        }
                        catch (Exception e)
                        {
                            // Only the last failure's message is kept, because each caught error
                            // overwrites ErrorMessage.
                            scheduledTaskLog.Error = true;
                            scheduledTaskLog.ErrorMessage = e.Message;
                            _logger.Error(e,
                                $"Error in chart playlist for {chartPlaylist.PlaylistId} in {chartPlaylist.DisplayStorefront}. Amount: {playlists.Count()}");
                        }
                    }

                    // Runs after every playlist, even when some failed; it is outside the
                    // per-playlist try, so an error here ends the method.
                    await SaveTrackSummaryAggregationAsync();
                }

                // The upload happens after the connection is disposed and whether or not any
                // playlist failed.
                _responseCollector.UploadFile(
                    "ResponseData/ChartsResponse.json",
                    "FetchAppleMusicChartPlaylistTracks");

                scheduledTaskLog.Finished = DateTimeOffset.UtcNow;
                return scheduledTaskLog;
            }
        }

        private async Task<List<ChartSongData>> GetPlaylistChartSongsAsync(string playlistStorefront, string playlistId)
        {
            var playlist = await _appleMusicApi.GetPlaylistAsync(playlistStorefront, playlistId, "FetchAppleMusicChartPlaylistTracks");
            // Any missing link in the chain returns null, which the caller treats as a failure.
            // Tracks without attributes are dropped, which is why GetAttributes never receives
            // null.
            return playlist?.relationships?.tracks?.data?
                .Where(p => p.attributes != null)
                .Select(t => new ChartSongData
                {
                    attributes = GetAttributes(t.attributes),
                    href = t.href,
                    id = t.id,
                    type = t.type,
                })
                .ToList();
        }

        private async Task SaveTrackSummaryAggregationAsync()
        {
            _logger.Debug("Getting all track positions");

            _logger.Debug("Building chart track summaries");
            var availablePlaylistCharts = await _chartManager.GetAvailableChartsOverviewAsync(ChartType.WeeklyTop20, "track_chart_playlist");
            var availableMostPlayedCharts = await _chartManager.GetAvailableChartsOverviewAsync(ChartType.Top100MostPlayed, "most-played");
            // Playlist and most-played overviews are grouped by storefront, and each date and
            // timestamp takes the maximum across both. For example, a playlist LatestDate of day 5
            // and a most-played one of day 7 give day 7.
            var available = availablePlaylistCharts.Union(availableMostPlayedCharts)
                .GroupBy(a => a.Storefront).Select(overviews => new AvailableSongChartOverview
                {
                    Storefront = overviews.First().Storefront,
                    LatestDate = overviews.Select(p => p.LatestDate).Max(),
                    LatestTimestamp = overviews.Select(p => p.LatestTimestamp).Max(),
                    PreviousDate = overviews.Select(p => p.PreviousDate).Max(),
                    PreviousTimestamp = overviews.Select(p => p.PreviousTimestamp).Max(),
                });
            // GroupBy has already made storefronts unique, so building the dictionary cannot hit a
            // duplicate key.
            var currentCharts = available.ToDictionary(p => p.Storefront);

            var positions = await GetTrackPositionsAsync();
            var trackChartSummaries = await _chartsAggregation.BuildTrackChartSummariesAsync(positions, currentCharts);

            _logger.Debug($"Done building track summaries. Amount: {trackChartSummaries.Count()}");

            _logger.Debug($"Saving chart track summaries to database. Amount: {trackChartSummaries.Count()}");
            await _chartsAggregation.SaveTrackChartSummariesAsync(trackChartSummaries);

            _logger.Debug("Done saving chart track summaries to database");
        }

        /// <summary>
        /// Returns every playlist position, plus the most-played positions whose storefront and
        /// date have no playlist chart.
        /// </summary>
        private async Task<List<ChartPosition>> GetTrackPositionsAsync()
        {
            var allPlaylistPosition = await _chartsAggregation.GetAllPlaylistChartPositionsPerTrackAsync();
            var positions = await _chartsAggregation.GetAllChartPositionsPerTrackAsync(
                    ChartType.Top100MostPlayed, "most-played");

            //Since round 2 we also get most played charts from playlist-based storefronts 
            //Only interested in songs that have a position < 100
            //There are overlaps so these parts are to not count them double
            var result = allPlaylistPosition;
            // Keeps positions 1 to 99, because position 100 fails the < 100 test.
            var mostPlayedPositions = positions.Where(p => p.Position < 100);
            // Anonymous types compare by value, so the hash set finds a storefront and date pair
            // built separately in the filter below.
            var playlistData = Enumerable.ToHashSet(allPlaylistPosition
                .Select(p => new { p.Storefront, p.Date })
                .Distinct());
            // For example, with playlist data for (SE, day 1), a most-played SE day 1 entry is
            // dropped, while an SE day 2 entry at position 50 is added.
            var notIncludedYet = mostPlayedPositions.Where(
                p =>
                    !playlistData.Contains(
                        new { p.Storefront, p.Date }));
            // result is the same list as allPlaylistPosition, so AddRange adds to the list
            // returned by the aggregation.
            result.AddRange(notIncludedYet);

            return result;
        }

        /// <summary>
        /// Copies Apple track attributes into the chart model field by field. Artwork stays null
        /// when the source has none, so no empty Artwork object is created.
        /// </summary>
        private ChartSongAttributes GetAttributes(TrackAttributes trackAttributes)
        {
            return new ChartSongAttributes
            {
                artistName = trackAttributes.artistName,
                artwork = trackAttributes.artwork == null ? null : new Artwork
                {
                    bgColor = trackAttributes.artwork.bgColor,
                    url = trackAttributes.artwork.url,
                    height = trackAttributes.artwork.height,
                    textColor1 = trackAttributes.artwork.textColor1,
                    textColor2 = trackAttributes.artwork.textColor2,
                    textColor3 = trackAttributes.artwork.textColor3,
                    textColor4 = trackAttributes.artwork.textColor4,
                    width = trackAttributes.artwork.width,
                },
                discNumber = trackAttributes.discNumber,
                durationInMillis = trackAttributes.durationInMillis,
                genreNames = trackAttributes.genreNames,
                name = trackAttributes.name,
                releaseDate = trackAttributes.releaseDate,
                trackNumber = trackAttributes.trackNumber,
                url = trackAttributes.url,
            };
        }
    }
}
