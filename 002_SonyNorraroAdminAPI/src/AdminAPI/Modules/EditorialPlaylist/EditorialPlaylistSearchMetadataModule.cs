/*
 * Gives the two playlist search routes, POST and GET, identical Swagger documentation. Both
 * Describe keys are assigned the delegate built by one factory method.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Routing;
using Sony.Norraro.Search;
using Sony.Norraro.Search.SearchItems;
using System.Collections.Generic;
using S = Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
    public class EditorialPlaylistSearchMetadataModule : MetadataModule<S>
    {
        public EditorialPlaylistSearchMetadataModule()
        {
            // Both keys must equal the route names used when the search routes are registered.
            // Each assignment gets its own delegate instance, but both build the same metadata.
            Describe["PlaylistSearchPost"] = GetSearchEndpointDescription();
            Describe["PlaylistSearch"] = GetSearchEndpointDescription();
        }

        /// <summary>
        /// Returns a stateless lambda that documents PlaylistSearchRequest as the request model and
        /// a list of PlaylistSearchIndexItem as the response. It files them under their own
        /// Editorial Playlist Search tag.
        /// </summary>
        private static System.Func<RouteDescription, S> GetSearchEndpointDescription()
        {
            return (desc) =>
                new S(desc).With(c => c.WithDescription("Endpoint for searching for playlists. Currently it is possible to search by freetext searchQuery, servicetype, username of owner of playlist, countryCode, which buzz category the owning user belongs to and search by tag or artists.", "Editorial Playlist Search")
                                       .WithRequestModel<PlaylistSearchRequest>()
                                       .WithDefaultResponse<List<PlaylistSearchIndexItem>>());
        }
    }
}
