/*
 * Supplies the Swagger documentation for the playlist category icon routes. Each Describe entry is
 * keyed by a route name and builds a SwaggerRouteMetadata that records the operation's summary,
 * tag, parameters, body model and response statuses. Nancy.Metadata finds these entries by the
 * name a route was registered with, so each key has to match that name exactly for its description
 * to apply.
 */
using System.Collections.Generic;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
    public class PlaylistCategoryIconMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public PlaylistCategoryIconMetadataModule()
        {
            // One shared tag groups all five icon operations under a single heading in the
            // generated Swagger document, so changing it moves them all together.
            string tag = "Playlist Category icon";
            // The lambda receives the route's description and wraps it in Swagger metadata. Using
            // List<PlaylistCategoryIcon> as the default response documents the result as an array
            // of icons rather than a single object.
            Describe["GetPlaylistCategoryIcons"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Get all playlist category icons", tag)
                .WithDefaultResponse<List<PlaylistCategoryIcon>>());

            // The id is documented as a required path segment. BadRequest and NotFound are listed
            // as the outcomes besides the default icon response: a missing or invalid id, or no
            // icon with that id.
            Describe["GetSinglePlaylistCategoryIcon"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Get the specified playlist category icon", tag)
                .WithRequestParameter("id", "string", null, true, "Playlist Category Id", "path")
                .WithDefaultResponse<PlaylistCategoryIcon>()
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid id")
                .WithResponse(Nancy.HttpStatusCode.NotFound, "No icon with specified id"));

            // The new icon is documented as a required body of the PlaylistCategoryIcon shape, and
            // the default response is that same type.
            Describe["AddPlaylistCategoryIcon"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Add a new Playlist Category Ico", tag)
                .WithRequestModel<PlaylistCategoryIcon>("body", null, true, "body")
                .WithDefaultResponse<PlaylistCategoryIcon>()
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "Invalid request parameter"));

            Describe["UpdatePlaylistCategoryIcon"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Update an existing playlist category icon", tag)
                .WithRequestParameter("id", "string", null, true, "Playlist Category Id", "path")
                .WithRequestModel<PlaylistCategoryIcon>("body", null, true, "body")
                .WithDefaultResponse<PlaylistCategoryIcon>()
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid id")
                .WithResponse(Nancy.HttpStatusCode.NotFound, "No icon with specified id"));

            // No default response model is declared for delete, so Accepted (202) is documented as
            // the success status without a body.
            Describe["DeletePlaylistCategoryIcon"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Delete an existing playlist category icon", tag)
                .WithRequestParameter("id", "string", null, true, "Playlist Category Id", "path")
                .WithResponse(Nancy.HttpStatusCode.Accepted, "Playlist category has been removed")
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid id")
                .WithResponse(Nancy.HttpStatusCode.NotFound, "No icon with specified id"));
        }
    }
}
