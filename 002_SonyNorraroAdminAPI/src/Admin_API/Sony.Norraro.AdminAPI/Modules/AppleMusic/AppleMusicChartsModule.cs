/*
 * Serves read-only HTTP GET routes that return chart data as JSON: chart listings filtered by
 * query values, chart genres, one chart's entries, the latest most-played song chart, and a
 * per-storefront summary of one track's chart history. Each handler reads query or route values,
 * asks the injected chart manager for stored rows, and where needed asks the song manager for song
 * details or ISRCs before shaping view models. Positions from the managers are treated as
 * zero-based, and every route that returns positions adds one before responding. The storefront
 * may arrive under any of four query names, resolved by ReadStorefrontFromRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using MoreLinq;
using Nancy;
using Sony.Norraro.AdminAPI.ViewModels.AppleMusic.Chart;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
    public class AppleMusicChartsModule : BaseModule
    {
        /// <summary>
        /// Used by the private helpers; the route lambdas use the constructor parameters directly,
        /// which refer to the same instances.
        /// </summary>
        private readonly AppleMusicChartManager _chartManager;
        private readonly AppleMusicSongManager _songManager;

        public AppleMusicChartsModule(IApplicationInstanceManager applicationInstanceManager, AppleMusicChartManager chartManager, AppleMusicSongManager songManager) : base(applicationInstanceManager)
        {
            _chartManager = chartManager;
            _songManager = songManager;

            // Returns a dictionary keyed by storefront whose lists each hold one summary for the
            // track identified by the isrc query value.
            Get["AppleMusicChartsForTrack", "/AppleMusic/Charts/TrackSummary", true] = async (parameters, cx) =>
            {
                string isrc = Request.Query.isrc;

                var marketSummaries = await GetChartSummaryForTrackAsync(isrc);

                // FixPositionIndexing mutates the summaries in place, so it must run exactly once
                // per request; a second call would add another one to every position.
                marketSummaries = FixPositionIndexing(marketSummaries);


                return Response.AsJson(marketSummaries);

            };

            Get["AppleMusicAvailableCharts", "/AppleMusic/Charts/AvailableCharts", true] = async (parameters, cx) =>
            {
                var chartsFilter = new ChartsFilter();

                chartsFilter.Storefront = ReadStorefrontFromRequest();

                chartsFilter.Date = ((String)Request.Query.date).ToDateTimeOrDefault();

                chartsFilter.ChartType = ((String)Request.Query.chartType).ToEnumOrDefault<ChartType>();

                chartsFilter.ChartName = Request.Query.chartname;

                // The literal text null, in any case, sets GenreIsNull so a caller can ask for
                // charts without a genre, which differs from leaving genreId out; the same string
                // is still passed to the numeric parse.
                string genreId = Request.Query.genreId;
                chartsFilter.GenreIsNull = string.Equals(genreId, "null", StringComparison.InvariantCultureIgnoreCase);
                chartsFilter.GenreId = genreId.ToIntOrDefault();

                var charts = chartManager.GetCharts(chartsFilter);

                // The projection is lazy and runs when the JSON response is serialized.
                var chartsViewModel = charts.Select(p => Mapper.Map<AppleMusicChartViewModel>(p));

                return Response.AsJson(chartsViewModel);
            };

            Get["AppleMusicChartGenres", "/AppleMusic/Charts/Genres", true] = async (parameters, cx) =>
            {
                string storefront = ReadStorefrontFromRequest();

                var genres = chartManager.GetChartGenres(storefront);

                return Response.AsJson(genres);
            };

            Get["AppleMusicChartEntriesById", "/AppleMusic/Charts/{chartId}", true] = async (parameters, cx) =>
            {
                int? chartId = parameters.chartId;

                // A chartId that binds to no value returns 400 before any lookup is made.
                if (!chartId.HasValue)
                {
                    return HttpStatusCode.BadRequest;
                }

                var chart = chartManager.GetChart(chartId.Value);

                if (chart == null)
                {
                    return HttpStatusCode.NotFound;
                }

                // Starts as an empty list so a chart type not handled below responds with empty
                // ChartPositions rather than null.
                IEnumerable<IAppleMusicChartEntry> chartEntries = new List<IAppleMusicChartEntry>();

                if (chart.ChartType == ChartType.Album)
                {
                    chartEntries = GetAlbumChartEntries(chart);
                }
                else if (chart.ChartType == ChartType.MusicVideos)
                {
                    chartEntries = GetMusicVideoChart(chart);
                }
                else if (chart.ChartType == ChartType.MostPlayed)
                {
                    // MostPlayed and Playlist charts share the song path, which also adds song
                    // details and last week's position.
                    chartEntries = await GetSongChartEntriesAsync(chart);
                }
                else if (chart.ChartType == ChartType.Playlist)
                {
                    chartEntries = await GetSongChartEntriesAsync(chart);
                }

                var viewModel = new AppleMusicChartDataViewModel()
                {
                    GenreId = chart.GenreId,
                    Date = chart.Date,
                    Chartname = chart.Chartname,
                    Charttype = chart.ChartType,
                    Country = chart.Storefront,
                    Id = chart.Id,
                    Timestamp = chart.Timestamp,
                    ChartPositions = chartEntries
                };

                return Response.AsJson(viewModel);
            };

            Get["AppleMusicLatestMostPlayedSongChart", "/AppleMusic/Charts/LatestMostPlayedSongChart", true] = async (parameters, cx) =>
            {
                string storefront = ReadStorefrontFromRequest();

                List<AppleMusicChartSongMostPlayedSongEntry> mostPlayedSongChartEntries = chartManager.GetMostPlayedSongChartEntries(storefront);

                // Distinct keeps the ISRC lookup to one request per song even when a song appears
                // in several rows.
                List<long> songIds = mostPlayedSongChartEntries.Select(s => s.SongId).Distinct().ToList();

                Dictionary<long, String> isrcs = await _songManager.GetISRCAsync(storefront, songIds);


                // GetValueOrDefault leaves Isrc null for any song ID the song manager returned no
                // ISRC for.
                IEnumerable<AppleMusicChartSongMostPlayedSongEntryViewModel> songViewModels = mostPlayedSongChartEntries
                    .Select(s => new AppleMusicChartSongMostPlayedSongEntryViewModel
                    {
                        TrackName = s.Name,
                        Position = s.Position + 1, //Legacy has 1 indexed position.
                        Isrc = isrcs.GetValueOrDefault(s.SongId),
                        SongId = s.SongId,
                        ArtistName = s.ArtistName,
                        Date = s.Date,
                        Country = s.Storefront
                    });

                return Response.AsJson(songViewModels);
            };


        }

        /// <summary>
        /// The increment changes the entry objects returned by the manager, and that same list is
        /// returned; a stored position of 0 is sent as 1.
        /// </summary>
        private List<AppleMusicChartAlbumEntry> GetAlbumChartEntries(AppleMusicChart chart)
        {
            var chartEntries = _chartManager.GetAlbumChartEntries(chart.Id);

            //Previous entries were 1 indexed. We should continue that way for the legacy APIs
            chartEntries.ForEach(p => p.Position++);

            return chartEntries;
        }

        /// <summary>
        /// Same one-based shift as album entries, applied to music video rows.
        /// </summary>
        private List<AppleMusicChartMusicVideoEntry> GetMusicVideoChart(AppleMusicChart chart)
        {
            var musicVideoEntries = _chartManager.GetMusicVideoChartEntries(chart.Id);

            //Previous entries were 1 indexed. We should continue that way for the legacy APIs
            musicVideoEntries.ForEach(p => p.Position++);

            return musicVideoEntries;
        }

        /// <summary>
        /// Loads the chart's song rows, fetches full song records by ID for artists and artwork,
        /// then finds the chart with the same storefront, type, name and genre dated seven days
        /// earlier to supply each entry's comparison position.
        /// </summary>
        private async Task<List<AppleMusicChartSongEntryViewModel>> GetSongChartEntriesAsync(AppleMusicChart chart)
        {
            var songEntries = _chartManager.GetSongChartEntries(chart.Id);

            List<long> songIds = songEntries.Select(p => p.SongId).ToList();
            List<AppleMusicFullSong> fullSongs = await _songManager.GetSongsAsync(chart.Storefront, songIds);

            // ToDictionary requires the returned songs to have distinct IDs.
            var fullSongDic = fullSongs.ToDictionary(k => k.Id, v => v);

            // For a chart dated the 14th this looks up the one dated the 7th; when none exists the
            // comparison list stays empty and every ComparisonPosition is null.
            AppleMusicChart comparisonChart = _chartManager.GetChart(chart.Storefront, chart.ChartType, chart.Chartname, chart.GenreId, chart.Date.AddDays(-7));

            List<AppleMusicChartSongEntry> comparisonSongEntries = new List<AppleMusicChartSongEntry>();

            if (comparisonChart != null)
            {
                //The chart ID differs every week because we always add a new chart row so use the storefront, type and chartname as key which is the same each week
                comparisonSongEntries = _chartManager.GetSongChartEntries(comparisonChart.Id);
            }

            // The full comparison list is handed to each entry, which searches it by song ID or
            // ISRC.
            List<AppleMusicChartSongEntryViewModel> chartEntries = songEntries
                .Select(s => BuildAppleMusicChartSongEntryViewModel(s, fullSongDic.GetValueOrDefault(s.SongId), comparisonSongEntries)).ToList();
            return chartEntries;
        }

        // NOTE: The FE expects a specific response so we build it here
        private AppleMusicChartSongEntryViewModel BuildAppleMusicChartSongEntryViewModel(AppleMusicChartSongEntry songEntry, AppleMusicFullSong fullSong, List<AppleMusicChartSongEntry> comparisonTrackChartPosition)
        {
            // Matching on ISRC as well as song ID finds last week's row even when the song ID
            // differs; the first match wins.
            var previousPosition = comparisonTrackChartPosition.FirstOrDefault(c => c.SongId == songEntry.SongId || c.ISRC == songEntry.ISRC);

            // Artists and ArtworkUrl are null when no full song was found for the ID;
            // ComparisonPosition uses lifted addition, so no previous entry gives null and a
            // previous position of 4 gives 5.
            return new AppleMusicChartSongEntryViewModel
            {
                SongId = songEntry.SongId,
                TrackName = songEntry.Name,
                ArtistName = songEntry.ArtistName,
                Isrc = songEntry.ISRC,
                Artists = fullSong?.Artists,
                ArtworkUrl = fullSong?.ArtworkUrl,
                Position = songEntry.Position + 1, //make this one-indexed for legacy apis
                ComparisonPosition = previousPosition?.Position + 1 //make this one-indexed for legacy apis

            };
        }

        /// <summary>
        /// The first non-null value wins in the order storefront, country, countryCode, market; the
        /// result is null when none is given.
        /// </summary>
        private string ReadStorefrontFromRequest()
        {
            //Read both old and new values
            string storefront = (string)Request.Query.storefront ?? (string)Request.Query.country ?? (string)Request.Query.countryCode ?? (string)Request.Query.market;

            return storefront;
        }

        /// <summary>
        /// Builds the set of storefronts to report by taking current playlist track charts and
        /// adding old most-played charts only for storefronts not already covered; an inner join
        /// with the track summary then keeps just storefronts that have a summary row.
        /// </summary>
        private async Task<Dictionary<string, List<AppleMusicTrackChartSummaryViewModel>>> GetChartSummaryForTrackAsync(string isrc)
        {
            // Get all current track chart charts
            var availableCharts = await _chartManager.GetAvailableChartsOverviewAsync(ChartType.Playlist, "track_chart_playlist");

            // Get the old track chart charts
            var availableOldCharts = await _chartManager.GetAvailableChartsOverviewAsync(ChartType.MostPlayed, "most-played");

            // Get summary for track
            var trackSummary = await _chartManager.GetTrackChartSummaryAsync(isrc);

            // Combine above track charts with the old track charts except for the ones that are already part of the above track charts
            var charts = availableCharts.Union(availableOldCharts.ExceptBy(availableCharts, chart => new { chart.Storefront }));

            // Build data for API
            return charts.OrderBy(p => p.Storefront)
                .Join(trackSummary, overview => overview.Storefront, summary => summary.Storefront, (overview, summary) => new { overview.Storefront, summary })
                .ToDictionary(k => k.Storefront, v => BuildAppleMusicTrackChartSummaryViewModels(v.summary));
        }

        /// <summary>
        /// Wraps the single mapped summary in a list to give the per-storefront list shape the
        /// route returns.
        /// </summary>
        private static List<AppleMusicTrackChartSummaryViewModel> BuildAppleMusicTrackChartSummaryViewModels(AppleMusicTrackChartSummary trackChartSummary)
        {
            var viewModel = Mapper.Map<AppleMusicTrackChartSummaryViewModel>(trackChartSummary);
            // SpecifyKind labels the timestamp as UTC without shifting its value, so it is
            // serialized as a UTC time.
            viewModel.LatestUpdateTimestamp = DateTime.SpecifyKind(viewModel.LatestUpdateTimestamp, DateTimeKind.Utc);

            return new List<AppleMusicTrackChartSummaryViewModel> { viewModel };
        }

        /// <summary>
        /// Adds one to all five positions of each summary and returns the same dictionary instance;
        /// a stored peak of 0 is reported as 1.
        /// </summary>
        private static Dictionary<string, List<AppleMusicTrackChartSummaryViewModel>> FixPositionIndexing(Dictionary<string, List<AppleMusicTrackChartSummaryViewModel>> marketSummaries)
        { //The legacy service had 1 indexed position numbers. Any position that is set gets 1 added.
            foreach (KeyValuePair<string, List<AppleMusicTrackChartSummaryViewModel>> marketPositions in marketSummaries)
            {
                foreach (AppleMusicTrackChartSummaryViewModel position in marketPositions.Value)
                {
                    position.CurrentPosition = position.CurrentPosition + 1;
                    position.EntryPosition = position.EntryPosition + 1;
                    position.LatestPosition = position.LatestPosition + 1;
                    position.PeakPosition = position.PeakPosition + 1;
                    position.PreviousPosition = position.PreviousPosition + 1;
                }
            }

            return marketSummaries;
        }
    }
}
