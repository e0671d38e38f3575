/*
 * Serves JSON chart series for playlist analytics under "/playlists/graph", all registered as
 * async Nancy GET handlers in the constructor. Each handler reads its route values, URL-unescaping
 * the market, and resolves PlaylistsAnalysisRepository, often with IApplicationRepository, from
 * the supplied container on each request. It filters rows, mostly to the current local year,
 * groups them by country or market and by date, and projects each group into GraphEntry points
 * inside a view model. Market display names come from applications found by the
 * "SpotifyRegionCode" config key, mapped from region code to name. The handlers share only the
 * container, so no call order is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Responses;
using Sony.Norraro.Contracts.DbContracts;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Repositories;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using MoreLinq;
using Sony.Norraro.Core.SpotifyBrowse.Data;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    /// PlaylistGraphModule Module, all paths start with "/playlists/graph"
    /// </summary>
    public class PlaylistGraphModule : BaseModule
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlaylistGraphModule" /> class.
        /// </summary>
        /// <param name="appContainer">The application container.</param>
        public PlaylistGraphModule(ContainerConfig appContainer)
            : base("/playlists/graph")
        {
            // Full history graph for one playlist in one market. Market rows are padded with
            // zeroed rows for every date the playlist has data in any market, so each series gets
            // a point on each of those dates.
            Get["/{norraroId}/m/{market}/all", true] = async (parameters, cancellationToken) =>
            {
                // Availability is checked before any analytics query runs; a non-null redirect
                // ends the request early.
                PlaylistModel playlist = new PlaylistModel(Context, appContainer);
                string market = Uri.UnescapeDataString((string)parameters.market);
                string norraroId = (string)parameters.norraroId;
                // A null result means the playlist can be shown for this market; otherwise the
                // redirect is returned as the response.
                RedirectResponse error = playlist.RedirectToErrorIfPlaylistNotAvailable(norraroId, market);
                if (error != null)
                {
                    return error;
                }

                PlaylistsAnalysisRepository repository =
                    appContainer.GetInstance<PlaylistsAnalysisRepository>();
                // Only the rows for the requested market; this array is reassigned below as filler
                // rows are appended and then as it is sorted.
                StreamDataSummary[] allStreamData
                    = repository.GetAllGraphUserData(norraroId).Where(p => p.Market == market).ToArray();
                // The same repository call without the market filter, giving every date the
                // playlist has data for in any market.
                StreamDataSummary[] allStreamsUser = repository.GetAllGraphUserData(norraroId).ToArray();

                foreach (StreamDataSummary userStreamData in allStreamsUser)
                {
                    // A date gets a filler row only when no row in the growing market array has
                    // that date yet. Because the filler is appended before the next iteration,
                    // several rows on one missing date add one filler, not one per row.
                    if (allStreamData.All(p => p.Date != userStreamData.Date))
                    {
                        // The copy is taken so the other market's row is left unchanged; the
                        // per-day counters below are set to 0 and Market is relabelled to the
                        // requested one.
                        StreamDataSummary streamDataSummary = userStreamData.DeepCopy();
                        // Fields not reset here, such as TotalRevenue, the Accumulated* totals and
                        // the *IndependenceCoverage values, keep the values of the copied row.
                        streamDataSummary.TotalUniqueUsersInStreams = 0;
                        streamDataSummary.GlobalUniqueUsers = 0;
                        streamDataSummary.TotalStreams = 0;
                        streamDataSummary.UniqueUsers = 0;
                        streamDataSummary.UniqueListUsers = 0;
                        streamDataSummary.NewUniqueUsers = 0;
                        streamDataSummary.NewUniqueListUsers = 0;
                        streamDataSummary.NewUniqueGlobalUsers = 0;
                        streamDataSummary.UniqueGlobalUsers = 0;
                        streamDataSummary.UniqueLocalUsers = 0;
                        streamDataSummary.Shares = 0;
                        streamDataSummary.GlobalStreams = 0;
                        streamDataSummary.LocalStreams = 0;
                        streamDataSummary.UniqueGlobalListUsers = 0;
                        streamDataSummary.UniqueLocalListUsers = 0;
                        streamDataSummary.Market = market;

                        // Concat plus ToArray builds a new array, so each added filler is seen by
                        // the All check on later iterations.
                        allStreamData = allStreamData.Concat(new[] { streamDataSummary }).ToArray();
                    }
                }

                // Sorting by date fixes the point order of every series built below and makes Min
                // and Max match the first and last rows.
                allStreamData = allStreamData.OrderBy(p => p.Date).ToArray();

                // With no rows in any market there is nothing to chart, so an empty JSON object is
                // returned; Max and Min below would throw on an empty sequence.
                if (allStreamData.Length == 0)
                {
                    return ToJsonResponse(new { });
                }

                // EndDate is two days before the latest row's date, while StartDate is the
                // earliest row's date, both as yyyy-MM-dd. If all rows fall within two days,
                // EndDate is earlier than StartDate.
                string endDate = allStreamData.Max(p => p.Date).AddDays(-2).ToString("yyyy-MM-dd");

                // Each series is a deferred Select over the sorted array, so all series share the
                // same dates in the same order and are only enumerated when the response is
                // serialized.
                var model = new AllGraphViewModel
                {
                    Revenue = allStreamData.Select(p => new GraphEntry<string>
                    {
                        Date = p.Date,
                        Value = $"{p.TotalRevenue:0,.00##}"
                    }),
                    Accumulation = allStreamData.Select(p => new GraphEntry<long>
                    {
                        Date = p.Date,
                        Value = p.AccumulatedStreams
                    }),
                    AccumulationUniqueUsers = allStreamData.Select(p => new GraphEntry<long>
                    {
                        Date = p.Date,
                        Value = p.AccumulatedUniqueUsers
                    }),
                    GlobalUsers = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.UniqueGlobalUsers
                    }),
                    GlobalListUsers = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.UniqueGlobalListUsers
                    }),
                    GlobalNewUsers = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.NewUniqueGlobalUsers
                    }),
                    LocalUsers = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.UniqueLocalUsers
                    }),
                    LocalListUsers = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.UniqueLocalListUsers
                    }),
                    LocalNewUsers = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.UniqueLocalUsers
                    }),
                    AccumulatedGlobalUsers = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.AccumulatedUniqueGlobalUsers
                    }),
                    AccumulatedLocalUsers = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.AccumulatedUniqueLocalUsers
                    }),
                    AccumulatedListGlobalUsers = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.AccumulatedUniqueGlobalListUsers
                    }),
                    AccumulatedListLocalUsers = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.AccumulatedUniqueLocalListUsers
                    }),
                    CoverageGlobal = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.TotalGlobalIndependenceCoverage
                    }),
                    CoverageLocal = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.TotalLocalIndependenceCoverage
                    }),
                    CoverageGlobalList = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.TotalGlobalListIndependenceCoverage
                    }),
                    CoverageLocalList = allStreamData.Select(p => new GraphEntry<int>
                    {
                        Date = p.Date,
                        Value = p.TotalLocalListIndependenceCoverage
                    }),

                    Type = "all",
                    StartDate = allStreamData.Min(p => p.Date).ToString("yyyy-MM-dd"),
                    EndDate = endDate
                };
                // The model holds one point per date for each series, with Type set to "all".
                return ToJsonResponse(model);
            };

            // Streams-per-user series for every country in the current local year. Value is total
            // streams divided by unique users over all rows on one date, so 500 streams over 200
            // users gives 2.5.
            Get["m/streams", true] = async (parameters, cancellationToken) =>
                {
                    // DateTime.Now is local time, so the year boundary follows the server's clock
                    // and time zone.
                    int currentYear = DateTime.Now.Year;
                    var repository = appContainer.GetInstance<PlaylistsAnalysisRepository>();
                    // DistinctBy keeps the first application per region code, so ToDictionary
                    // cannot throw on a repeated key.
                    Dictionary<string, string> apps = appContainer.GetInstance<IApplicationRepository>()
                        .GetByConfigKey("SpotifyRegionCode").DistinctBy(a => a.SpotifyRegionCode)
                        .ToDictionary(a => a.SpotifyRegionCode, a => a.Name);
                    // The year filter runs in memory on whatever GetStreamsData returns.
                    PlaylistStreamDataSummary[] streams = repository.GetStreamsData()
                        .Where(p => p.Date.Year == currentYear).ToArray();

                    // One series per country code, named by looking up that code;
                    // GetValueOrDefault gives null for codes with no application. When the summed
                    // unique users for a date are 0, the double division yields Infinity, or NaN
                    // if streams are also 0, rather than throwing.
                    StreamsPerUserSeriesViewModel[] viewModels = streams.GroupBy(p => p.CountryCode).Select(p => new
                        StreamsPerUserSeriesViewModel
                        {
                            CountryCode = p.Key,
                            MarketName = apps.GetValueOrDefault(p.Key),
                            Entries = p.GroupBy(d => d.Date).Select(e => new GraphEntry<double>
                            {
                                Date = e.Key, Value = e.Sum(t => t.TotalStreams) / (double)e.Sum(t => t.UniqueUsers)
                            }).OrderBy(e => e.Date).ToList()
                        }).ToArray();

                    return ToJsonResponse(viewModels);
                };

            // Local list streams per date for one market in the current year, counting only rows
            // whose IsWhite equals 0.
            Get["m/{market}/streams/playlist", true] = async (parameters, cancellationToken) =>
                {
                    // Uri.UnescapeDataString already returns a string, so the outer cast has no
                    // effect.
                    var market = (string)Uri.UnescapeDataString((string)parameters.market);
                    int currentYear = DateTime.Now.Year;
                    var repository = appContainer.GetInstance<PlaylistsAnalysisRepository>();
                    // Unlike the routes that use DistinctBy, these applications are not
                    // deduplicated, so the ToDictionary call below throws if two share a
                    // SpotifyRegionCode.
                    var apps = appContainer.GetInstance<IApplicationRepository>()
                        .GetByConfigKey("SpotifyRegionCode").ToArray();
                    var streams = repository.GetStreamsPerMarketPerPlaylists(market)
                        .Where(p => p.Date.Year == currentYear)
                        .Where(p => p.IsWhite == 0)
                        .ToArray();

                    // Groups by each row's CountryCode, but MarketName is looked up with the route
                    // market, so every group gets the same name. The dictionary is rebuilt once
                    // per group. Entries keep grouping order and are not sorted by date, and
                    // m.Key.Date drops any time of day.
                    var viewModels = streams.GroupBy(p => p.CountryCode).Select(p => new
                        StreamsSeriesViewModel
                    {
                        CountryCode = p.Key,
                        Entries = p.GroupBy(d => d.Date).Select(m => new GraphEntry<int> { Date = m.Key.Date, Value = m.Sum(t => t.LocalListStreams) }).ToList(),
                        MarketName = apps.ToDictionary(a => a.SpotifyRegionCode, a => a.Name).GetValueOrDefault(market),
                    }).ToArray();

                    return ToJsonResponse(viewModels);
                };

            // Same shape as the playlist streams route above, but each point sums
            // LocalListListeners instead of LocalListStreams.
            Get["m/{market}/listeners/playlist", true] = async (parameters, cancellationToken) =>
                {
                    // The market from the route is unescaped, so an encoded value such as one with
                    // %20 arrives decoded.
                    var market = (string)Uri.UnescapeDataString((string)parameters.market);
                    var currentYear = DateTime.Now.Year;
                    var repository = appContainer.GetInstance<PlaylistsAnalysisRepository>();
                    var apps = appContainer.GetInstance<IApplicationRepository>()
                        .GetByConfigKey("SpotifyRegionCode").ToArray();
                    var streams = repository.GetStreamsPerMarketPerPlaylists(market)
                        .Where(p => p.Date.Year == currentYear)
                        .Where(p => p.IsWhite == 0)
                        .ToArray();

                    // One series per CountryCode. Points are not sorted, and MarketName comes from
                    // the route market, not from the group key.
                    var viewModels = streams.GroupBy(p => p.CountryCode).Select(p => new
                        StreamsSeriesViewModel
                    {
                        CountryCode = p.Key,
                        Entries = p.GroupBy(d => d.Date).Select(m => new GraphEntry<int> { Date = m.Key.Date, Value = m.Sum(t => t.LocalListListeners) }).ToList(),
                        MarketName = apps.ToDictionary(a => a.SpotifyRegionCode, a => a.Name).GetValueOrDefault(market),
                    }).ToArray();

                    return ToJsonResponse(viewModels);
                };

            // Listening frequency per date for one market: summed LocalStreams divided by summed
            // LocalListeners. For example, 900 streams over 300 listeners gives 3.0.
            Get["m/{market}/listeners/frequency/playlist", true] = async (parameters, cancellationToken) =>
                {
                    string market = Uri.UnescapeDataString((string)parameters.market);

                    int currentYear = DateTime.Now.Year;
                    PlaylistsAnalysisRepository repository =
                        appContainer.GetInstance<PlaylistsAnalysisRepository>();
                    // The applications are not deduplicated, so the ToDictionary inside the
                    // projection throws on a repeated region code.
                    var apps = appContainer.GetInstance<IApplicationRepository>()
                        .GetByConfigKey("SpotifyRegionCode").ToArray();
                    // Same filters as the other per-market playlist routes: current local year and
                    // IsWhite equal to 0.
                    var streams = repository.GetStreamsPerMarketPerPlaylists(market)
                        .Where(p => p.Date.Year == currentYear)
                        .Where(p => p.IsWhite == 0)
                        .ToArray();

                    // The cast to double makes the division fractional; with integer division, 900
                    // streams over 400 listeners would give 2 instead of 2.25. A date whose
                    // listeners sum to 0 yields Infinity or NaN.
                    var viewModels = streams.GroupBy(p => p.CountryCode).Select(p => new
                        StreamsPerUserSeriesViewModel
                    {
                        CountryCode = p.Key,
                        Entries = p.GroupBy(d => d.Date).Select(e => new GraphEntry<double>
                        {
                            Date = e.Key.Date,
                            Value = e.Sum(s => s.LocalStreams) / (double)e.Sum(s => s.LocalListeners)
                        }).ToList(),
                        MarketName = apps.ToDictionary(a => a.SpotifyRegionCode, a => a.Name).GetValueOrDefault(market),
                    }).ToArray();

                    return ToJsonResponse(viewModels);
                };

            // Api Song Candlestick
            Get["m/{market}/top/candlestick", true] = async (parameters, cancellationToken) =>
                {
                    // Candlestick data for one market, with no year filter.
                    string market = Uri.UnescapeDataString((string)parameters.market);

                    PlaylistsAnalysisRepository repository =
                        appContainer.GetInstance<PlaylistsAnalysisRepository>();
                    // GetCandleData is called on the repository here, while the other candlestick
                    // routes call the playlist-specific variants.
                    var candlestick = repository.GetCandleData(market);

                    // Price lists the values in the order low, open, close, high. The anonymous
                    // object is serialized with TrackDate and Price as its property names.
                    var viewModel = candlestick.Select(p => new
                    {
                        p.TrackDate,
                        Price = new[] { p.DayLow, p.DayOpen, p.DayClose, p.DayHigh }
                    }).ToArray();
                    // This route answers through Nancy's Response.AsJson rather than the module's
                    // ToJsonResponse helper.
                    return Response.AsJson(viewModel);
                };
            
            // Browse
            Get["m/{market}/browse/{categoryId}/listeners/percentage", true] = async (parameters, cancellationToken) =>
                {
                    // Share of a browse category's songs that are on the list, per market and
                    // date, as an integer percentage.
                    string market = Uri.UnescapeDataString((string)parameters.market);
                    Application[] apps = appContainer.GetInstance<IApplicationRepository>()
                        .GetByConfigKey("SpotifyRegionCode").ToArray();
                    // The dynamic route value is converted to string by the assignment.
                    string categoryId = parameters.categoryId;

                    PlaylistsAnalysisRepository repositoryPlaylist =
                        appContainer.GetInstance<PlaylistsAnalysisRepository>();
                    // The repository filters by both market and category, yet the grouping below
                    // still keys on each row's own Market and CategoryId.
                    var categories = repositoryPlaylist.GetSpotifyBrowseCategoryStats(market, categoryId).ToArray();

                    // Per date, Value is (GlobaListSongsCount sum / GlobalSongsCount sum) * 100 in
                    // float, then truncated to int: 30 of 120 songs gives 25, and 1 of 3 gives 33.
                    // A date whose long-date ("D") text, which depends on the current culture,
                    // contains " 2017" gets 0 instead. Entries are sorted by date, and the name is
                    // looked up by each group's market.
                    BrowseSeriesViewModel[] viewModels = 
                        categories.GroupBy(c => new { c.Market, c.CategoryId }).Select(c => new BrowseSeriesViewModel
                    {
                        CountryCode = c.Key.Market,
                        CategoryId = c.Key.CategoryId,
                        Entries = c.GroupBy(d => d.Date).Select(e => new GraphEntry<int>
                            {
                                Date = e.Key.Date,
                                Value =
                                    e.Key.ToString("D").Contains(" 2017")
                                        ? 0
                                        : (int)((float)e.Sum(o => o.GlobaListSongsCount) / e.Sum(o => o.GlobalSongsCount) * 100)
                            }).OrderBy(e => e.Date).ToList(),
                        MarketName = apps.ToDictionary(a => a.SpotifyRegionCode, a => a.Name)
                            .GetValueOrDefault(c.Key.Market)
                    }).ToArray();
                    // One BrowseSeriesViewModel is returned per market and category pair found in
                    // the stats.
                    return ToJsonResponse(viewModels);
                };

            // Browse
            Get["m/{market}/browse/{categoryId}/listeners/coverage", true] = async (parameters, cancellationToken) =>
                {
                    // Chart position of a browse category per date for one market, labelled with
                    // the category name.
                    string market = Uri.UnescapeDataString((string)parameters.market);
                    string categoryId = parameters.categoryId;

                    PlaylistsAnalysisRepository repositoryPlaylist =
                        appContainer.GetInstance<PlaylistsAnalysisRepository>();
                    // Stats are materialized once so that the grouping below does not enumerate
                    // the repository result again.
                    SpotifyBrowseCategorySimpleStatItem[] stats
                        = repositoryPlaylist.GetSpotifyBrowseCategoryStats(market, categoryId).ToArray();
                    // Categories are loaded for the whole market and searched linearly for each
                    // group.
                    List<SpotifyBrowseCategory> categories
                        = repositoryPlaylist.GetSpotifyBrowseCategories(market).ToList();

                    // CategoryName is the first category whose CategoryId and Region match the
                    // group's key, and it stays null when none match. Entries take one point per
                    // stat row, not per date, so a date with several rows yields several points,
                    // sorted by date.
                    var viewModels = 
                        stats.GroupBy(c => new { c.Market, c.CategoryId }).Select(c => new BrowseSeriesViewModel
                        {
                            CountryCode = c.Key.Market,
                            CategoryId = c.Key.CategoryId,
                            CategoryName =
                                categories.FirstOrDefault(n => n.CategoryId == c.Key.CategoryId && n.Region == c.Key.Market)?
                                    .CategoryName,
                            Entries = c.Select(d => new GraphEntry<int>
                                {
                                    Date = d.Date,
                                    Value = d.Position
                                }).OrderBy(e => e.Date).ToList()
                        }).ToArray();

                    return ToJsonResponse(viewModels);
                };

            // Candlestick

            // Api Song Candlestick
            Get["m/{market}/candlestick", true] = async (parameters, cancellationToken) =>
                {
                    // Candlestick data for one market taken from GetFilteredPlaylistCandleData, in
                    // the same low, open, close, high Price layout as the top candlestick route.
                    string market = Uri.UnescapeDataString((string)parameters.market);

                    PlaylistsAnalysisRepository repositoryPlaylist =
                        appContainer.GetInstance<PlaylistsAnalysisRepository>();
                    // As in the top candlestick route, no year or date filtering is applied here.
                    var candlestick = repositoryPlaylist.GetFilteredPlaylistCandleData(market);

                    var viewModel = candlestick.Select(p => new
                    {
                        p.TrackDate,
                        Price = new[] { p.DayLow, p.DayOpen, p.DayClose, p.DayHigh }
                    }).ToArray();
                    // Like the other candlestick route, this answers through Response.AsJson.
                    return Response.AsJson(viewModel);
                };

            // Api Song Candlestick
            Get["m/{market}/candlestick/min", true] = async (parameters, cancellationToken) =>
                {
                    // The minimum series for one market: each point carries TrackDate and the
                    // row's Price, exposed as MinPlaylists.
                    string market = Uri.UnescapeDataString((string)parameters.market);

                    PlaylistsAnalysisRepository repositoryPlaylist =
                        appContainer.GetInstance<PlaylistsAnalysisRepository>();
                    // GetPlaylistFilteredMinCandleData is used, and the projection below reads a
                    // single Price value per row.
                    var candlestick = repositoryPlaylist.GetPlaylistFilteredMinCandleData(market);

                    var viewModel = candlestick.Select(p => new
                    {
                        p.TrackDate,
                        MinPlaylists = p.Price
                    }).ToArray();
                    // Unlike the two full candlestick routes, this one answers through
                    // ToJsonResponse.
                    return ToJsonResponse(viewModel);
                };

            // Playlist Streams

            Get["m/{market}/playlist/streams", true] = async (parameters, cancellationToken) =>
                {
                    // Playlist streams per date for one market in the current local year. Unlike
                    // the streams/playlist route, no IsWhite filter is applied.
                    int currentYear = DateTime.Now.Year;
                    PlaylistsAnalysisRepository repository =
                        appContainer.GetInstance<PlaylistsAnalysisRepository>();
                    string market = Uri.UnescapeDataString((string)parameters.market);
                    // Deduplicated with DistinctBy before ToDictionary, so repeated region codes
                    // do not throw.
                    Dictionary<string, string> apps = appContainer.GetInstance<IApplicationRepository>()
                        .GetByConfigKey("SpotifyRegionCode").DistinctBy(a => a.SpotifyRegionCode)
                        .ToDictionary(a => a.SpotifyRegionCode, a => a.Name);
                    // Rows come from GetPlaylistStreamsPerMarketPerPlaylists, not from the
                    // GetStreamsPerMarketPerPlaylists call used by the streams/playlist routes.
                    var streams = repository.GetPlaylistStreamsPerMarketPerPlaylists(market)
                        .Where(p => p.Date.Year == currentYear).ToArray();

                    // One series per CountryCode, with points summed by date, truncated to the
                    // calendar date and left unsorted. Every series is named after the route
                    // market.
                    StreamsSeriesViewModel[] viewModels = streams.GroupBy(p => p.CountryCode).Select(p => new
                        StreamsSeriesViewModel
                        {
                            CountryCode = p.Key,
                            Entries = p.GroupBy(d => d.Date).Select(m => new GraphEntry<int>
                            {
                                Date = m.Key.Date,
                                Value = m.Sum(t => t.LocalListStreams)
                            }).ToList(),
                            MarketName = apps.GetValueOrDefault(market)
                        }).ToArray();

                    // The series array is returned even when it is empty.
                    return ToJsonResponse(viewModels);
                };

            // Listeners per date for one market in the current year, summing LocalListListeners.
            Get["m/{market}/playlist/listeners", true] = async (parameters, cancellationToken) =>
                {
                    // As in the other year-limited routes, the current year is read from the
                    // server's local clock.
                    int currentYear = DateTime.Now.Year;
                    PlaylistsAnalysisRepository repository =
                        appContainer.GetInstance<PlaylistsAnalysisRepository>();
                    string market = Uri.UnescapeDataString((string)parameters.market);
                    Dictionary<string, string> apps = appContainer.GetInstance<IApplicationRepository>()
                        .GetByConfigKey("SpotifyRegionCode").DistinctBy(a => a.SpotifyRegionCode)
                        .ToDictionary(a => a.SpotifyRegionCode, a => a.Name);
                    // Same source and year filter as the playlist streams route above.
                    var streams = repository.GetPlaylistStreamsPerMarketPerPlaylists(market)
                        .Where(p => p.Date.Year == currentYear).ToArray();

                    // Here Date is the raw group key, not Key.Date, so any time of day on the
                    // stored dates is kept in the output.
                    StreamsSeriesViewModel[] viewModels = streams.GroupBy(p => p.CountryCode).Select(p => new
                        StreamsSeriesViewModel
                        {
                            CountryCode = p.Key,
                            Entries = p.GroupBy(d => d.Date).Select(m => new GraphEntry<int>
                            {
                                Date = m.Key,
                                Value = m.Sum(t => t.LocalListListeners)
                            }).ToList(),
                            MarketName = apps.GetValueOrDefault(market)
                        }).ToArray();

                    return ToJsonResponse(viewModels);
                };

            // Listening frequency per date, LocalStreams over LocalListeners, using the
            // GetPlaylistStreamsPerMarketPerPlaylists source without the IsWhite filter. For
            // example, 1200 streams over 400 listeners gives 3.0.
            Get["m/{market}/playlist/listeners/frequency", true] = async (parameters, cancellationToken) =>
                {
                    var currentYear = DateTime.Now.Year;
                    PlaylistsAnalysisRepository repository =
                        appContainer.GetInstance<PlaylistsAnalysisRepository>();
                    var market = Uri.UnescapeDataString((string)parameters.market);
                    // DistinctBy guards the dictionary against repeated region codes.
                    var apps = appContainer.GetInstance<IApplicationRepository>()
                        .GetByConfigKey("SpotifyRegionCode").DistinctBy(a => a.SpotifyRegionCode)
                        .ToDictionary(a => a.SpotifyRegionCode, a => a.Name);
                    var streams = repository.GetPlaylistStreamsPerMarketPerPlaylists(market)
                        .Where(p => p.Date.Year == currentYear).ToArray();

                    // Division is done in double, so a date with 0 summed listeners gives
                    // Infinity, or NaN when streams are also 0. Points are not sorted by date.
                    var viewModels =
                        streams.GroupBy(p => p.CountryCode).Select(p => new StreamsPerUserSeriesViewModel
                        {
                            CountryCode = p.Key,
                            Entries = p.GroupBy(d => d.Date).Select(e => new GraphEntry<double>
                            {
                                Date = e.Key.Date,
                                Value = e.Sum(s => s.LocalStreams) / (double)e.Sum(s => s.LocalListeners)
                            }).ToList(),
                            MarketName = apps.GetValueOrDefault(market)
                        }).ToArray();

                    // The frequency series are returned as JSON, one per country code.
                    return ToJsonResponse(viewModels);
                };
        }
    }
}
