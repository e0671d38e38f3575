/*
 * Serves Nancy GET routes that return Spotify playlist data as JSON: playlists for the current
 * application's market, a per-market overview of stream and subscriber totals, playlists owned by
 * a Spotify user, playlists containing a track, playlists fetched by id, and personalized
 * playlists. Every route is registered in the constructor as a lambda that reads query parameters,
 * calls the injected managers (often several at once through Task.Run), and maps the results into
 * view models. Market playlists and user playlists are read from the distributed cache first.
 * Market data lives for one hour, and a background refresh starts once it is ten minutes old.
 * Playlist owners come from Buzz users matched to each playlist's user name without regard to
 * case, with category names looked up by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Hosting;
using MoreLinq;
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.AdminAPI.Config;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Applications;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model.History;
using Sony.Norraro.Search;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.Utility.Logging;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    /// <summary>
    /// Nancy module whose routes are defined entirely in its constructor; the private helpers below
    /// build and cache the view models those routes return.
    /// </summary>
    public class SpotifyPlaylistModule : BaseModule
    {
        /// <summary>
        /// Dependencies kept for use by the route lambdas and helpers. The analytics manager and
        /// application instance manager are not stored as fields; they are captured directly by the
        /// overview route's closure.
        /// </summary>
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly BuzzAccountManager _buzzAccountManager;
        private readonly DistributedCacheHandler _distributedCacheHandler;
        private readonly BuzzOwnerViewModelHelper _buzzOwnerViewModelHelper;
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly SpotifyPlaylistHistoricTrackListManager _historicTrackListManager;
        
        /// <summary>
        /// Route lambdas are attached to Get[...] here, so each one closes over these constructor
        /// arguments as well as the fields assigned below. The first string of each route is its
        /// name and the second its path; runAsync lets the handler be an async lambda.
        /// </summary>
        public SpotifyPlaylistModule(SpotifyPlaylistManager spotifyPlaylistManager, ApplicationInstanceManager applicationInstanceManager, SpotifyWebApi spotifyWebApi, BuzzAccountManager buzzAccountManager, DistributedCacheHandler distributedCacheHandler, BuzzOwnerViewModelHelper buzzOwnerViewModelHelper, EditorialPlaylistManager editorialPlaylistManager, SpotifyAnalyticsManager spotifyAnalyticsManager, SpotifyPlaylistHistoricTrackListManager historicTrackListManager, ILogger logger) : base(applicationInstanceManager, logger)
        {
            // Fields are assigned before any route is registered, so a handler that runs later
            // always sees them set.
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _spotifyWebApi = spotifyWebApi;
            _buzzAccountManager = buzzAccountManager;
            _distributedCacheHandler = distributedCacheHandler;
            _buzzOwnerViewModelHelper = buzzOwnerViewModelHelper;
            _editorialPlaylistManager = editorialPlaylistManager;
            _historicTrackListManager = historicTrackListManager;
            
            // Returns the playlists of the current application's market, sorted by query options
            // and paged after the full list has been loaded.
            Get["GetMarketPlaylists", "{countryCode}/marketPlaylists/", runAsync: true] = async (parameters, cx) =>
            {
                // CurrentApplication is resolved by the base module; without it there is no market
                // to query, so the request is rejected with 400.
                if (CurrentApplication == null) return HttpStatusCode.BadRequest;
                // The market code is taken from the current application's Spotify region code
                // rather than from the route parameter.
                var sonyMarketPlaylistGetModel = CurrentApplication.SpotifyRegionCode;
                // A missing or unparsable buzzCategoryId falls back to Editorial, so a request
                // with no query string still gets data.
                var buzzCategoryId = ((string) Request.Query.buzzCategoryId).ToEnumOrDefault<StaticBuzzCategory>() ?? StaticBuzzCategory.Editorial;
                // Defaults are limit 1000 and offset 0; a value that does not parse as an integer
                // uses the same fallback.
                var limit = ((string) Request.Query.limit).ToIntOrFallback(1000);
                var offset = ((string) Request.Query.offset).ToIntOrFallback(0);
                
                // May be served from the distributed cache; see GetMarketPlaylistData for the
                // freshness rules.
                var playlistViewModels = await GetMarketPlaylistData(sonyMarketPlaylistGetModel, buzzCategoryId);
            
                // Sorting is done on the full list before pagination, so pages follow the
                // requested order across the whole result.
                playlistViewModels = SortByParameters(playlistViewModels, Request).ToList();
                
                // Pagination happens in memory: with limit 1000 and offset 0, a list of 1200
                // playlists returns the first 1000.
                var paginatedContent = playlistViewModels.Paginate(limit, offset);
                return Response.AsJson(paginatedContent);
            };


            // Builds one summary row per market from three sources: playlist follower and count
            // data, stream figures for the market's own lists, and stream summaries. Markets come
            // from the configured applications.
            Get["GetMarketPlaylistOverview", "/marketPlaylists/Overview", runAsync: true] = async (parameters, cx) =>
            {
                // Default page size here is 100, smaller than on the other list routes.
                var limit = ((string) Request.Query.limit).ToIntOrFallback(100);
                var offset = ((string) Request.Query.offset).ToIntOrFallback(0);
                
                // lastDate defaults to three days before now in UTC; the anonymous object only
                // groups the value for the lambdas below.
                var filter = new {lastDate = ((string) Request.Query.lastDate).ToDateTimeOrFallback(DateTime.UtcNow.AddDays(-3))};

                // Started without awaiting so it runs while the other data is gathered. The
                // requested window is the 56 days ending at lastDate: if lastDate is day D, rows
                // from D-56 through D are requested.
                var streamsByMarketTask = spotifyAnalyticsManager.GetMarketPlaylistStreamsAsync(SpotifyAnalyticsAccount.SonyMusic, null, filter.lastDate.AddDays(-56), filter.lastDate, 1);
                // Also started without awaiting; it is awaited only when the dictionaries are
                // built.
                var playlistMarketData = _spotifyPlaylistManager.GetPlaylistCountryOverviewAsync(StaticBuzzCategory.Editorial); 

                var applications = applicationInstanceManager.GetApplications();
                // Called synchronously, so this stream summary is fetched while the two tasks
                // above are still in flight.
                var linkSummaryByMarketResult = spotifyAnalyticsManager.GetStreamSummary(SpotifyAnalyticsAccount.SonyMusic, filter.lastDate.AddDays(-56), filter.lastDate);

                // Grouping by market before ToDictionary ensures one key per market, so repeated
                // markets in the rows cannot cause a duplicate-key failure.
                var linkSummaryByMarket = linkSummaryByMarketResult.GroupBy(s => s.Market).ToDictionary(k => k.Key, v => v);

                // Awaiting here joins the stream task started earlier; its rows are grouped by
                // market the same way as the stream summary.
                var streamsByMarketLastMonth = (await streamsByMarketTask).GroupBy(s => s.Market).ToDictionary(k => k.Key, v => v);

                // Rows without a country code are dropped, because ToDictionary cannot take a null
                // key. Two rows with the same country code would still throw.
                var playlistsByMarket = (await playlistMarketData).Where(p => p.CountryCode != null).ToDictionary(k => k.CountryCode, v => v);

                // One view model per distinct market is added below, before filtering and paging.
                var playlistViewModels = new List<MarketPlaylistOverviewViewModel>();
                // Applications are grouped by Spotify region code, so several applications that
                // share a market produce a single row.
                foreach (var application in applications.GroupBy(a => a.SpotifyRegionCode))
                {
                    var marketCode = application.Key;
                    // When several applications share a region code, the first application's name
                    // in the group becomes the market name.
                    var marketName = application.First().Name;

                    var market = new MarketPlaylistOverviewViewModel
                    {
                        MarketCode = marketCode,
                        MarketName = marketName
                    };

                    // A market with no playlist row keeps its subscriber and count fields at their
                    // defaults.
                    var playlistData = playlistsByMarket.GetValueOrDefault(marketCode);
                    if (playlistData != null)
                    {
                        
                        // Followers are cast to long when present, and a missing value stays null
                        // so that "unknown" is not shown as zero.
                        market.PlaylistSubscribers  = playlistData.PlaylistFollowers != null ? (long) playlistData.PlaylistFollowers : (long?) null;
                        market.PublicPlaylistSubscribers = playlistData.PublicPlaylistFollowers != null? (long) playlistData.PublicPlaylistFollowers : (long?) null;
                        market.PlaylistCount = playlistData.Playlists;
                        market.PublicPlaylistCount = playlistData.PublicPlaylists;
                    }

                    // The stream rows for this market cover the full 56-day window requested
                    // above.
                    var sonyData = streamsByMarketLastMonth.GetValueOrDefault(marketCode);
                    if (sonyData != null)
                    {
                        // The 28-day subset keeps rows dated on or after lastDate minus 28 days.
                        // With lastDate D, a row dated D-30 counts only toward the 56-day totals.
                        var listPlaylists28Days = sonyData.Where(p => p.Date >= filter.lastDate.AddDays(-28)).ToList();
                        // Repeats the lower bound of the request, so this list normally holds
                        // every fetched row for the market.
                        var listPlaylists56Days = sonyData.Where(p => p.Date >= filter.lastDate.AddDays(-56)).ToList();
                        // The Local* fields of each row feed the market-owned figures, and the
                        // Total* fields feed the overall figures below. Each total is a plain sum
                        // of the daily rows in its window.
                        market.MarketOwnedSonyPlaylistUsers28Days = listPlaylists28Days.Sum(s => s.LocalListListeners);
                        market.MarketOwnedSonyPlaylistUsers56Days = listPlaylists56Days.Sum(s => s.LocalListListeners);

                        market.MarketOwnedSonyPlaylistStreams28Days = listPlaylists28Days.Sum(s => s.LocalListStreams);
                        market.MarketOwnedSonyPlaylistStreams56Days = listPlaylists56Days.Sum(s => s.LocalListStreams);

                        // Overall listener and stream totals use the same 28- and 56-day windows
                        // as the market-owned figures above.
                        market.SonyPlaylistUsers28Days = listPlaylists28Days.Sum(s => s.TotalListListeners);
                        market.SonyPlaylistUsers56Days = listPlaylists56Days.Sum(s => s.TotalListListeners);

                        market.SonyPlaylistStreams28Days = listPlaylists28Days.Sum(s => s.TotalListStreams);
                        market.SonyPlaylistStreams56Days = listPlaylists56Days.Sum(s => s.TotalListStreams);
                    }

                    // The stream summary supplies the market's total streams and users, plus the
                    // part of them that came from playlists.
                    var linkGenerationData = linkSummaryByMarket.GetValueOrDefault(marketCode);
                    if (linkGenerationData != null)
                    {
                        // The same window split as above, applied to the stream summary rows.
                        var data28Days = linkGenerationData.Where(p => p.Date >= filter.lastDate.AddDays(-28)).ToList();
                        var data56Days = linkGenerationData.Where(p => p.Date >= filter.lastDate.AddDays(-56)).ToList();

                        // Sums of daily figures. For example, three rows of 100, 200 and 300
                        // streams within 28 days give Streams28Days = 600.
                        market.Streams28Days = data28Days.Sum(t => t.TotalStreams);
                        market.Streams56Days = data56Days.Sum(t => t.TotalStreams);
                        market.Users28Days = data28Days.Sum(t => t.UniqueUsers);
                        market.Users56Days = data56Days.Sum(t => t.UniqueUsers);

                        // The playlist-sourced figures sit next to the totals, so the overview can
                        // compare playlist streams with all streams for a market.
                        market.PlaylistStreams28Days = data28Days.Sum(t => t.SourcePlaylist);
                        market.PlaylistStreams56Days = data56Days.Sum(t => t.SourcePlaylist);
                        market.PlaylistUsers28Days = data28Days.Sum(t => t.UniqueUsersSourcePlaylist);
                        market.PlaylistUsers56Days = data56Days.Sum(t => t.UniqueUsersSourcePlaylist);
                    }
                            
                    // Every market is added, including ones that matched no data; the filter below
                    // removes them.
                    playlistViewModels.Add(market);
                }
                
                // Ordered by market code, then any market whose 56-day stream total is not above
                // zero is dropped. That includes a market with no stream-summary rows, whose
                // Streams56Days was never set.
                playlistViewModels = playlistViewModels.OrderBy(p => p.MarketCode).Where(p => p.Streams56Days > 0).ToList();

                // Paging applies after filtering, so offsets count only the markets that remain.
                var paginatedContent = playlistViewModels.Paginate(limit, offset);

                return Response.AsJson(paginatedContent);
            };

            // Lists the playlists of the Spotify user named in the userUri parameter, together
            // with a total count for pagination. Results are cached for five minutes per user URI
            // and market.
            Get["GetSpotifyPlaylistsByUser", "/spotifyPlaylistsByUser/", runAsync: true] = async (parameters, cx) =>
            {
                var uri = (string) Request.Query.userUri;
                // A blank URI, or one from which no user name can be extracted, is rejected with
                // 400 before any lookup.
                if (string.IsNullOrWhiteSpace(uri)) return HttpStatusCode.BadRequest;
                var username = new SpotifyLink(uri, false).ExtractSpotifyUserName();
                if (string.IsNullOrWhiteSpace(username)) return HttpStatusCode.BadRequest;
                var limit = ((string) Request.Query.limit).ToIntOrFallback(1000);
                var offset = ((string) Request.Query.offset).ToIntOrFallback(0);
                var tasks = new List<Task>();
                // "global" or "_gl" becomes null, meaning no market filter.
                var market = GetSpecifiedMarket();
                // Written either from the cache or by the count task below; it is read only after
                // every task has completed.
                var total = 0L;
                // The page and the count are cached under separate keys, so either one can be
                // found in the cache while the other is fetched.
                var cacheKey = $"SpotifyPlaylistsByUser-1.8:{uri}:{market}";
                var cacheKeyCount = $"{cacheKey}:Count";
                var playlistViewModels = _distributedCacheHandler.Get(cacheKey) as List<SpotifyPlaylistWithOwnerViewModel>;
                var cachedCount = _distributedCacheHandler.Get(cacheKeyCount);
                // A cached count is converted with Convert.ToInt64 because the cache returns an
                // untyped object.
                if (cachedCount != null)
                {
                    total = Convert.ToInt64(cachedCount);
                }
                else
                {
                    // The count is fetched on a separate task so it runs at the same time as the
                    // playlist fetch below.
                    tasks.Add(Task.Run(async () =>
                    {
                        var count = await _spotifyPlaylistManager.CountGeneralAmountOfPlaylistsForUser(username);
                        total = count;
                        // The cache write is started without awaiting, so the request does not
                        // wait for it. The entry expires five minutes after being written.
                        Task.Run(() => _distributedCacheHandler.Put(cacheKeyCount, count, DateTime.Now.AddMinutes(5)));
                    }));
                }
                // Only a cache miss triggers the playlist and Buzz user lookups; a hit reuses the
                // cached list as it is.
                if (playlistViewModels == null)
                {
                    tasks.Add(Task.Run(async () =>
                    {
                        // Initialized to empty so that BuildViewModelWithOwner always receives a
                        // sequence, even if a task never assigned its variable.
                        IEnumerable<SpotifyPlaylistWithStreams> playlists = Enumerable.Empty<SpotifyPlaylistWithStreams>();
                        IEnumerable<BuzzUser> buzzUsers = Enumerable.Empty<BuzzUser>();
                        IEnumerable<BuzzCategory> buzzCategories = Enumerable.Empty<BuzzCategory>();
                        var task = new List<Task>
                        {
                            Task.Run(async () =>
                            {
                                playlists = await _spotifyPlaylistManager.GetPlaylistsForUserAsync(username, market, offset, limit);
                            }),
                            Task.Run(async () =>
                            {
                                // Buzz users and Buzz categories are loaded on one task, in order,
                                // while the playlists load on the other.
                                var t = _buzzAccountManager.GetBuzzUsersAsync(null, 1);
                                buzzUsers = await t;
                                buzzCategories = _buzzAccountManager.GetBuzzCategories();
                            })
                        };
                        // Both inner tasks are awaited before the view models are built from the
                        // variables they captured.
                        await task.EnsureAllSuccessAsync();
                        // Ordered by 28-day local users, highest first; ties are broken by the
                        // 28-day subscriber figure, lowest first.
                        playlistViewModels = BuildViewModelWithOwner(playlists, buzzUsers, buzzCategories)
                            .OrderByDescending(x => x.LocalUsers28Days).ThenBy(x => x.Subscribers28Days).ToList();
                        // The sorted list is cached without awaiting the write, so a later request
                        // within five minutes gets the same order.
                        Task.Run(() => _distributedCacheHandler.Put(cacheKey, playlistViewModels, DateTime.Now.AddMinutes(5)));
                    }));
                }

                // Waits for the count and playlist tasks, whichever of them were started, so both
                // total and playlistViewModels are set before the response.
                await tasks.EnsureAllSuccessAsync();
  
                // The cached or fetched page is returned with limit, offset and the separately
                // obtained total.
                return Response.AsJson(playlistViewModels.ExtendForPagination(limit, offset, total));
            };

            //e.g. /spotifyPlaylistsWithTrack/?isrc=USSM11502078
            Get["GetPlaylistsWithTrack", "/spotifyPlaylistsWithTrack/", runAsync: true] = async (_, __) => await LogActionWrapper.Execute(() => GetPlaylistsWithTrack(_spotifyPlaylistManager, Request), Logger, "/spotifyPlaylistsWithTrack/ -> GetPlaylistsWithTrack", ExtractRequestData(Request));
            
            // Returns full playlist data for a set of playlist ids taken from the query string or,
            // if none are there, from a bound request body.
            Get["GetMultipleSpotifyPlaylist", "/spotifyPlaylists/", runAsync: true] = async (parameters, cx) =>
            {
                // Ids are read from the query first; the body is bound only when the query yields
                // none.
                var playlistIds = Request.GetMultiplePlaylistIds(false);
                if (playlistIds == null || !playlistIds.Any())
                {
                    var postBody = this.Bind<MultiplePlaylistIdPostBody>();
                    playlistIds = postBody.PlaylistIds;
                }
                // Neither source gave any ids, so the request fails with 400 through a
                // NancyStatusException instead of returning an empty list.
                if (playlistIds == null || !playlistIds.Any())
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "No playlists specified");
                }
                // The market parameter is passed through as given; "global" is not converted to
                // null on this route.
                var market = (string) Request.Query.market;

                var playlists = await spotifyPlaylistManager.GetPlaylistsAsync(playlistIds, market);
                // Uses the overload that reads PlaylistStreamSummary directly, without a null
                // check.
                var response = BuildPlaylistTrackViewModelWithOwner(playlists);
                
                return Response.AsJson(response);
            };
            
            // Synchronous route; the personalized list is loaded in full and then paged in memory,
            // with 500 as the default limit.
            Get["GetPersonalizedPlaylists", "/spotifyPlaylists/personalized"] = parameters => 
            {
                var list = _spotifyPlaylistManager.GetPersonalizedPlaylists();
                var limit = ((string) Request.Query.limit).ToIntOrFallback(500);
                var offset = ((string) Request.Query.offset).ToIntOrFallback(0);
                return Response.AsJson(list.Paginate(limit, offset));
            };
        }

        /// <summary>
        /// Finds playlists that contain a track, given by ISRC or Spotify track id, and adds how
        /// the track's position has changed over the last 14 days. Wrapped by LogActionWrapper in
        /// the constructor.
        /// </summary>
        private async Task<Response> GetPlaylistsWithTrack(SpotifyPlaylistManager spotifyPlaylistManager, Request request)
        {
            // Resolves the ISRC before any query validation, because the track id may need one or
            // two lookups to become an ISRC.
            var isrc = await GetIsrcFromRequestAsync(request);

            // Both isrc and trackId were missing, or the track id could not be resolved; the
            // reason phrase tells the caller which input is required.
            if (string.IsNullOrWhiteSpace(isrc))
            {
                return new Response
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    ReasonPhrase = "isrc is required."
                };
            }

            // Read through the module's Request property rather than the request parameter; both
            // refer to the current request.
            var limit = ((string) Request.Query.limit).ToIntOrFallback(1000);
            var offset = ((string) Request.Query.offset).ToIntOrFallback(0);

            var market = GetSpecifiedMarket();

            // Paging is done by the manager, whose result carries its own Pagination, which is
            // passed through unchanged below.
            var playlists = await spotifyPlaylistManager.GetPlaylistsWithTrackAsync(isrc, market, limit, offset);
            // Ids of the returned page only, so the history lookup covers just the playlists being
            // shown.
            var playlistIds = playlists.Items.Select(p => p.Playlist.PlaylistId).ToList();
            // Maps playlist id to an earlier position of the track, used to compute
            // PositionChange.
            var historicTrackPosition = await GetTrackPositionChangesAsync(playlistIds, isrc);
            var playlistViewModels = BuildPlaylistTrackViewModelWithOwner(playlists.Items, historicTrackPosition);
            var paginatedContent = new PaginatedContent<SpotifyPlaylistWithTrackItemViewModel>
            {
                Items = playlistViewModels,
                Pagination = playlists.Pagination
            };

            return Response.AsJson(paginatedContent);
        }

        /// <summary>
        /// Returns market playlists with a stale-while-revalidate cache. Entries under 10 minutes
        /// old are returned as they are. Entries between 10 and 60 minutes old are returned while a
        /// background refresh is queued. Missing entries, or ones an hour old or more, are rebuilt
        /// before returning.
        /// </summary>
        private async Task<List<SpotifyPlaylistWithOwnerViewModel>> GetMarketPlaylistData(string market, StaticBuzzCategory buzzCategoryId)
        {
            // The key includes the market and category, so each combination has its own entry.
            var cacheKey = $"{nameof(GetMarketPlaylistData)}:{typeof(SpotifyPlaylistWithOwnerViewModel)}:{market}:{buzzCategoryId}";
            // The returned wrapper carries both the items and the UTC time they were cached, which
            // the checks below compare against.
            var playlistMarketData = _distributedCacheHandler.GetSpecialList<SpotifyPlaylistWithOwnerViewModel>(cacheKey);

            // the amount of time playlist data is valid before it should be refetched
            var cacheTimeSpan = TimeSpan.FromHours(1);

            // is there usable playlist data available? is the data set valid and more recent than the earliest usable data?
            var shouldUseExistingData = playlistMarketData?.UtcCacheTime > DateTime.UtcNow - cacheTimeSpan;
            // Example: an entry cached 70 minutes ago fails the one-hour check and is rebuilt
            // synchronously; an entry cached 25 minutes ago passes and goes on to the staleness
            // check.
            if ((playlistMarketData == default) || !shouldUseExistingData)
            {
                // Fetch fresh data and return it
                var playlistViewModels = await GetMarketPlaylistDataInternalAsync(market, buzzCategoryId);
                // The rebuilt list replaces the cache entry, which resets its cache time for the
                // checks above.
                _distributedCacheHandler.PutSpecial(cacheKey, playlistViewModels);
                return playlistViewModels;
            }
            
            // Age after which a still-usable entry is refreshed in the background.
            var staleTime = TimeSpan.FromMinutes(10);
            // Every request that sees an entry older than 10 minutes queues its own refresh until
            // a new entry has been written.
            var needToUpdateData = playlistMarketData.UtcCacheTime < DateTime.UtcNow - staleTime;
            if (needToUpdateData)
            {
                //Update the stale data in the background
                HostingEnvironment.QueueBackgroundWorkItem(async token =>
                {
                    try
                    {
                        // Passes true so the internal method waits on its tasks without the
                        // current TaskScheduler, which may not apply once the request has ended.
                        var playlistViewModels = await GetMarketPlaylistDataInternalAsync(market, buzzCategoryId, true);
                        _distributedCacheHandler.PutSpecial(cacheKey, playlistViewModels);
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and swallowed, so a failed refresh leaves the
                        // existing entry to be served and refreshed again on a later request.
                        ErrorLoggingManager.Instance.LogError(ex);
                    }
                });
            }

            // return the existing data. caller is unaware of whether or not it is stale, so should be fresh enough.
            return playlistMarketData.Items;
        }

        /// <param name="runOnAspNetThreadPool">For code that may be doing work meant to run after the response is sent to the client. This will guarantee the new thread has a HostingEnvironment.</param>
        private async Task<List<SpotifyPlaylistWithOwnerViewModel>> GetMarketPlaylistDataInternalAsync(string market, StaticBuzzCategory buzzCategoryId, bool runOnAspNetThreadPool = false)
        {
            // Runs three independent lookups at once and builds view models from the results when
            // all of them have completed.
            var tasks = new List<Task>();
            // Empty defaults mean the builder below gets a valid sequence for any lookup that did
            // not assign its variable.
            var playlists = Enumerable.Empty<SpotifyPlaylistInMarket>();
            var buzzUsers = Enumerable.Empty<BuzzUser>();
            var buzzCategories = Enumerable.Empty<BuzzCategory>();
            
            tasks.Add(Task.Run(async () =>
            {
                // The category enum is passed as its integer value, both here and for the Buzz
                // user lookup.
                playlists = await _spotifyPlaylistManager.GetPlaylistsForMarketAsync(market, (int) buzzCategoryId);
            }));

            tasks.Add(Task.Run(async () =>
            {
                buzzUsers = await _buzzAccountManager.GetBuzzUsersAsync((int) buzzCategoryId, 1);
            }));

            tasks.Add(Task.Run(() =>
            {
                // Buzz categories are loaded synchronously, so Task.Run only places that call
                // alongside the other two.
                buzzCategories = _buzzAccountManager.GetBuzzCategories();
            }));

            // Chooses which EnsureAllSuccessAsync overload waits on the tasks: without a scheduler
            // for background refreshes, or with TaskScheduler.Current during a request.
            if(runOnAspNetThreadPool)
                await tasks.EnsureAllSuccessAsync();
            else
                await tasks.EnsureAllSuccessAsync(TaskScheduler.Current);

            var playlistViewModels = BuildViewModelWithOwner(playlists, buzzUsers, buzzCategories);
            return playlistViewModels;
        }

        /// <summary>
        /// Looks up earlier positions of the track in the given playlists, within 14 days. An empty
        /// id list skips the call and returns an empty dictionary.
        /// </summary>
        private async Task<Dictionary<string, HistoricTrackPosition>> GetTrackPositionChangesAsync(List<string> playlistIds, string isrc)
        {
            var historicTrackPosition = new Dictionary<string, HistoricTrackPosition>();
            if (playlistIds.Any())
            {
                // DateTime.Today is the server's local date, so the cutoff falls at local midnight
                // 14 days ago.
                var oldestDateCutoff = DateTime.Today.AddDays(-14);
                historicTrackPosition = await _historicTrackListManager.GetTrackPositionChangesByTrackAsync(isrc, playlistIds, oldestDateCutoff);
            }

            return historicTrackPosition;
        }


        /// <summary>
        /// An explicit isrc parameter takes precedence; trackId is used only when isrc is blank.
        /// </summary>
        private async Task<string> GetIsrcFromRequestAsync(Request request)
        {
            var isrc = (string) request.Query.isrc;
            if (!string.IsNullOrWhiteSpace(isrc))
                return isrc;

            var trackId = (string) request.Query.trackId;
            return await GetIsrcFromTrackId(trackId);
        }

        /// <summary>
        /// Resolves a Spotify track id to an ISRC: stored mappings are tried first, then the
        /// Spotify Web API. Null means the ISRC is unknown.
        /// </summary>
        private async Task<string> GetIsrcFromTrackId(string trackId)
        {
            // A blank track id returns null, and the caller turns that into a 400 response.
            if (string.IsNullOrWhiteSpace(trackId))
                return null;

            var isrcMapping = await _spotifyPlaylistManager.GetIsrcFromTrackIdAsync(new List<string> {trackId});
            
            // Only the first mapping is used, since exactly one id was requested.
            var isrc =  isrcMapping.FirstOrDefault().Value;
            if (!string.IsNullOrWhiteSpace(isrc))
                return isrc;

            // no isrc lookup available. Get it from spotify
            var spotifyTrack = await _spotifyWebApi.GetAllTracksAsync(new List<string>{trackId});
            // Any missing step in the API response, whether no track, no external ids or no ISRC,
            // yields null instead of throwing.
            return spotifyTrack?.FirstOrDefault()?.external_ids?.isrc;
        }

        /// <summary>
        /// Reads the market query value. "global" and "_gl" are both turned into null, meaning no
        /// market filter; the comparison is case-sensitive, so "Global" passes through as it is.
        /// </summary>
        private string GetSpecifiedMarket()
        {
            var market = (string) Request.Query.market;
            if (market == "global" || market == "_gl") return null;
            return market;
        }

        /// <summary>
        /// Maps playlists fetched by id into flat view models. The Local and Global stream and user
        /// groups are both filled from the playlist's own figures, and the Market group from the
        /// optional market streams.
        /// </summary>
        private List<SpotifyPlaylistWithStreamsAndFollowersItemViewModel> BuildPlaylistTrackViewModelWithOwner(List<SpotifyPlaylistWithoutTrackData> playlists)
        {
            var playlistViewModels = new List<SpotifyPlaylistWithStreamsAndFollowersItemViewModel>();

            foreach (var playlistWrapper in playlists)
            {
                // PlaylistStreamSummary is dereferenced directly, so each wrapper must carry one;
                // market streams and the follower summary may be null and then leave their fields
                // null.
                var playlistViewModel = new SpotifyPlaylistWithStreamsAndFollowersItemViewModel
                {
                    Name = playlistWrapper.Playlist.Name,
                    SpotifyLink = playlistWrapper.Playlist.PlaylistUri,
                    Subscribers = playlistWrapper.Playlist.Followers,
                    CountryCode = playlistWrapper.Playlist.CountryCode,
                    ImageFileName = playlistWrapper.Playlist.Image,
                    LocalUsers56Days = playlistWrapper.Playlist.Users56Days,
                    LocalUsers28Days = playlistWrapper.Playlist.Users28Days,
                    LocalUsers14Days = playlistWrapper.Playlist.Users14Days,
                    LocalUsers7Days = playlistWrapper.Playlist.Users7Days,
                    LocalUsersLatest = playlistWrapper.Playlist.UsersLatest,
                    LocalStreams56Days = playlistWrapper.Playlist.Streams56Days,
                    LocalStreams28Days = playlistWrapper.Playlist.Streams28Days,
                    LocalStreams14Days = playlistWrapper.Playlist.Streams14Days,
                    LocalStreams7Days = playlistWrapper.Playlist.Streams7Days,
                    LocalStreamsLatest = playlistWrapper.Playlist.StreamsLatest,
                    LocalStreamsPerUser56Days = playlistWrapper.Playlist.StreamsPerUser56Days,
                    LocalStreamsPerUser28Days = playlistWrapper.Playlist.StreamsPerUser28Days,
                    LocalStreamsPerUser14Days = playlistWrapper.Playlist.StreamsPerUser14Days,
                    LocalStreamsPerUser7Days = playlistWrapper.Playlist.StreamsPerUser7Days,
                    LocalStreamsPerUserLatest = playlistWrapper.Playlist.StreamsPerUserLatest,
                    GlobalStreams56Days = playlistWrapper.Playlist.Streams56Days,
                    GlobalStreams28Days = playlistWrapper.Playlist.Streams28Days,
                    GlobalStreams14Days = playlistWrapper.Playlist.Streams14Days,
                    GlobalStreams7Days = playlistWrapper.Playlist.Streams7Days,
                    GlobalStreamsLatest = playlistWrapper.Playlist.StreamsLatest,
                    GlobalUsers56Days = playlistWrapper.Playlist.Users56Days,
                    GlobalUsers28Days = playlistWrapper.Playlist.Users28Days,
                    GlobalUsers14Days = playlistWrapper.Playlist.Users14Days,
                    GlobalUsers7Days = playlistWrapper.Playlist.Users7Days,
                    GlobalUsersLatest = playlistWrapper.Playlist.UsersLatest,
                    MarketStreams56Days = playlistWrapper.MarketPlaylistStreams?.MarketStreams56Days,
                    MarketStreams28Days = playlistWrapper.MarketPlaylistStreams?.MarketStreams28Days,
                    MarketStreams14Days = playlistWrapper.MarketPlaylistStreams?.MarketStreams14Days,
                    MarketStreams7Days = playlistWrapper.MarketPlaylistStreams?.MarketStreams7Days,
                    MarketStreamsLatest = playlistWrapper.MarketPlaylistStreams?.MarketStreamsLatest,
                    MarketUsers56Days = playlistWrapper.MarketPlaylistStreams?.MarketUsers56Days,
                    MarketUsers28Days = playlistWrapper.MarketPlaylistStreams?.MarketUsers28Days,
                    MarketUsers14Days = playlistWrapper.MarketPlaylistStreams?.MarketUsers14Days,
                    MarketUsers7Days = playlistWrapper.MarketPlaylistStreams?.MarketUsers7Days,
                    MarketUsersLatest = playlistWrapper.MarketPlaylistStreams?.MarketUsersLatest,
                    Subscribers1Day = playlistWrapper.PlaylistFollowerSummary?.Followers1dayAgo,
                    Subscribers7Days = playlistWrapper.PlaylistFollowerSummary?.Followers7daysAgo,
                    Subscribers14Days = playlistWrapper.PlaylistFollowerSummary?.Followers14daysAgo,
                    Subscribers28Days = playlistWrapper.PlaylistFollowerSummary?.Followers28daysAgo,
                    Subscribers56Days = playlistWrapper.PlaylistFollowerSummary?.Followers56daysAgo,
                    StreamDaysInPeriod7Day = playlistWrapper.PlaylistStreamSummary.StreamsDays7days,
                    StreamDaysInPeriod14Day = playlistWrapper.PlaylistStreamSummary.StreamsDays14days,
                    StreamDaysInPeriod28Day = playlistWrapper.PlaylistStreamSummary.StreamsDays28days,
                    StreamDaysInPeriod56Day = playlistWrapper.PlaylistStreamSummary.StreamsDays56days,
                    TrackCount = playlistWrapper.Playlist.TrackCount,
                    Public = playlistWrapper.Playlist.Public,
                    TracksLastAdded = playlistWrapper.Playlist.TrackLatestAdded,
                    Owner = BuildBuzzOwnerViewModel(playlistWrapper.BuzzUser)
                };

                // Output order matches input order; no sorting is done here.
                playlistViewModels.Add(playlistViewModel);
            }

            return playlistViewModels;
        }

        /// <summary>
        /// Same mapping as the overload above, plus the track's position data, and it tolerates a
        /// missing stream summary by using 0 stream-days.
        /// </summary>
        private List<SpotifyPlaylistWithTrackItemViewModel> BuildPlaylistTrackViewModelWithOwner(List<SpotifyPlaylistWithTrackData> playlists, Dictionary<string, HistoricTrackPosition> trackPositionChange)
        {
            var playlistViewModels = new List<SpotifyPlaylistWithTrackItemViewModel>();

            foreach (var playlistWrapper in playlists)
            {
                var playlistId = playlistWrapper.Playlist.PlaylistId;
                // Null when the playlist has no history for the track within the lookup window.
                var trackPosition = trackPositionChange.GetValueOrDefault(playlistId);

                // PositionChange is the current position minus the historic one. For example,
                // position 5 now and 12 before gives -7; with no history, both PositionChange and
                // PositionChangeDate stay null.
                var playlistViewModel = new SpotifyPlaylistWithTrackItemViewModel
                {
                    Name = playlistWrapper.Playlist.Name,
                    SpotifyLink = playlistWrapper.Playlist.PlaylistUri,
                    Subscribers = playlistWrapper.Playlist.Followers,
                    CountryCode = playlistWrapper.Playlist.CountryCode,
                    ImageFileName = playlistWrapper.Playlist.Image,
                    LocalUsers56Days = playlistWrapper.Playlist.Users56Days,
                    LocalUsers28Days = playlistWrapper.Playlist.Users28Days,
                    LocalUsers14Days = playlistWrapper.Playlist.Users14Days,
                    LocalUsers7Days = playlistWrapper.Playlist.Users7Days,
                    LocalUsersLatest = playlistWrapper.Playlist.UsersLatest,
                    LocalStreams56Days = playlistWrapper.Playlist.Streams56Days,
                    LocalStreams28Days = playlistWrapper.Playlist.Streams28Days,
                    LocalStreams14Days = playlistWrapper.Playlist.Streams14Days,
                    LocalStreams7Days = playlistWrapper.Playlist.Streams7Days,
                    LocalStreamsLatest = playlistWrapper.Playlist.StreamsLatest,
                    LocalStreamsPerUser56Days = playlistWrapper.Playlist.StreamsPerUser56Days,
                    LocalStreamsPerUser28Days = playlistWrapper.Playlist.StreamsPerUser28Days,
                    LocalStreamsPerUser14Days = playlistWrapper.Playlist.StreamsPerUser14Days,
                    LocalStreamsPerUser7Days = playlistWrapper.Playlist.StreamsPerUser7Days,
                    LocalStreamsPerUserLatest = playlistWrapper.Playlist.StreamsPerUserLatest,
                    GlobalStreams56Days = playlistWrapper.Playlist.Streams56Days,
                    GlobalStreams28Days = playlistWrapper.Playlist.Streams28Days,
                    GlobalStreams14Days = playlistWrapper.Playlist.Streams14Days,
                    GlobalStreams7Days = playlistWrapper.Playlist.Streams7Days,
                    GlobalStreamsLatest = playlistWrapper.Playlist.StreamsLatest,
                    GlobalUsers56Days = playlistWrapper.Playlist.Users56Days,
                    GlobalUsers28Days = playlistWrapper.Playlist.Users28Days,
                    GlobalUsers14Days = playlistWrapper.Playlist.Users14Days,
                    GlobalUsers7Days = playlistWrapper.Playlist.Users7Days,
                    GlobalUsersLatest = playlistWrapper.Playlist.UsersLatest,
                    MarketStreams56Days = playlistWrapper.MarketPlaylistStreams?.MarketStreams56Days,
                    MarketStreams28Days = playlistWrapper.MarketPlaylistStreams?.MarketStreams28Days,
                    MarketStreams14Days = playlistWrapper.MarketPlaylistStreams?.MarketStreams14Days,
                    MarketStreams7Days = playlistWrapper.MarketPlaylistStreams?.MarketStreams7Days,
                    MarketStreamsLatest = playlistWrapper.MarketPlaylistStreams?.MarketStreamsLatest,
                    MarketUsers56Days = playlistWrapper.MarketPlaylistStreams?.MarketUsers56Days,
                    MarketUsers28Days = playlistWrapper.MarketPlaylistStreams?.MarketUsers28Days,
                    MarketUsers14Days = playlistWrapper.MarketPlaylistStreams?.MarketUsers14Days,
                    MarketUsers7Days = playlistWrapper.MarketPlaylistStreams?.MarketUsers7Days,
                    MarketUsersLatest = playlistWrapper.MarketPlaylistStreams?.MarketUsersLatest,
                    Subscribers1Day = playlistWrapper.PlaylistFollowerSummary?.Followers1dayAgo,
                    Subscribers7Days = playlistWrapper.PlaylistFollowerSummary?.Followers7daysAgo,
                    Subscribers14Days = playlistWrapper.PlaylistFollowerSummary?.Followers14daysAgo,
                    Subscribers28Days = playlistWrapper.PlaylistFollowerSummary?.Followers28daysAgo,
                    Subscribers56Days = playlistWrapper.PlaylistFollowerSummary?.Followers56daysAgo,
                    StreamDaysInPeriod7Day = playlistWrapper.PlaylistStreamSummary?.StreamsDays7days ?? 0,
                    StreamDaysInPeriod14Day = playlistWrapper.PlaylistStreamSummary?.StreamsDays14days ?? 0,
                    StreamDaysInPeriod28Day = playlistWrapper.PlaylistStreamSummary?.StreamsDays28days ?? 0,
                    StreamDaysInPeriod56Day = playlistWrapper.PlaylistStreamSummary?.StreamsDays56days ?? 0,
                    TrackCount = playlistWrapper.Playlist.TrackCount,
                    Public = playlistWrapper.Playlist.Public,
                    TracksLastAdded = playlistWrapper.Playlist.TrackLatestAdded,
                    Owner = BuildBuzzOwnerViewModel(playlistWrapper.BuzzUser),
                    Position = playlistWrapper.TracklistItem.Position,
                    EarliestAdded = playlistWrapper.TracklistItem.EarliestAdded,
                    Added = playlistWrapper.TracklistItem.Added,
                    PositionChange = playlistWrapper.TracklistItem.Position - trackPosition?.Position,
                    PositionChangeDate = trackPosition?.Date,
                };

                playlistViewModels.Add(playlistViewModel);
            }

            return playlistViewModels;
        }

        /// <summary>
        /// Builds the owner block from the Buzz fields on the playlist wrapper. It returns null
        /// when there is no Buzz user name, and falls back to the user name when there is no
        /// display name.
        /// </summary>
        private static BuzzOwnerViewModel BuildBuzzOwnerViewModel(SpotifyPlaylistBuzzItem playlistBuzzUser)
        {
            return playlistBuzzUser.BuzzUsername != null ? new BuzzOwnerViewModel
            {
                AccountId = playlistBuzzUser.BuzzUsername,
                AccountName = playlistBuzzUser.BuzzDisplayName ?? playlistBuzzUser.BuzzUsername,
                CategoryId = playlistBuzzUser.BuzzCategoryId,
                CategoryName = playlistBuzzUser.BuzzCategoryName,
                MarketCode = playlistBuzzUser.BuzzCountryCode
            } : null;
        }

        /// <summary>
        /// Sorts market playlists by the sortby field (case-insensitive) in the sortOrder
        /// direction, which defaults to descending. An unknown or missing sortby keeps the default
        /// order of 28-day local streams, highest first.
        /// </summary>
        private IEnumerable<SpotifyPlaylistWithOwnerViewModel> SortByParameters(IEnumerable<SpotifyPlaylistWithOwnerViewModel> playlistViewModels, Request request)
        {
            // An unparsable sortOrder is treated as descending.
            var sortOrder = ((string) request.Query.sortOrder).ToEnumOrDefault<OrderByDirection>() ?? OrderByDirection.Descending;
            // Secondary sort
            IEnumerable<SpotifyPlaylistWithOwnerViewModel> sortedPlaylistViewModels = playlistViewModels.OrderByDescending(p => p.LocalStreams28Days);

            // Enum.TryParse with ignoreCase true accepts, for example, "subscribers" for
            // Subscribers.
            if (Enum.TryParse<SpotifyPlaylistSortOrder>((string) request.Query.sortby, true, out var orderBy))
            {
                // LINQ ordering is stable, so when playlists tie on the chosen key they keep their
                // 28-day-streams order. Values not listed in the switch leave that default order
                // unchanged.
                switch (orderBy)
                {
                    case SpotifyPlaylistSortOrder.LocalStreams28Days:
                        sortedPlaylistViewModels = sortedPlaylistViewModels.OrderBy(p => p.LocalStreams28Days, sortOrder);
                        break;
                    case SpotifyPlaylistSortOrder.LocalStreams7Days:
                        sortedPlaylistViewModels = sortedPlaylistViewModels.OrderBy(p => p.LocalStreams7Days, sortOrder);
                        break;
                    case SpotifyPlaylistSortOrder.LocalStreamsLatest:
                        sortedPlaylistViewModels = sortedPlaylistViewModels.OrderBy(p => p.LocalStreamsLatest, sortOrder);
                        break;
                    case SpotifyPlaylistSortOrder.LocalUsers28Days:
                        sortedPlaylistViewModels = sortedPlaylistViewModels.OrderBy(p => p.LocalUsers28Days, sortOrder);
                        break;
                    case SpotifyPlaylistSortOrder.LocalUsers7Days:
                        sortedPlaylistViewModels = sortedPlaylistViewModels.OrderBy(p => p.LocalUsers7Days, sortOrder);
                        break;
                    case SpotifyPlaylistSortOrder.LocalUsersLatest:
                        sortedPlaylistViewModels = sortedPlaylistViewModels.OrderBy(p => p.LocalUsersLatest, sortOrder);
                        break;
                    case SpotifyPlaylistSortOrder.TracksLastAdded:
                        sortedPlaylistViewModels = sortedPlaylistViewModels.OrderBy(p => p.TracksLastAdded, sortOrder);
                        break;
                    case SpotifyPlaylistSortOrder.Subscribers:
                        sortedPlaylistViewModels = sortedPlaylistViewModels.OrderBy(p => p.Subscribers, sortOrder);
                        break;
                }
            }

            return sortedPlaylistViewModels;
        }

        /// <summary>
        /// Shape of the request body bound when the playlist ids are not in the query string.
        /// </summary>
        public class MultiplePlaylistIdPostBody
        {
            public List<string> PlaylistIds { get; set; }
        }


        /// <summary>
        /// Builds market playlist view models, attaching an owner from the Buzz user whose name
        /// matches the playlist user, ignoring case. Stream and follower figures are copied from
        /// the optional summaries.
        /// </summary>
        private List<SpotifyPlaylistWithOwnerViewModel> BuildViewModelWithOwner(IEnumerable<SpotifyPlaylistInMarket> playlists, IEnumerable<BuzzUser> buzzUsers, IEnumerable<BuzzCategory> buzzCategories)
        {
            var playlistViewModels = new List<SpotifyPlaylistWithOwnerViewModel>();
            // ToDictionary throws if two Buzz users share a name that differs only in case, or if
            // two categories share an id.
            var usersByUsername = buzzUsers.ToDictionary(k => k.Username, v => v, StringComparer.InvariantCultureIgnoreCase);
            var categories = buzzCategories.ToDictionary(k => k.ID, v => v.Name);
            foreach (var playlist in playlists)
            {
                // A playlist whose user has no Buzz account gets a null user here; what the owner
                // helper then builds depends on that helper.
                var buzzUser = usersByUsername.GetValueOrDefault(playlist.Playlist.User);
                var playlistViewModel =  new SpotifyPlaylistWithOwnerViewModel
                {
                    CountryCode = playlist.Playlist.CountryCode,
                    ImageFileName = playlist.Playlist.Image,
                    Name = playlist.Playlist.Name,
                    SpotifyLink = playlist.Playlist.PlaylistUri,
                    Subscribers = playlist.Playlist.Followers,
                    TrackCount =  playlist.Playlist.TrackCount,
                    Public =  playlist.Playlist.Public,
                    TracksLastAdded =  playlist.Playlist.TrackLatestAdded,
                    Owner = _buzzOwnerViewModelHelper.BuildBuzzOwner(buzzUser, categories)
                };

                // Each summary may be null; the setters then leave the matching fields at their
                // defaults.
                SetStreamInfo(playlistViewModel, playlist.StreamSummary);
                SetFollowerInfo(playlistViewModel, playlist.FollowerSummary);
                
                playlistViewModels.Add(playlistViewModel);
            }

            return playlistViewModels;
        }

        /// <summary>
        /// Copies follower counts for 1, 7, 14, 28 and 56 days ago; a null summary leaves all of
        /// them unset.
        /// </summary>
        private void SetFollowerInfo(SpotifyPlaylistWithOwnerViewModel model, PlaylistFollowerSummary playlistFollowerSummary)
        {
            if (playlistFollowerSummary == null) return;
            
            model.Subscribers1Day = playlistFollowerSummary.Followers1dayAgo;
            model.Subscribers7Days = playlistFollowerSummary.Followers7daysAgo;
            model.Subscribers14Days = playlistFollowerSummary.Followers14daysAgo;
            model.Subscribers28Days = playlistFollowerSummary.Followers28daysAgo;
            model.Subscribers56Days = playlistFollowerSummary.Followers56daysAgo;
        }

        /// <summary>
        /// Copies the counts unchanged and rounds per-user and average values to two decimals, for
        /// example 3.14159 becomes 3.14. A null summary leaves every stream field unset.
        /// </summary>
        private void SetStreamInfo(SpotifyPlaylistWithOwnerViewModel model, PlaylistStreamSummary playlistStreamSummary)
        {
            if(playlistStreamSummary == null) return;
            
            model.LocalUsers56Days = playlistStreamSummary.Users56Days;
            model.LocalUsers28Days = playlistStreamSummary.Users28Days;
            model.LocalUsers14Days = playlistStreamSummary.Users14Days;
            model.LocalUsers7Days = playlistStreamSummary.Users7Days;
            model.LocalUsersLatest = playlistStreamSummary.UsersLatest;
            model.LocalStreams56Days = playlistStreamSummary.Streams56Days;
            model.LocalStreams28Days = playlistStreamSummary.Streams28Days;
            model.LocalStreams14Days = playlistStreamSummary.Streams14Days;
            model.LocalStreams7Days = playlistStreamSummary.Streams7Days;
            model.LocalStreamsLatest = playlistStreamSummary.StreamsLatest;
            model.LocalStreamsPerUser56Days = Round(playlistStreamSummary.StreamsPerUser56Days);
            model.LocalStreamsPerUser28Days = Round(playlistStreamSummary.StreamsPerUser28Days);
            model.LocalStreamsPerUser14Days = Round(playlistStreamSummary.StreamsPerUser14Days);
            model.LocalStreamsPerUser7Days = Round(playlistStreamSummary.StreamsPerUser7Days);
            model.LocalStreamsPerUserLatest = Round(playlistStreamSummary.StreamsPerUserLatest);
            model.LocalAverageStreams56Days = Round(playlistStreamSummary.AverageStreams56Days);
            model.LocalAverageStreams28Days = Round(playlistStreamSummary.AverageStreams28Days);
            model.LocalAverageStreams14Days = Round(playlistStreamSummary.AverageStreams14Days);
            model.LocalAverageStreams7Days = Round(playlistStreamSummary.AverageStreams7Days);
            model.LocalAverageUsers56Days = Round(playlistStreamSummary.AverageListeners56Days);
            model.LocalAverageUsers28Days = Round(playlistStreamSummary.AverageListeners28Days);
            model.LocalAverageUsers14Days = Round(playlistStreamSummary.AverageListeners14Days);
            model.LocalAverageUsers7Days = Round(playlistStreamSummary.AverageListeners7Days);
            model.StreamDaysInPeriod56Days = playlistStreamSummary.StreamsDays56days;
            model.StreamDaysInPeriod28Days = playlistStreamSummary.StreamsDays28days;
            model.StreamDaysInPeriod14Days = playlistStreamSummary.StreamsDays14days;
            model.StreamDaysInPeriod7Days = playlistStreamSummary.StreamsDays7days;
        }

        /// <summary>
        /// Math.Round with two digits rounds midpoints to the nearest even digit by default.
        /// </summary>
        private double Round(double value)
        {
            return Math.Round(value, 2);
        }
        
        /// <summary>
        /// Null passes through as null; any other value is rounded by the double overload.
        /// </summary>
        private double? Round(double? value)
        {
            return value is {} val ? Round(val) : (double?) null;
        }

        /// <summary>
        /// Builds owner view models from user playlists whose stream and follower figures sit on
        /// the playlist itself. These values are copied without rounding, and the average fields
        /// are not set.
        /// </summary>
        private List<SpotifyPlaylistWithOwnerViewModel> BuildViewModelWithOwner(IEnumerable<SpotifyPlaylistWithStreams> playlists, IEnumerable<BuzzUser> buzzUsers, IEnumerable<BuzzCategory> buzzCategories)
        {
            var playlistViewModels = new List<SpotifyPlaylistWithOwnerViewModel>();
            // The same case-insensitive matching as the market overload, with the same
            // duplicate-key rule.
            var usersByUsername = buzzUsers.ToDictionary(k => k.Username, v => v, StringComparer.InvariantCultureIgnoreCase);
            var categories = buzzCategories.ToDictionary(k => k.ID, v => v.Name);
            foreach (var playlist in playlists)
            {
                // Matches on the playlist's user name; an unmatched name gives a null Buzz user.
                var buzzUser = usersByUsername.GetValueOrDefault(playlist.User);
                var playlistViewModel =  new SpotifyPlaylistWithOwnerViewModel
                {
                    CountryCode = playlist.CountryCode,
                    ImageFileName = playlist.Image,
                    LocalUsers56Days = playlist.Users56Days,
                    LocalUsers28Days = playlist.Users28Days,
                    LocalUsers14Days = playlist.Users14Days,
                    LocalUsers7Days = playlist.Users7Days,
                    LocalUsersLatest = playlist.UsersLatest,
                    Name = playlist.Name,
                    SpotifyLink = playlist.PlaylistUri,
                    Subscribers = playlist.Followers,
                    LocalStreams56Days = playlist.Streams56Days,
                    LocalStreams28Days = playlist.Streams28Days,
                    LocalStreams14Days = playlist.Streams14Days,
                    LocalStreams7Days = playlist.Streams7Days,
                    LocalStreamsLatest = playlist.StreamsLatest,
                    LocalStreamsPerUser56Days = playlist.StreamsPerUser56Days,
                    LocalStreamsPerUser28Days = playlist.StreamsPerUser28Days,
                    LocalStreamsPerUser14Days = playlist.StreamsPerUser14Days,
                    LocalStreamsPerUser7Days = playlist.StreamsPerUser7Days,
                    LocalStreamsPerUserLatest = playlist.StreamsPerUserLatest,
                    Subscribers1Day = playlist.Followers1dayAgo,
                    Subscribers7Days = playlist.Followers7daysAgo,
                    Subscribers14Days = playlist.Followers14daysAgo,
                    Subscribers28Days = playlist.Followers28daysAgo,
                    Subscribers56Days = playlist.Followers56daysAgo,
                    StreamDaysInPeriod56Days = playlist.StreamDaysInPeriod56Days,
                    StreamDaysInPeriod28Days = playlist.StreamDaysInPeriod28Days,
                    StreamDaysInPeriod14Days = playlist.StreamDaysInPeriod14Days,
                    StreamDaysInPeriod7Days = playlist.StreamDaysInPeriod7Days,
                    TrackCount =  playlist.TrackCount,
                    Public =  playlist.Public,
                    TracksLastAdded =  playlist.TrackLatestAdded,
                    Owner = _buzzOwnerViewModelHelper.BuildBuzzOwner(buzzUser, categories)
                };

                // Input order is kept; the user-playlist route sorts the list afterwards.
                playlistViewModels.Add(playlistViewModel);
            }

            return playlistViewModels;
        }
    }
}
