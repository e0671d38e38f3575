/*
 * Serves playlist search over GET and POST on the same path. Both handlers bind a
 * PlaylistSearchRequest from the incoming request, pass it to SearchManager and return the results
 * as JSON.
 */
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Search;
using System.Threading.Tasks;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
    public class EditorialPlaylistSearchModule : BaseModule
    {
        /// <summary>
        /// Set once in the constructor and only read afterwards.
        /// </summary>
        private readonly SearchManager _searchManager;

        public EditorialPlaylistSearchModule(IApplicationInstanceManager applicationInstanceManager, SearchManager searchManager) : base(applicationInstanceManager)
        {
            _searchManager = searchManager;

            // For playlist
            Post["PlaylistSearchPost", "/EditorialPlaylist/search/", runAsync: true] = async (parameters, token) => await PerformSearch();
            // runAsync: true lets each handler be an async lambda that takes route parameters and
            // a cancellation token. Both verbs share PerformSearch, so a GET sends its criteria in
            // the query string while a POST can send them in the body.
            Get["PlaylistSearch", "/EditorialPlaylist/search/", runAsync: true] = async (parameters, cancellationToken) => await PerformSearch();
        }

        public async Task<Response> PerformSearch()
        {
            // Bind fills a new request object from whatever the current request carries.
            // Properties with no matching input keep their defaults.
            var searchParams = this.Bind<PlaylistSearchRequest>();
            // The result is serialized as it comes back, with no paging or filtering added here.
            var playlists = await _searchManager.SearchPlaylistsAsync(searchParams);
            return Response.AsJson(playlists);
        }
    }
}
