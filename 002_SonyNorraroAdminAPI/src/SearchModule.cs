/*
 * Exposes Nancy HTTP routes for searching users and playlists and for reading and recording
 * per-user search history. Each route handler validates its input, reads optional paging values
 * from the query string and returns BadRequest before any backend call when a required value is
 * blank. The handlers then delegate to the injected AdminSearchManager. The private builders map
 * raw search results and users into response view models. The two history route pairs differ only
 * in the source string "Spotify" or "AppleMusic", which is passed down to the manager unchanged.
 */
namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Nancy;
    using Nancy.ModelBinding;
    using Sony.Norraro.AdminAPI.Utility;
    using Sony.Norraro.AdminSearch;
    using Sony.Norraro.AdminSearch.Models;
    using Sony.Norraro.Buzz;
    using Sony.Norraro.Contracts.Definitions;
    using Sony.Norraro.Contracts.Entities;
    using Sony.Norraro.Contracts.Entities.Buzz;
    using Sony.Norraro.Utility;

    public class SearchModule : BaseModule
    {
        /// <summary>
        /// Shared by every route handler and helper for all backend search and history calls; it is
        /// set once in the constructor.
        /// </summary>
        private readonly AdminSearchManager adminSearchManager;

        public SearchModule(
            Sony.Norraro.Applications.ApplicationInstanceManager applicationInstanceManager,
            AdminSearchManager adminSearchManager)
            : base(applicationInstanceManager)
        {
            this.adminSearchManager = adminSearchManager;

            // The search text comes from the query key "search", not from the route, so a missing
            // or whitespace-only value yields 400 rather than 404.
            this.Get["GetSearchResults", "/spotifySearch/", true] = async (parameters, cx) =>
                {
                    var search = (string)this.Request.Query.search;
                    if (string.IsNullOrWhiteSpace(search))
                    {
                        return HttpStatusCode.BadRequest;
                    }

                    // ToIntOrFallback is given 10 as its fallback for the "limit" value, and the
                    // same count is passed to both searches.
                    var count = ((string)this.Request.Query.limit).ToIntOrFallback(10);

                    // Both tasks are started before either is awaited, so the user search and the
                    // playlist search can run at the same time. The total wait is then close to
                    // the slower of the two rather than their sum.
                    var buzzUsersTask = adminSearchManager.SearchBuzzUsersAsync(search, MusicService.Spotify, count);
                    var playlistTask = adminSearchManager.SearchSpotifyPlaylistAsync(search, count);

                    var buzzUsers = await buzzUsersTask;
                    var playlistSearchResults = await playlistTask;

                    var viewModel = this.BuildSearchResultViewModel(playlistSearchResults, buzzUsers);

                    return this.Response.AsJson(viewModel, HttpStatusCode.OK);
                };

            this.Get["GetSearchHistory", "/spotifySearchHistory/{userId}", true] = async (parameters, cx) =>
                {
                    var userId = (string)parameters.userId;
                    if (string.IsNullOrWhiteSpace(userId))
                    {
                        return HttpStatusCode.BadRequest;
                    }

                    // The history routes take 25 as the limit fallback and 0 as the offset
                    // fallback; these values reach the manager without range checks here.
                    var limit = ((string)this.Request.Query.limit).ToIntOrFallback(25);
                    var offset = ((string)this.Request.Query.offset).ToIntOrFallback(0);

                    var paginatedViewModels = await this.GetSearchHistoryAsync(userId, limit, offset, "Spotify");
                    return this.Response.AsJson(paginatedViewModels, HttpStatusCode.OK);
                };

            this.Get["GetSearchHistory", "/appleMusicSearchHistory/{userId}", true] = async (parameters, cx) =>
                {
                    var userId = (string)parameters.userId;
                    if (string.IsNullOrWhiteSpace(userId))
                    {
                        return HttpStatusCode.BadRequest;
                    }

                    var limit = ((string)this.Request.Query.limit).ToIntOrFallback(25);
                    var offset = ((string)this.Request.Query.offset).ToIntOrFallback(0);

                    var paginatedViewModels = await this.GetSearchHistoryAsync(userId, limit, offset, "AppleMusic");
                    return this.Response.AsJson(paginatedViewModels, HttpStatusCode.OK);
                };

            this.Post["AddSearchHistory", "/spotifySearchHistory/{userId}", true] = async (parameters, cx) =>
                {
                    var userId = (string)parameters.userId;
                    if (string.IsNullOrWhiteSpace(userId))
                    {
                        return HttpStatusCode.BadRequest;
                    }

                    // A body that binds to null is caught by the null-conditional check below, so
                    // both a missing model and a blank Uri return 400.
                    var historyItem = this.Bind<SearchHistoryItemCreateModel>();
                    if (string.IsNullOrWhiteSpace(historyItem?.Uri))
                        return HttpStatusCode.BadRequest;

                    await this.AddSearchHistoryAsync(historyItem, userId, "Spotify");
                    // Accepted (202) is returned only after the store call has been awaited, so a
                    // failure in that call surfaces as an error instead of this status.
                    return HttpStatusCode.Accepted;
                };

            this.Post["AddSearchHistory", "/appleMusicSearchHistory/{userId}", true] = async (parameters, cx) =>
                {
                    var userId = (string)parameters.userId;
                    if (string.IsNullOrWhiteSpace(userId))
                    {
                        return HttpStatusCode.BadRequest;
                    }

                    var historyItem = this.Bind<SearchHistoryItemCreateModel>();
                    if (string.IsNullOrWhiteSpace(historyItem?.Uri))
                        return HttpStatusCode.BadRequest;

                    await this.AddSearchHistoryAsync(historyItem, userId, "AppleMusic");
                    return HttpStatusCode.Accepted;
                };
        }

        /// <summary>
        /// The Uri is parsed into a SpotifyLink to derive the item type, and the Uri and search
        /// term are then stored for the given user and source.
        /// </summary>
        internal async Task AddSearchHistoryAsync(SearchHistoryItemCreateModel historyItem, string userId, string source)
        {
            //The source will be Spotify or AppleMusic
            var link = new SpotifyLink(historyItem.Uri);
            var itemType = GetItemType(link);
            await this.adminSearchManager.AddSearchHistoryItemAsync(userId, source, historyItem.Uri, itemType, historyItem.SearchTerm);
        }

        private static SearchHistoryItemType GetItemType(Sony.Norraro.Contracts.Entities.SpotifyLink link)
        {
            // The type starts as None and stays None when no predicate matches. The checks run in
            // a fixed order (album, artist, playlist, track), so if several matched, the first one
            // wins.
            var type = SearchHistoryItemType.None;
            if (link.IsAlbum())
                type = SearchHistoryItemType.Album;
            else if (link.IsArtist())
                type = SearchHistoryItemType.Artist;
            else if (link.IsPlaylist())
                type = SearchHistoryItemType.Playlist;
            else if (link.IsTrack())
                type = SearchHistoryItemType.Track;
            return type;
        }

        internal async Task<PaginatedContent<SearchHistoryItemViewModel>> GetSearchHistoryAsync(string userId, int limit, int offset, string source)
        {
            //The source will be Spotify or AppleMusic
            var searchHistory = await this.adminSearchManager.GetSearchHistoryItemsAsync(userId, source, limit, offset);
            // The stored result type, URI and timestamp become ItemType, Uri and LatestTimestamp;
            // the list is materialized so the response does not re-run the projection.
            var viewModels = searchHistory.Items.Select(h => new SearchHistoryItemViewModel()
            {
                ItemType = h.SearchResultType,
                Uri = h.SearchResultUri,
                LatestTimestamp = h.Timestamp
            }).ToList();
            var paginatedViewModels = new PaginatedContent<SearchHistoryItemViewModel>()
            {
                Items = viewModels,
                Pagination = searchHistory.Pagination,
            };
            return paginatedViewModels;
        }

        private SearchResultViewModel BuildSearchResultViewModel(
            List<SpotifyPlaylistIndexItem> playlistSearchResults,
            List<BuzzUser> buzzUsers)
        {
            // The two lists are mapped independently; an empty search result yields an empty list
            // in the response.
            return new SearchResultViewModel()
            {
                Playlists = playlistSearchResults.Select(BuildPlaylist).ToList(),
                Users = buzzUsers.Select(BuildUser).ToList(),
            };
        }

        private SearchUserViewModel BuildUser(BuzzUser buzzUser)
        {
            return new SearchUserViewModel()
            {
                Name = string.IsNullOrWhiteSpace(buzzUser.DisplayName) ? buzzUser.Username : buzzUser.DisplayName,
                CountryCode = buzzUser.CountryCode,
                Subscribers = buzzUser.Subscribers,
                Uri = SpotifyLink.ParseUserLink(buzzUser.Username).Uri,
                ImageUrl = ImageUrlUtility.GetAbsoluteImageUrl(buzzUser.Image)
            };
        }

        private SpotifySearchPlaylistViewModel BuildPlaylist(SpotifyPlaylistIndexItem playlist)
        {
            return new SpotifySearchPlaylistViewModel()
            {
                Name = playlist.Name,
                Uri = playlist.PlaylistUri,
                CountryCode = playlist.CountryCode,
                Subscribers = playlist.Followers,
                Image = ImageUrlUtility.GetAbsoluteImageUrl(playlist.Image),
                AccountName = playlist.UserDisplayName ?? playlist.User
            };
        }

    }
}
