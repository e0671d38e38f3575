/*
 * Serves HTTP GET routes over Spotify chart data: the charts available, one chart enriched with
 * Spotify track and album details and last week's figures, a chart summary for a track, and a
 * track's entry, peak, latest and current positions. The chart route does the most work. It
 * validates the query, checks a distributed cache, loads the chart and the chart from seven days
 * earlier, and then BuildChartViewModelAsync batches the Spotify track, album and Sony UPC lookups
 * into dictionaries that BuildChartPositionViewModel reads once per position. Handlers keep no
 * per-request state in fields; they only share the injected collaborators.
 */
using Nancy;
using Sony.Norraro.AdminAPI.Config;
using Sony.Norraro.AdminAPI.ViewModels.Spotify.Charts;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Core.SpotifyCharts;
using Sony.Norraro.Core.SpotifyCharts.Data;
using Sony.Norraro.Core.TopLists;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    /// <summary>
    /// All routes are registered in the constructor through Nancy's route indexer, each with a
    /// route name, a path and true to mark the handler as async.
    /// </summary>
    public class SpotifyChartsModule : BaseModule
    {
        private readonly SpotifyChartsManager _chartsManager;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly Sony.Norraro.Core.SonyMusic.SonyMusicManager _sonyMusicManager;

        /// <summary>
        /// Holds finished chart view models for an hour, keyed by every input that shapes them.
        /// </summary>
        private readonly DistributedCacheHandler _distributedCacheHandler;

        public SpotifyChartsModule(SpotifyChartsManager chartsManager, ApplicationInstanceManager applicationInstanceManager, SpotifyWebApi spotifyWebApi, Sony.Norraro.Core.SonyMusic.SonyMusicManager sonyMusicManager, DistributedCacheHandler distributedCacheHandler)
            : base(applicationInstanceManager)
        {
            _chartsManager = chartsManager;
            _spotifyWebApi = spotifyWebApi;
            _sonyMusicManager = sonyMusicManager;
            _distributedCacheHandler = distributedCacheHandler;

            // All three filters are optional here: the nullable enums and the market go to the
            // charts manager unchecked, so an absent or unparsable listType or timeWindow arrives
            // there as null.
            Get["GetSpotifyChartsChartTypes", "/SpotifyCharts/AvailableCharts", true] = async (parameters, cancellationToken) =>
            {
                // Get listtype.
                SpotifyChartsListType? listType = Maybe.ToEnumOrDefault<SpotifyChartsListType>((string)Request.Query["listType"]);

                // Get time window.
                SpotifyChartsTimeWindow? timeWindow = Maybe.ToEnumOrDefault<SpotifyChartsTimeWindow>((string)Request.Query["timeWindow"]);

                // Get market
                string market = Request.Query["market"];

                var availableCharts = await _chartsManager.GetAvailableChartsAsync(market, listType, timeWindow);

                return Response.AsJson(availableCharts);
            };

            // The market query value is the Spotify user's market and is used only for track
            // lookups and the cache key, so it is not required. The chart market, listType,
            // timeWindow and date must all be present and parse, or the request fails with 400 Bad
            // Request.
            Get["GetSpotifyChartsData", "/SpotifyCharts/Chart", true] = async (parameters, cx) =>
            {
                // Get market of the Spotify User.
                string spotifyMarket = Request.Query["market"];

                // Get market of the chart.
                string chartMarket = Request.Query["chartMarket"];

                if (string.IsNullOrWhiteSpace(chartMarket))
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "Missing market.");
                }

                // Get listType
                SpotifyChartsListType? listType = Maybe.ToEnumOrDefault<SpotifyChartsListType>((string)Request.Query["listType"]);

                if (!listType.HasValue)
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "Missing listType.");
                }

                // Get timeWindow
                SpotifyChartsTimeWindow? timeWindow = Maybe.ToEnumOrDefault<SpotifyChartsTimeWindow>((string)Request.Query["timeWindow"]);

                if (!timeWindow.HasValue)
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "Missing timeWindow.");
                }

                // Date.
                DateTime? chartDate = Maybe.ToDateTimeOrDefault((string)Request.Query["date"]);

                if (!chartDate.HasValue)
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "missing date.");
                }

                // The prefix already ends in a dash, so keys look like
                // "GetSpotifyChartsData-1.0-:SE:<listType>:<timeWindow>:<date>:<market>". The
                // enums render as their names, and a missing market leaves an empty last segment
                // because String.Join writes null as empty.
                string cacheKey = String.Join(":", "GetSpotifyChartsData-1.0-", chartMarket, listType, timeWindow, chartDate, spotifyMarket);

                // The as cast turns a cached entry of any other type into a miss, so the chart is
                // rebuilt rather than failing.
                var chartViewModel = _distributedCacheHandler.Get(cacheKey) as SpotifyChartViewModel;

                if (chartViewModel == null)
                {
                    var chart = await _chartsManager.GetChartAsync(chartMarket, listType.Value, timeWindow.Value, chartDate.Value);

                    // get comparison chart.
                    var comparisonDate = chartDate.Value.AddDays(-7);
                    // The comparison is the same market, list type and window seven days back; for
                    // example, a chart for the 15th is compared with the one for the 8th.
                    var comparisonChart = await _chartsManager.GetChartAsync(chartMarket, listType.Value, timeWindow.Value, comparisonDate);

                    chartViewModel = await this.BuildChartViewModelAsync(chart, comparisonChart, spotifyMarket);

                    // Only charts with positions are cached, so an empty result is looked up again
                    // on the next request instead of being served for an hour.
                    if (chartViewModel.ChartPositions.Any())
                    {
                        _distributedCacheHandler.Put(cacheKey, chartViewModel, DateTime.UtcNow.AddHours(1));
                    }
                }

                return Response.AsJson(chartViewModel);
            };

            Get["GetSpotifyTrackChartSummary", "/SpotifyCharts/TrackSummary/{ISRC}/", true] = async (parameters, cx) =>
            {
                // The ISRC comes from the route segment and is passed on without validation.
                string isrc = parameters.ISRC;

                var chartSummaries = await _chartsManager.GetChartSummaryForTrackAsync(isrc);

                return Response.AsJson(chartSummaries);
            };

            Get["GetChartInfoForTrack", "/SpotifyCharts/TrackChartInfo/", true] = async (parameters, cx) =>
            {
                string isrc = Request.Query["ISRC"];
                string market = Request.Query["market"];

                SpotifyChartsListType? listType = Maybe.ToEnumOrDefault<SpotifyChartsListType>((string)Request.Query["listType"]);
                SpotifyChartsTimeWindow? timeWindow = Maybe.ToEnumOrDefault<SpotifyChartsTimeWindow>((string)Request.Query["timeWindow"]);

                // Both enums must parse before the ISRC and market are checked, so a request
                // missing everything reports the list type or time window first.
                if ( !listType.HasValue || !timeWindow.HasValue)
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "No list type or time window supplied.");
                }

                if (string.IsNullOrWhiteSpace(isrc) || string.IsNullOrWhiteSpace(market))
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "No isrc or market supplied.");
                }

                var trackData = await _chartsManager.GetLatestTrackInfoAsync(market, isrc, listType.Value, timeWindow.Value);

                // Every trackData value is read through null-conditionals, so when no data is
                // found the response still returns the echoed market, ISRC, window and list type
                // with null positions and dates.
                var viewModel = new TrackInfoViewModel
                {
                    EntryPosition = trackData?.EarliestPosition?.Position,
                    EntryPositionDate = FormatDateForOutput(trackData?.EarliestPosition?.Date),
                    LatestPosition = trackData?.LatestPosition?.Position,
                    LatestPositionDate = FormatDateForOutput(trackData?.LatestPosition?.Date),
                    EarliestPeakPosition = trackData?.EarliestPeakPosition?.Position,
                    EarliestPeakPositionDate = FormatDateForOutput(trackData?.EarliestPeakPosition?.Date),
                    LatestPeakPosition = trackData?.LatestPeakPosition?.Position,
                    LatestPeakPositionDate = FormatDateForOutput(trackData?.LatestPeakPosition?.Date),
                    CurrentPosition = trackData?.CurrentPosition?.Position,
                    CurrentPositionDate = FormatDateForOutput(trackData?.CurrentPosition?.Date),
                    Market = market,
                    ISRC = isrc,
                    TimeWindow = timeWindow.Value,
                    ListType = listType.Value
                };

                return Response.AsJson(viewModel);
            };
        }

        /// <summary>
        /// The track IDs are deduplicated so each is fetched once. The results are keyed by
        /// linked_from.id when present, so a track that Spotify relinked for the market is still
        /// found under the ID in the chart's link.
        /// </summary>
        private async Task<SpotifyChartViewModel> BuildChartViewModelAsync(SpotifyChart chart, SpotifyChart comparisonChart, string market)
        {
            // get the spotify track
            var spotifyTrackIds = chart.ChartPositions.Select(p => p.TrackLink.ExtractTrackID()).Distinct().ToList();
            var spotifyTracks = await _spotifyWebApi.GetAllTracksAsync(spotifyTrackIds, market);

            // create a dictionary of results. Track track Id, track.
            var spotifyTracksDic = spotifyTracks.ToDictionary(k => k.linked_from?.id ?? k.id, v => v);

            // Get Upcs. 
            var albumIds = spotifyTracks.Select(p => p.album.id).Distinct();

            // Album details are requested for every distinct album of the returned tracks, which
            // is where the UPCs come from.
            var albums = await _spotifyWebApi.GetAllAlbumInfoAsync(albumIds, null, null);

            // Albums with no UPC or a blank one are left out of the Sony lookup, but they still
            // get an entry in the album lookup below, with a null release type.
            var albumUpcs = albums.Select(a => a.external_ids?.upc).Where(u => !string.IsNullOrWhiteSpace(u)).Distinct().ToList();

            var sonyUpcs = await _sonyMusicManager.GetSonyAlbumAsync(albumUpcs, MusicService.Spotify, market);

            // Keyed by Spotify album ID so each position can go from its track's album to its UPC
            // and Sony release type. A UPC that sonyUpcs does not contain gives null.
            var isSonyAlbumLookup = albums.Select(a => new IsSonyAlbumInfo
            {
                AlbumId = a.id,
                UPC = a.external_ids?.upc,
                SonyReleaseType = sonyUpcs.GetValueOrNull(a.external_ids?.upc)
            }).ToDictionary(k => k.AlbumId, v => v);





            // Tackle Comparison chart.
            var comparisonDic = comparisonChart.ChartPositions.DistinctBy(p => p.ISRC).ToDictionary(k => k.ISRC, v => v);

            // Last week's positions are keyed by ISRC, and DistinctBy keeps only the first
            // position per ISRC so the dictionary can be built. Each current position is then
            // matched by ISRC, not by Spotify track ID.
            return new SpotifyChartViewModel
            {
                Market = chart.Market,
                ChartType = chart.ChartType,
                TimeWindow = chart.TimeWindow,
                ChartDate = chart.ChartDate,
                ChartPositions = chart.ChartPositions.Select(p => BuildChartPositionViewModel(p, comparisonDic, spotifyTracksDic, isSonyAlbumLookup)).ToList()
            };
        }

        /// <summary>
        /// Looks up data from the prebuilt dictionaries only and makes no calls of its own; any
        /// lookup that fails leaves the matching fields null instead of throwing.
        /// </summary>
        private SpotifyChartPositionViewModel BuildChartPositionViewModel(ChartPosition chartPosition, Dictionary<string, ChartPosition> comparisonDic, Dictionary<string, Track> spotifyTracksDic, Dictionary<string, IsSonyAlbumInfo> isSonyAlbumLookup)
        {
            ChartPosition comparison = null;

            // A blank ISRC skips the comparison, leaving the comparison streams and position null
            // as for a new entry.
            if (!string.IsNullOrWhiteSpace(chartPosition.ISRC))
            {
                comparison = comparisonDic.GetValueOrDefault(chartPosition.ISRC);
            }

            // Get spotify tracks
            var track = spotifyTracksDic.GetValueOrDefault(chartPosition.TrackLink.ExtractTrackID());

            // Get spotify album.
            string albumId = track?.album?.id;

            // final bits of data.
            IsSonyAlbumInfo isSonyAlbumInfo = null;

            // With no track or no album ID there is no Sony info, so AlbumUpc and SonyRelease are
            // null and IsSony is false.
            if (!string.IsNullOrWhiteSpace(albumId))
            {
                isSonyAlbumInfo = isSonyAlbumLookup.GetValueOrDefault(albumId);
            }

            // IsSony is true only when the release type equals SpotifyAnalyticsAccount.PrimarySrs;
            // SonyRelease still carries any other non-null type. The chart's own track and artist
            // names are kept, while the artist list comes from Spotify.
            var viewModel = new SpotifyChartPositionViewModel()
            {
                ISRC = chartPosition.ISRC,
                Position = chartPosition.Position,
                TrackUri = chartPosition.TrackLink.Uri,
                AlbumImageUrl = track?.album?.images?.FirstOrDefault()?.url,
                PreviewUrl = track?.preview_url,
                TrackName = chartPosition.TrackName,
                ArtistName = chartPosition.ArtistName,
                AlbumUri = track?.album?.uri,
                AlbumUpc = isSonyAlbumInfo?.UPC,
                IsSony = isSonyAlbumInfo?.SonyReleaseType == SpotifyAnalyticsAccount.PrimarySrs,
                SonyRelease = isSonyAlbumInfo?.SonyReleaseType,
                Artists = track?.artists?.Select(p => new SpotifyArtistReferenceViewModel 
                {
                    Name = p.name, 
                    Uri = p.uri
                }).ToList(),
                NumberOfStreams = chartPosition.NumberOfStreams,
                ComparisonNumberOfStreams = comparison?.NumberOfStreams,
                ComparisonPosition = comparison?.Position
            };

            return viewModel;
        }

        /// <summary>
        /// Returns null for a missing date, so an absent position gives a null date next to its
        /// null position.
        /// </summary>
        private string FormatDateForOutput(DateTime? date)
        {
            if (!date.HasValue) { return null; }

            return date.Value.ToString("yyyy-MM-dd");
        }
    }
}
