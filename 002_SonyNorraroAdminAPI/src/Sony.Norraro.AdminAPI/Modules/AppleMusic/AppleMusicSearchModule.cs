/*
 * Serves the Apple Music admin search, a GET route that queries two sources with one term and
 * merges the results into a single JSON response. The handler validates the term, starts a user
 * search and a playlist search through AdminSearchManager, and waits for both. It then maps each
 * index playlist and each user into small view models declared in this file. The search manager
 * reaches the handler only through the constructor closure, not through a field.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Sony.Norraro.AdminSearch;
using Sony.Norraro.AdminSearch.Models;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Utility;
using Sony.Norraro.AdminAPI.Utility;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
    public class AppleMusicSearchModule : BaseModule
    {
        /// <summary>
        /// The route is registered in the constructor, so the lambda captures adminSearchManager
        /// for every request.
        /// </summary>
        public AppleMusicSearchModule(ApplicationInstanceManager applicationInstanceManager, AdminSearchManager adminSearchManager) : base(applicationInstanceManager, null)
        {
            // The name must match the Describe key in AppleMusicSearchMetadataModule. The third
            // argument marks the route as async, which is why the handler takes a cancellation
            // token and can await.
            Get["GetAppleMusicSearchResults", "/appleMusic/search/", true] = async (parameters, cx) =>
            {
                string searchTerm = (string)Request.Query.search;

                // An empty, missing or whitespace-only term is rejected with 400 before any search
                // runs.
                if (string.IsNullOrWhiteSpace(searchTerm))
                {
                    return HttpStatusCode.BadRequest;
                }

                // 10 is the fallback value passed for the limit.
                int limit = ((string)Request.Query.limit).ToIntOrFallback(10);
                // The same limit goes to each search separately, so it applies to each list on its
                // own.
                var searchBuzzUsersTask = adminSearchManager.SearchBuzzUsersAsync(searchTerm, MusicService.AppleMusic, limit);
                var searchAppleMusicPlaylistResultTask = adminSearchManager.SearchAppleMusicPlaylistAsync(searchTerm, limit);

                // Both tasks were started before either await, so the two searches run at the same
                // time; if one fails, that await throws and no response is built.
                var buzzUsers = await searchBuzzUsersTask;
                var appleMusicPlaylists = await searchAppleMusicPlaylistResultTask;

                SearchResultViewModel resultModel = BuildSearchResultViewModel(appleMusicPlaylists, buzzUsers);

                return Response.AsJson(resultModel);
            };
        }

        /// <summary>
        /// Both lists are mapped with LINQ Select, so neither may be null.
        /// </summary>
        private SearchResultViewModel BuildSearchResultViewModel(List<AppleMusicPlaylistIndexItem> playlistSearchResults,
            List<BuzzUser> buzzUsers)
        {
            var result = new SearchResultViewModel
            {
                Playlists = playlistSearchResults.Select(BuildPlaylist).ToList(),
                Users = buzzUsers.Select(BuildUser).ToList()
            };
            
            return result;
        }
        
        /// <summary>
        /// The user's name falls back to Username when DisplayName is null, empty or whitespace, so
        /// a DisplayName of "  " yields the Username. Username also fills CuratorId, and the image
        /// goes through ImageUrlUtility to become absolute.
        /// </summary>
        private AppleMusicSearchUserViewModel BuildUser(BuzzUser buzzUser)
        {
            return new AppleMusicSearchUserViewModel
            {
                Name = string.IsNullOrWhiteSpace(buzzUser.DisplayName) ? buzzUser.Username : buzzUser.DisplayName,
                CountryCode = buzzUser.CountryCode,
                CuratorId = buzzUser.Username,
                ImageUrl = ImageUrlUtility.GetAbsoluteImageUrl(buzzUser.Image)
            };
        }
        
        /// <summary>
        /// Unlike the user image, ArtworkUrl is copied as it is, and the curator becomes
        /// AccountName.
        /// </summary>
        private AppleMusicSearchPlaylistViewModel BuildPlaylist(AppleMusicPlaylistIndexItem playlist)
        {
            return new AppleMusicSearchPlaylistViewModel
            {
                Name = playlist.Name,
                PlaylistId = playlist.PlaylistId,
                CountryCode = playlist.CountryCode,
                Image = playlist.ArtworkUrl,
                AccountName = playlist.Curator
            };
        }
    }

    /// <summary>
    /// The JSON body returned by the search route, holding the playlists and users in their own
    /// separate lists.
    /// </summary>
    public class SearchResultViewModel
    {
        public List<AppleMusicSearchPlaylistViewModel> Playlists { get; set; }
        public List<AppleMusicSearchUserViewModel> Users { get; set; }
    }

    public class AppleMusicSearchUserViewModel
    {
        public string Name { get; set; }
        public string CuratorId { get; set; }
        public string CountryCode { get; set; }
        public string ImageUrl { get; set; }
    }

    public class AppleMusicSearchPlaylistViewModel
    {
        public string Name { get; set; }
        public string PlaylistId { get; set; }
        public string Image { get; set; }
        public string CountryCode { get; set; }
        public string AccountName { get; set; }
    }
    
}
