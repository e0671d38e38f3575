/*
 * Exposes HTTP GET endpoints, registered in Nancy's route table by the constructor, that read
 * current and historic Spotify playlist track data and return it as JSON. Each handler builds a
 * search predicate from the route and query string, awaits one or more manager calls, reshapes the
 * results through the private builder methods where needed, and logs and answers with 500 if
 * anything in the handler throws. The summary and change endpoints start their manager calls
 * together and join them with Task.WhenAll before any builder reads the results. The builders
 * combine per-ISRC and per-track-ID counts with Buzz category names. Most builders only transform
 * fetched data, but the previous-tracks path also changes a flag on each returned item after two
 * further lookups.
 */
using System;
using System.Threading.Tasks;
using Nancy;
using Sony.Norraro.AdminAPI.Helpers;
using Sony.Norraro.Applications;
using Sony.Norraro.Buzz;
using Sony.Norraro.Core.SonyMusic;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyWebAPI;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.Playlists.Spotify.Model.History;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public partial class SpotifyPlaylistTracklistModule : BaseModule
    {
        /// <summary>
        /// The route lambdas capture this module and read these readonly fields on each request,
        /// long after the constructor has returned.
        /// </summary>
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly SpotifyPlaylistHistoricTrackListManager _historicTrackListManager;
        private readonly BuzzAccountManager _buzzAccountManager;
        private readonly SonyMusicManager _sonyMusicManager;
        private readonly DistributedCacheHandler _distributedCacheHandler;

        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        /// <summary>
        /// Assigning to Get[...] only stores each lambda in Nancy's route table. None of them runs
        /// until a matching request arrives, so the order of registration here does not affect how
        /// a request is handled.
        /// </summary>
        public SpotifyPlaylistTracklistModule(SpotifyPlaylistManager spotifyPlaylistManager, ApplicationInstanceManager applicationInstanceManager, SpotifyWebApi spotifyWebApi, SpotifyPlaylistHistoricTrackListManager historicTrackListManager, BuzzAccountManager buzzAccountManager, SonyMusicManager sonyMusicManager, DistributedCacheHandler distributedCacheHandler)
            : base(applicationInstanceManager)
        {
            _spotifyWebApi = spotifyWebApi;
            _historicTrackListManager = historicTrackListManager;
            _buzzAccountManager = buzzAccountManager;
            _sonyMusicManager = sonyMusicManager;
            _distributedCacheHandler = distributedCacheHandler;
            _spotifyPlaylistManager = spotifyPlaylistManager;
            // Registers further routes, passing the web API client and playlist manager straight
            // from the parameters rather than reading them from the fields.
            RegisterAdminRoutes(spotifyWebApi, spotifyPlaylistManager);
            SetupTrackListingRoutes();

            // Returns the dates for which historic tracklists are available, exactly as the
            // manager supplies them.
            Get["GetSpotifyTracklistDates", "/spotifyPlaylist/tracklisthistory/dates", true] =
                async (x, ct) =>
                {
                    // Every handler follows this pattern. Any exception is logged and the int 500
                    // is returned, which Nancy turns into a response with that status code.
                    try
                    {
                        var len = await _historicTrackListManager.GetHistoricDateListAsync();
                        return Response.AsJson(len);
                    }
                    catch (Exception e)
                    {
                        ErrorHandlerHelper.LogErrorMessage(e);
                        return 500;
                    }
                };

            // The {date} segment is captured from the path and read as x.date. The playlist comes
            // from the query string, and paging falls back to page 1 with 50 items when those
            // query values are null.
            Get["GetSpotifyTracklistHistory", "/spotifyPlaylist/tracklisthistory/{date}/", true] =
                async (x, ct) =>
                {
                    try
                    {
                        // The check runs before any data is read. Because it sits inside the try,
                        // anything it throws goes through the same logging path as other errors.
                        this.RequiresOAuth();

                        var predicate = new HistoricPlaylistTracklistSearch
                        {
                            Date = x.date,
                            PlaylistId = Request.Query.playlistId,
                            Page = Request.Query.page ?? 1,
                            PageSize = Request.Query.pageSize ?? 50
                        };

                        // The manager returns raw tracklist items, which are mapped to
                        // TracklistViewModel instances before they are serialized.
                        var tracklistItems = await _historicTrackListManager.GetHistoricTracklistAsync(predicate);

                        var viewModels = await BuildViewModelAsync(tracklistItems, predicate.Region);

                        return Response.AsJson(viewModels);
                    }
                    catch (Exception e)
                    {
                        ErrorHandlerHelper.LogErrorMessage(e);
                        return 500;
                    }
                };
            // Looks up the tracks that earlier appeared on a playlist's tracklist, identified by
            // the TrackListId and PlaylistId query values.
            Get["GetSpotifyPlaylistPreviousTracks", "/spotifyPlaylist/tracklisthistory/previousTracks/", true] =
                async (x, ct) =>
                {
                    try
                    {
                        var predicate = new HistoricPlaylistTracklistSearch
                        {
                            TrackList = Request.Query.TrackListId,
                            PlaylistId = Request.Query.PlaylistId,
                            Page = Request.Query.page ?? 1,
                            PageSize = Request.Query.pageSize ?? 50
                        };

                        var previousTracks =
                            await _historicTrackListManager.GetPlaylistsPreviousTracksAsync(predicate);

                        // Looks up album UPCs and ISRCs and sets a flag on each item's Track in
                        // place. The same page object is reassigned, so the JSON carries the flags
                        // together with the paging data.
                        previousTracks = await SetIsSonyAsync(previousTracks, predicate.Region);

                        return Response.AsJson(previousTracks);
                    }
                    catch (Exception e)
                    {
                        ErrorHandlerHelper.LogErrorMessage(e);
                        return 500;
                    }
                };

            // Finds the playlists that have held a given track, narrowed by the Region and Status
            // query values and paged in the same way as the other routes.
            Get["GetSpotifyPlaylistsWithHistoryForTrack", "/spotifyPlaylist/tracklisthistory/track/", true] =
                async (x, ct) =>
                {
                    try
                    {
                        this.RequiresOAuth();

                        var predicate = new HistoricPlaylistTracklistSearch
                        {
                            TrackId = Request.Query.trackId,
                            Region = Request.Query.Region,
                            Page = Request.Query.Page ?? 1,
                            PageSize = Request.Query.PageSize ?? 50,
                            Status = Request.Query.Status
                        };

                        var tracklistItems = await _historicTrackListManager.GetHistoricPlaylistsForTrackAsync(predicate);
                        return Response.AsJson(tracklistItems);
                    }
                    catch (Exception e)
                    {
                        ErrorHandlerHelper.LogErrorMessage(e);
                        return 500;
                    }
                };



            // Follows the same flow as the dated history route, but reads the date from the query
            // string instead of the path.
            Get["GetSpotifyTracklist", "/spotifyPlaylist/tracklist/", true] =
                async (x, ct) =>
                {
                    try
                    {
                        this.RequiresOAuth();

                        var predicate = new HistoricPlaylistTracklistSearch
                        {
                            Date = Request.Query.Date,
                            PlaylistId = Request.Query.playlistId,
                            Page = Request.Query.page ?? 1,
                            PageSize = Request.Query.pageSize ?? 50
                        };

                        var tracklistItems = await _historicTrackListManager.GetHistoricTracklistAsync(predicate);
                        var viewModels = await BuildViewModelAsync(tracklistItems, predicate.Region);

                        return Response.AsJson(viewModels);
                    }
                    catch (Exception e)
                    {
                        ErrorHandlerHelper.LogErrorMessage(e);
                        return 500;
                    }
                };
            // Summarizes, for each requested track ID, how many current playlists hold the track
            // and their follower totals, counted both by ISRC and by track ID and split by Buzz
            // category.
            Get["GetPlaylistedTracklistSummary", "/spotifyPlaylist/tracklistSummary", true] =
                async (x, ct) =>
                {
                    try
                    {
                        var predicate = new TrackPlaylistSummarySearch
                        {
                            ExcludePlaylistOwner = Request.Query.ExcludePlaylistOwner,
                            TrackIds = Request.Query.TrackIds,
                            IncludeAllPlaylists = Request.Query.includeAllPlaylists,
                            Date = Request.Query.Date,
                            PlaylistOwnerCategoryId = Request.Query.PlaylistOwnerCategoryId,
                            Page = Request.Query.page ?? 1,
                            PageSize = Request.Query.pageSize ?? 50
                        };

                        //Get Buzz Categeories
                        var buzzCategoriesTask = _buzzAccountManager.GetCategoriesAsync();
                        //Current Isrc Count
                        var trackIdSummaryIsrcTask = _spotifyPlaylistManager.GetTracksCountByIsrcAsync(predicate);
                        //Current TrackId Count by id
                        var trackIdSummaryTask = _spotifyPlaylistManager.GetTracksCountByTrackIdAsync(predicate);
                        //Mapping track Isrc
                        var mappingTrackIdsTask = _spotifyPlaylistManager.GetMappingTrackIsrcAsync(predicate.TrackIds);


                        // The four lookups were started without awaiting, so they run at the same
                        // time. WhenAll waits for all of them and throws if any failed, so the
                        // .Result reads below never block and never see a faulted task.
                        await Task.WhenAll(buzzCategoriesTask, trackIdSummaryIsrcTask, trackIdSummaryTask, mappingTrackIdsTask);

                        // The track IDs come first because they set the number and order of the
                        // returned entries.
                        var trackPlaylistSummaryViewModels = BuildTrackPlaylistSummaryViewModels(
                            predicate.TrackIds, mappingTrackIdsTask.Result, trackIdSummaryIsrcTask.Result, trackIdSummaryTask.Result, buzzCategoriesTask.Result);

                        return Response.AsJson(trackPlaylistSummaryViewModels);

                    }
                    catch (Exception e)
                    {
                        ErrorHandlerHelper.LogErrorMessage(e);
                        return 500;
                    }
                };
            // Starts the same current-state lookups as the summary route together with a historic
            // summary lookup, and joins all of them before building the response.
            Get["GetPlaylistedTracklistHistorySummary", "/spotifyPlaylist/tracklistHistorySummary", true] =
                async (x, ct) =>
                {
                    try
                    {
                        var predicate = new TrackPlaylistSummarySearch
                        {
                            TrackIds = Request.Query.TrackIds,
                            Date = Request.Query.Date,
                            Page = Request.Query.page ?? 1,
                            PageSize = Request.Query.pageSize ?? 50
                        };

                        //Get Buzz Categeories
                        var buzzCategoriesTask = _buzzAccountManager.GetCategoriesAsync();
                        //Current Isrc Count
                        var currentIsrcCountTask = _spotifyPlaylistManager.GetTracksCountByIsrcAsync(predicate);
                        //Current TrackId Count by id
                        var currentTrackIdCountTask = _spotifyPlaylistManager.GetTracksCountByTrackIdAsync(predicate);
                        //Historic Track List playlist count and subscriber count
                        var historicIsrcSummaryTask = _historicTrackListManager.GetHistoricTrackPlaylistSummaryAsync(predicate);
                        //Mapping track Isrc
                        var mappingTrackIdsTask = _spotifyPlaylistManager.GetMappingTrackIsrcAsync(predicate.TrackIds);

                        // Get, playlist count and subscriber of historic playlists which exist on current playlists
                        await Task.WhenAll(buzzCategoriesTask, currentIsrcCountTask, currentTrackIdCountTask, historicIsrcSummaryTask, mappingTrackIdsTask);

                        // The response is built from the mapping and current-count results with
                        // the same builder as the current summary route.
                        var trackPlaylistSummaryViewModels = BuildTrackPlaylistSummaryViewModels(
                            predicate.TrackIds, mappingTrackIdsTask.Result, currentIsrcCountTask.Result, currentTrackIdCountTask.Result, buzzCategoriesTask.Result);

                        return Response.AsJson(trackPlaylistSummaryViewModels);

                    }
                    catch (Exception e)
                    {
                        ErrorHandlerHelper.LogErrorMessage(e);
                        return 500;
                    }
                };

            // Answers from historic data alone. No ISRC mapping or current counts are fetched.
            Get["GetPlaylistedTracklistHistoryOnlySummary", "/spotifyPlaylist/tracklistHistoryOnlySummary", true] =
               async (x, ct) =>
               {
                   try
                   {
                       var predicate = new TrackPlaylistSummarySearch
                       {
                           TrackIds = Request.Query.TrackIds,
                           Date = Request.Query.Date,
                           Page = Request.Query.page ?? 1,
                           PageSize = Request.Query.pageSize ?? 50
                       };

                       //Get Buzz Categeories
                       var buzzCategoriesTask = _buzzAccountManager.GetCategoriesAsync();

                       var historicIsrcSummaryTask = _historicTrackListManager.GetHistoricTrackPlaylistSummaryAsync(predicate);

                       await Task.WhenAll(buzzCategoriesTask, historicIsrcSummaryTask);

                       // The historic rows are grouped by their Identifier, so the response has
                       // one entry for each identifier present in the history, not one for each
                       // requested track ID.
                       var historyOnlySummaryViewModels = BuildHistoryOnlySummaryViewModels(historicIsrcSummaryTask.Result, buzzCategoriesTask.Result);

                       return Response.AsJson(historyOnlySummaryViewModels);

                   }
                   catch (Exception e)
                   {
                       ErrorHandlerHelper.LogErrorMessage(e);
                       return 500;
                   }
               };

            // Reports how each requested track's playlist placements changed within each Buzz
            // category, using the start and end values of the change rows. The requested Date is
            // stamped on the start block. This route reads no paging values.
            Get["GetPlaylistedTracklistHistoryChange", "/spotifyPlaylist/tracklistHistoryChange", true] =
               async (x, ct) =>
               {
                   try
                   {
                       var predicate = new TrackPlaylistSummarySearch
                       {
                           TrackIds = Request.Query.TrackIds,
                           Date = Request.Query.Date,
                           PlaylistOwnerCategoryId = Request.Query.PlaylistOwnerCategoryId
                       };

                       //Get Buzz Categeories
                       var buzzCategoriesTask = _buzzAccountManager.GetCategoriesAsync();

                       //Mapping track Isrc
                       var mappingTrackIdsTask = _spotifyPlaylistManager.GetMappingTrackIsrcAsync(predicate.TrackIds);

                       // The result carries both the per-category change rows and a per-ISRC
                       // dictionary of total added counts, and the builder below reads both.
                       var historicTrackChangesTask = _historicTrackListManager.GetHistoricTrackChangesAsync(predicate);

                       await Task.WhenAll(historicTrackChangesTask, mappingTrackIdsTask, buzzCategoriesTask);

                       var trackPlaylistChangeViewModel = BuildTrackPlaylistChangeViewModels(
                            predicate.TrackIds, 
                            mappingTrackIdsTask.Result, 
                            predicate.Date,
                            historicTrackChangesTask.Result.CurrentTrackChanges, 
                            buzzCategoriesTask.Result, 
                            historicTrackChangesTask.Result.TotalPlaylistCountChange);

                       return Response.AsJson(trackPlaylistChangeViewModel);

                   }
                   catch (Exception e)
                   {
                       ErrorHandlerHelper.LogErrorMessage(e);
                       return 500;
                   }
               };

            // Compares track positions between EvalDate and CompareDate for the given playlist and
            // track. The manager's result is serialized as it is.
            Get["PlaylistTrackPositionChange", "/spotifyPlaylist/trackPositionChange", true] =
                async (x, ct) =>
                {
                    try
                    {
                        var predicate = new HistoricPlaylistTracklistSearch
                        {
                            EvalDate = Request.Query.EvalDate, //Now
                            CompareDate = Request.Query.CompareDate,
                            PlaylistId = Request.Query.PlaylistId,
                            TrackId = Request.Query.TrackId,
                            Page = Request.Query.page ?? 1,
                            PageSize = Request.Query.pageSize ?? 50
                        };

                        var result = await _historicTrackListManager.TrackPositionChangesAsync(predicate);

                        return Response.AsJson(result);
                    }
                    catch (Exception e)
                    {
                        ErrorHandlerHelper.LogErrorMessage(e);
                        return 500;
                    }
                };

            // Returns how the given tracks are distributed across the given playlists. Both ID
            // lists come from the query string, and the result is passed through unchanged.
            Get["GetPlaylistsTracklistDistribution", "/spotifyPlaylist/tracklistDistribution", true] =
               async (x, ct) =>
               {
                   try
                   {
                       var predicate = new HistoricPlaylistTracklistSearch
                       {
                          PlaylistIds = Request.Query.PlaylistIds,
                          TrackIds = Request.Query.TrackIds,
                          Page = Request.Query.page ?? 1,
                          PageSize = Request.Query.pageSize ?? 50
                       };

                       var result = await _historicTrackListManager.GetTracklistDistributionByPlaylistIdsAsync(predicate);

                       return Response.AsJson(result);
                   }
                   catch (Exception e)
                   {
                       ErrorHandlerHelper.LogErrorMessage(e);
                       return 500;
                   }
               };
        }

        /// <summary>
        /// Sets the flag on every item of the page in place and returns the same page object. An
        /// empty page skips both lookups. Blank album UPCs and null ISRCs are dropped and
        /// duplicates removed, so each value is sent only once. For example, three tracks from one
        /// album produce a single UPC in the album query. The two lookup results are then combined
        /// for each track by DetermineIsSony.
        /// </summary>
        async Task<PaginatedContent<HistoricTracklistPreviousTrack>> SetIsSonyAsync(PaginatedContent<HistoricTracklistPreviousTrack> previousTracks, string region)
        {
            if (previousTracks.Items.Any())
            {
                var tracks = previousTracks.Items.Select(t => t.Track).ToList();

                var albumUpcs = tracks.Select(a => a.AlbumUpc).Where(u => !string.IsNullOrWhiteSpace(u)).Distinct().ToList();
                // Keyed by album UPC. DetermineIsSony compares each value against one
                // SpotifyAnalyticsAccount member.
                var sonyUpcs =
                    await _sonyMusicManager.GetSonyAlbumAsync(albumUpcs, MusicService.Spotify, region);

                var isrcs = tracks.Select(t => t.ISRC).FilterNull().Distinct().ToList();
                // Keyed by ISRC. An entry here takes precedence over whatever the album lookup
                // gives.
                var overrideIsSonyIsrcs = await _sonyMusicManager.GetIsSonyOverrideByIsrcAsync(isrcs, region);

                foreach (var track in previousTracks.Items)
                {
                    track.Track.IsSony = DetermineIsSony(track.Track, sonyUpcs, overrideIsSonyIsrcs);
                }
            }

            return previousTracks;
        }

        /// <summary>
        /// An ISRC override wins whenever one is present, whether it is true or false. Only without
        /// an override does the album UPC decide. Example: an ISRC overridden to false yields false
        /// even if its album UPC maps to the tested account member, and a track with no override
        /// and a null AlbumUpc yields false.
        /// </summary>
        bool DetermineIsSony(TracklistItem track, Dictionary<string, SpotifyAnalyticsAccount> sonyUpcs,
            Dictionary<string, bool> overrideIsSonyIsrcs)
        {
            if (!string.IsNullOrWhiteSpace(track.ISRC) && overrideIsSonyIsrcs.ContainsKey(track.ISRC))
                return overrideIsSonyIsrcs[track.ISRC];

            // AlbumUpc is checked for null before the lookup, so a null key is never passed to the
            // dictionary helper.
            return track.AlbumUpc != null && sonyUpcs.GetValueOrNull(track.AlbumUpc) == SpotifyAnalyticsAccount.Sony;
        }

        public partial class TrackPlaylistSummaryViewModel
        {
            public string TrackId { get; set; }
            public string Isrc { get; set; }

            /// <summary>
            /// All four breakdown lists start empty. Properties that a builder does not assign,
            /// such as the ISRC lists in BuildHistoryOnlySummaryViewModels, then serialize as empty
            /// arrays instead of null.
            /// </summary>
            public TrackPlaylistSummaryViewModel()
            {
                PlaylistCountByIsrc = new List<TrackPlaylistOwnerCountViewModel>();
                PlaylistCountByTrackId = new List<TrackPlaylistOwnerCountViewModel>();
                PlaylistSubscribersByIsrc = new List<TrackPlaylistOwnerSubscribersViewModel>();
                PlaylistSubscribersByTrackId = new List<TrackPlaylistOwnerSubscribersViewModel>();
            }
        }

        /// <summary>
        /// Produces exactly one view model per requested track ID, in request order, even when no
        /// rows match. Each ID is mapped to its ISRC, and then the ISRC-keyed rows and the
        /// track-ID-keyed rows are filtered separately. Each row holds one Buzz category's playlist
        /// count and followers. Example: t1 maps to I1, and the I1 rows are category 3 with 2
        /// playlists and 100 followers and category 5 with 1 playlist and 40 followers. That gives
        /// TotalPlaylistCountByIsrc 3, TotalPlaylistSubscribersByIsrc 140 and two per-category
        /// entries.
        /// </summary>
        IEnumerable<TrackPlaylistSummaryViewModel> BuildTrackPlaylistSummaryViewModels(IEnumerable<string> trackIds, 
            Dictionary<string, string> isrcsMapping,
            IEnumerable<TrackPlaylistSummary> trackIdSummaryIsrc,
            IEnumerable<TrackPlaylistSummary> trackIdSummary,
            IEnumerable<BuzzCategory> buzzCategories)
        {
            var trackPlaylistSummaryViewModels = new List<TrackPlaylistSummaryViewModel>();

            // Both summary sequences are scanned in full for every track ID, so the cost grows
            // with the number of track IDs times the number of rows.
            foreach (var trackId in trackIds)
            {
                var isrc = isrcsMapping.GetValueOrDefault(trackId);

                // ToArray fixes each filtered set once, because it is read by two sums and two
                // builders below.
                var trackCurrentIsrcSummary = trackIdSummaryIsrc.Where(p => p.Identifier == isrc).ToArray();
                var trackCurrentTrackIdSummary = trackIdSummary.Where(p => p.Identifier == trackId).ToArray();

                trackPlaylistSummaryViewModels.Add(new TrackPlaylistSummaryViewModel
                {
                    TrackId = trackId,
                    Isrc = isrc,
                    TotalPlaylistCountByIsrc = trackCurrentIsrcSummary.Sum(p => p.PlaylistCount),
                    TotalPlaylistCountByTrackId = trackCurrentTrackIdSummary.Sum(p => p.PlaylistCount),

                    PlaylistCountByIsrc = BuildPlaylistCountViewModelAsync(trackCurrentIsrcSummary, buzzCategories),
                    PlaylistCountByTrackId =
                        BuildPlaylistCountViewModelAsync(trackCurrentTrackIdSummary, buzzCategories),

                    TotalPlaylistSubscribersByIsrc = trackCurrentIsrcSummary.Sum(p => p.Followers),
                    TotalPlaylistSubscribersByTrackId = trackCurrentTrackIdSummary.Sum(p => p.Followers),

                    PlaylistSubscribersByIsrc = BuildPlaylistSubscriberViewModelAsync(trackCurrentIsrcSummary, buzzCategories),
                    PlaylistSubscribersByTrackId =
                        BuildPlaylistSubscriberViewModelAsync(trackCurrentTrackIdSummary, buzzCategories)

                });
            }

            return trackPlaylistSummaryViewModels;
        }

        /// <summary>
        /// Produces one view model per distinct Identifier and stores the identifier in TrackId.
        /// The ISRC-side fields are not assigned. Example: three rows for identifier A with
        /// playlist counts 1, 2 and 4 give TotalPlaylistCountByTrackId 7 and three per-category
        /// entries.
        /// </summary>
        IEnumerable<TrackPlaylistSummaryViewModel> BuildHistoryOnlySummaryViewModels(IEnumerable<TrackPlaylistSummary> historicSummary,
            IEnumerable<BuzzCategory> buzzCategories)
        {
            return historicSummary.GroupBy(p => p.Identifier).Select(g => new TrackPlaylistSummaryViewModel
            {
                TrackId = g.Key,
                TotalPlaylistCountByTrackId = g.Sum(p => p.PlaylistCount),
                PlaylistCountByTrackId = BuildPlaylistCountViewModelAsync(g, buzzCategories),
                TotalPlaylistSubscribersByTrackId = g.Sum(p => p.Followers),
                PlaylistSubscribersByTrackId = BuildPlaylistSubscriberViewModelAsync(g, buzzCategories)
            }).ToList();
        }

        /// <summary>
        /// Produces one view model per requested track ID, in request order. Change rows are
        /// matched by the mapped ISRC, so two track IDs that map to the same ISRC get identical
        /// change data. TotalAdded is read from the per-ISRC dictionary, while TotalRemoved is
        /// summed over the matched rows.
        /// </summary>
        IEnumerable<TrackPlaylistChangeViewModel> BuildTrackPlaylistChangeViewModels(
            IEnumerable<string> trackIds,
            Dictionary<string, string> isrcsMapping,
            DateTime startDate,
            IEnumerable<HistoricTrackChange> historicTrackChanges,
            IEnumerable<BuzzCategory> buzzCategories,
            Dictionary<string, int> totalPlaylistTrackChange)
        {
            var trackPlaylistChangeViewModels = new List<TrackPlaylistChangeViewModel>();

            // ToDictionary throws ArgumentException if two categories share an ID, and the handler
            // then turns that into a 500.
            var buzzCategoriesDic = buzzCategories.ToDictionary(k => k.ID, v => v.Name);

            foreach (var trackId in trackIds)
            {
                var isrc = isrcsMapping.GetValueOrDefault(trackId);
                // Materialized once, because the rows are enumerated many times below, including
                // by the Select projections that stay lazy until serialization.
                var trackHistoricChange = historicTrackChanges.Where(p => p.ISRC == isrc).ToArray();

                // A track whose ISRC has no entry in the dictionary gets the default int, 0.
                var totalAdded = totalPlaylistTrackChange.GetValueOrDefault(isrc);

                trackPlaylistChangeViewModels.Add(new TrackPlaylistChangeViewModel
                {
                    TrackId = trackId,
                    Isrc = isrc,
                    TotalAdded = totalAdded,
                    TotalRemoved = trackHistoricChange.Sum(p => p.Removed),
                    PlaylistChangesByIsrc = trackHistoricChange.Select(p => new TrackPlaylistOwnerAddedRemovedViewModel
                    {
                        Added = p.Added,
                        Removed = p.Removed,
                        Owner = new BuzzCategoryViewModel
                        {
                              CategoryId = p.BuzzCategoryId, 
                              CategoryName = GetBuzzCategoryName(buzzCategoriesDic, p)
                        }
                    }).ToArray(),

                    StartDate = new TrackPlaylistChangeDateViewModel
                    {
                        Date =startDate,
                        PlaylistCountByIsrc = trackHistoricChange.Select(p => new TrackPlaylistOwnerCountViewModel
                        {
                            Owner = new BuzzCategoryViewModel
                            {
                                CategoryId = p.BuzzCategoryId, CategoryName = GetBuzzCategoryName(buzzCategoriesDic, p)
                            },
                            PlaylistCount = p.PlaylistCountStart
                        }),
                        PlaylistSubscribersByIsrc = trackHistoricChange.Select(p => new TrackPlaylistOwnerSubscribersViewModel
                        {
                            Owner = new BuzzCategoryViewModel
                            {
                                CategoryId = p.BuzzCategoryId, CategoryName = GetBuzzCategoryName(buzzCategoriesDic, p)
                            },
                            Subscribers = p.FollowersStart
                        }),

                        TotalPlaylistCountByIsrc = trackHistoricChange.Sum(p => p.PlaylistCountStart),
                        TotalPlaylistSubscribersByIsrc = trackHistoricChange.Sum(p => p.FollowersStart),
                    },
                    EndDate = new TrackPlaylistChangeDateViewModel
                    {
                        PlaylistCountByIsrc = trackHistoricChange.Select(p => new TrackPlaylistOwnerCountViewModel
                        {
                            Owner = new BuzzCategoryViewModel
                            {
                                CategoryId = p.BuzzCategoryId, CategoryName = GetBuzzCategoryName(buzzCategoriesDic, p)
                            },
                            PlaylistCount = p.PlaylistCountEnd
                        }),
                        PlaylistSubscribersByIsrc = trackHistoricChange.Select(p => new TrackPlaylistOwnerSubscribersViewModel
                        {
                            Owner = new BuzzCategoryViewModel
                            {
                                CategoryId = p.BuzzCategoryId, CategoryName = GetBuzzCategoryName(buzzCategoriesDic, p)
                            },
                            Subscribers = p.FollowersEnd
                        }),

                        TotalPlaylistCountByIsrc = trackHistoricChange.Sum(p => p.PlaylistCountEnd),
                        TotalPlaylistSubscribersByIsrc = trackHistoricChange.Sum(p => p.FollowersEnd)
                    }
                   
                });
            }
           
            return trackPlaylistChangeViewModels;
        }

        /// <summary>
        /// Returns null for a row without a category. Otherwise it looks up the name, and an ID
        /// missing from the dictionary also gives the default, null.
        /// </summary>
        static string GetBuzzCategoryName(Dictionary<int, string> buzzCategoriesDic, HistoricTrackChange p)
        {
            return p.BuzzCategoryId == null ? null : buzzCategoriesDic.GetValueOrDefault(p.BuzzCategoryId.Value);
        }

        /// <summary>
        /// Projects each summary row to a per-category playlist count that includes the category's
        /// name. The name is found by a linear search over the categories for each row, and an
        /// unmatched ID leaves the name null. ToArray fixes the result, so enumerating it during
        /// serialization does not repeat those searches.
        /// </summary>
        IEnumerable<TrackPlaylistOwnerCountViewModel> BuildPlaylistCountViewModelAsync(IEnumerable<TrackPlaylistSummary> currentIsrcSummary, 
            IEnumerable<BuzzCategory> buzzCategories)
        {
           return  currentIsrcSummary.Select(p => new TrackPlaylistOwnerCountViewModel
            {
                PlaylistCount = p.PlaylistCount,
                Owner = new BuzzCategoryViewModel
                {
                    CategoryId = p.BuzzCategoryId, CategoryName = buzzCategories.FirstOrDefault(c => c.ID == p.BuzzCategoryId)?.Name
                }
            }).ToArray();
        }

        /// <summary>
        /// Works like the count builder but carries each row's Followers as Subscribers. It also
        /// materializes with ToArray for the same reason.
        /// </summary>
        IEnumerable<TrackPlaylistOwnerSubscribersViewModel> BuildPlaylistSubscriberViewModelAsync(IEnumerable<TrackPlaylistSummary> currentIsrcSummary,
            IEnumerable<BuzzCategory> buzzCategories)
        {
          return  currentIsrcSummary.Select(p => new TrackPlaylistOwnerSubscribersViewModel
            {
                Subscribers = p.Followers,
                Owner = new BuzzCategoryViewModel
                {
                    CategoryId = p.BuzzCategoryId, CategoryName = buzzCategories.FirstOrDefault(c => c.ID == p.BuzzCategoryId)?.Name
                }
              
            }).ToArray();
        }

        /// <summary>
        /// Maps every item with AutoMapper inside Task.Run, so the mapping runs on a thread-pool
        /// thread while the handler awaits it. A new mapper is built from MapperConfigFactory on
        /// every call. ConfigureAwait(false) lets the continuation resume without the captured
        /// synchronization context.
        /// </summary>
        private async Task<List<TracklistViewModel>> BuildViewModelAsync(IEnumerable<TracklistItem> trackList, string region)
        {
            return await Task.Run(() =>
            {
                var mapper = MapperConfigFactory.CreateMapperConfiguration().CreateMapper();
                return trackList.Select(trackListItem => mapper.Map<TracklistViewModel>(trackListItem)).ToList();
            }).ConfigureAwait(false);
        }
    }
}
