/*
 * Describes six playlist-container routes for Swagger documentation using Nancy's metadata
 * modules. The constructor fills the inherited Describe table, keyed by route name, with a builder
 * for each route. Each builder wraps the route description in a SwaggerRouteMetadata and adds a
 * summary, the shared tag, request parameters or a body model, and a response type. Nothing here
 * handles requests. A route is documented only when its registered name matches one of these keys
 * exactly.
 */
using Sony.Norraro.AdminAPI.ViewModels;
using Nancy;

namespace Sony.Norraro.AdminAPI.Modules.PlaylistContainer
{
    using Nancy.Metadata.Modules;
    using Nancy.Metadata.Swagger.Core;
    using Nancy.Metadata.Swagger.Fluent;
    using PlaylistContainerModel = Sony.Norraro.PlaylistContainer.Models.PlaylistContainer;

    /// <summary>
    /// Nancy reads the Describe table when it generates route metadata for the documentation
    /// output.
    /// </summary>
    public class PlaylistContainerMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public PlaylistContainerMetadataModule()
        {
            // Every route below gets this same tag, so all six appear together in one section of
            // the generated Swagger document.
            var tag = "Playlist container";

            // Both query parameters are required, because a playlist is identified by the pair of
            // its id and its music service id. The documented success body is a
            // LinkedPlaylistsViewModel.
            Describe["GetLinkedPlaylists"] = description => new SwaggerRouteMetadata(description)
                .With(metadata => metadata
                    .WithDescription("Get playlists and services connected to a specified playlist.", new[] { tag })
                    .WithRequestParameter("playlistId", "string", required: true, parameterType: "query", description: "The playlist Id to get connected playlists for.")
                    .WithRequestParameter("musicServiceId", "int", required: true, parameterType: "query", description: "The music service id.")
                    .WithDefaultResponse<LinkedPlaylistsViewModel>()
                );

            // Both the source playlist and the playlist being linked are each given as an id plus
            // a music service id. That makes four required query parameters, and the response is
            // documented only as a status code.
            Describe["AddLinkedPlaylists"] = description => new SwaggerRouteMetadata(description)
                .With(metadata => metadata
                    .WithDescription("Connect a playlist to an existing playlist.", new[] { tag })
                    .WithRequestParameter("sourcePlaylistId", "string", required: true, parameterType: "query", description: "\"Source\" playlist to connect a playlist to.")
                    .WithRequestParameter("sourceMusicServiceId", "int", required: true, parameterType: "query", description: "The music service id of the \"source\" playlist.")
                    .WithRequestParameter("linkedPlaylistId", "string", required: true, parameterType: "query", description: "Playlist id for a playlist to link to the source playlist.")
                    .WithRequestParameter("linkedMusicServiceId", "int", required: true, parameterType: "query", description: "The music service id for the linked playlist.")
                    .WithDefaultResponse<HttpStatusCode>()
                );

            // Removal is scoped to a container: the container id and the playlist's id and service
            // pair must all be given.
            Describe["DeleteLinkedPlaylist"] = description => new SwaggerRouteMetadata(description)
                .With(metadata => metadata
                    .WithDescription("Remove a playlist from a playlist container.", new[] { tag })
                    .WithRequestParameter("playlistContainerId", "int", required: true, parameterType: "query", description: "Playlist container id")
                    .WithRequestParameter("playlistId", "string", required: true, parameterType: "query", description: "Playlist id for the playlist to delete/unlink.")
                    .WithRequestParameter("musicServiceId", "int", required: true, parameterType: "query", description: "The music service id for the playlist to delete/unlink.")
                    .WithDefaultResponse<HttpStatusCode>()
                );

            // This is the only route here whose id is a path parameter rather than a query
            // parameter. The full container model comes in the request body, and the generic
            // argument is the same type as the PlaylistContainerModel alias.
            Describe["UpdatePlaylistContainer"] = description => new SwaggerRouteMetadata(description)
                .With(metadata => metadata
                    .WithDescription("Update a playlist containers metadata.", new[] { tag })
                    .WithRequestModel<Sony.Norraro.PlaylistContainer.Models.PlaylistContainer>("body", description: "body")
                    .WithRequestParameter("id", "int", required: true, parameterType: "path", description: "Playlist container id")
                    .WithDefaultResponse<HttpStatusCode>()
                );

            // The same id and service pair as the other routes, but the documented response is the
            // container model itself.
            Describe["GetOrCreatePlaylistContainer"] = description => new SwaggerRouteMetadata(description)
                .With(metadata => metadata
                    .WithDescription("Get or create playlist container.", new[] { tag })
                    .WithRequestParameter("playlistId", "string", required: true, parameterType: "query", description: "Playlist id for the playlist to get or create container.")
                    .WithRequestParameter("musicServiceId", "int", required: true, parameterType: "query", description: "The music service id for the playlist to get or create container.")
                    .WithDefaultResponse<PlaylistContainerModel>()
                );

            // This route takes all its input from the body model and has no separate parameters.
            // It is the only route here that documents an explicit 400 response, listing the
            // fields that must be present.
            Describe["SetPlaylistMarket"] = description => new SwaggerRouteMetadata(description)
                .With(metadata => metadata
                    .WithDescription("Set a market for a specific playlist on a specific music service.", new[] { tag })
                    .WithRequestModel<PlaylistMarketViewModel>("body", description: "body")
                    .WithResponse(HttpStatusCode.BadRequest, "Request model is not valid (either missing completely or without playlist, musicserviceid or market)")
                    .WithDefaultResponse<PlaylistMarketViewModel>()
                );
        }
    }
}
