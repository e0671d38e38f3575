/*
 * Attaches Swagger documentation to the route named TrackPlaylistAdds: a description, a required
 * uri query parameter naming an artist or an album, and optional limit and Offset strings. The
 * default response is a paginated list of track playlist add view models, with a 400 for a missing
 * or invalid uri.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Metadata.Swagger.Model;
using Nancy.Routing;
using Sony.Norraro.AdminAPI.Modules.TrackPlaylistAdds.ViewModels;
using Sony.Norraro.Contracts.Entities;
using Nancy;

namespace Sony.Norraro.AdminAPI.Modules.TrackPlaylistAdds
{
    public class TrackPlaylistAddsMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public TrackPlaylistAddsMetadataModule()
        {
            // The key has to match the name the route is registered under, or Nancy attaches this
            // description to no route.
            Describe["TrackPlaylistAdds"]= 
                description => new SwaggerRouteMetadata(description).With(c =>
                    c.WithDescription("Get the track adds in playlists for artist or album", "Track playlist adds")
                        .WithRequestParameter("uri", "string", required: true, description: "Spotify uri for either artist or album")
                        .WithRequestParameter("limit", "string", description:"Limit")
                        .WithRequestParameter("Offset", "string", description:"Offset")
                        .WithDefaultResponse<PaginatedContent<TrackPlaylistAddViewModel>>()
                        .WithResponse(HttpStatusCode.BadRequest, "Missing or invalid uri")
                );
        }
    }
}
