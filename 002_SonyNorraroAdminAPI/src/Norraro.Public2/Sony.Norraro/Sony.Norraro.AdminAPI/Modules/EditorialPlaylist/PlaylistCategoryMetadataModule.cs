/*
 * Supplies the Swagger documentation for the playlist category routes. Some entries are scoped to
 * a market through the countryCode path parameter, some to one category by id, and the last three
 * to a playlist's set of categories. Each Describe key is a route name that Nancy.Metadata matches
 * against the registered routes, and each entry records the operation's summary, shared tag,
 * parameters, body model and response statuses. Several routes share PlaylistCategoryPostObject as
 * their documented request body.
 */
using System.Collections.Generic;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
    public class PlaylistCategoryMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public PlaylistCategoryMetadataModule()
        {
            // All nine operations share this tag, so they appear under one heading in the
            // generated Swagger document.
            string tag = "Playlist Category";
            // countryCode is the required path segment identifying the market, and the response is
            // documented as the list of that market's categories.
            Describe["GetPlaylistCategories"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Get playlist categories for market", tag)
                .WithRequestParameter("countryCode", "string", null, true, "market id", "path")
                .WithDefaultResponse<List<PlaylistCategory>>());

            // Creation happens within the market named by countryCode, and the default response is
            // the single created category.
            Describe["AddPlaylistCategory"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Add a new playlist category in the market", tag)
                .WithRequestParameter("countryCode", "string", null, true, "market id", "path")
                .WithDefaultResponse<PlaylistCategory>()
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid playlist category"));

            // The new order is sent as a required PlaylistCategoryPostObject body. The response
            // documents the market's categories as a list.
            Describe["SetPlaylistCategoryOrder"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Set the order of playlist categories in the market", tag)
                .WithRequestParameter("countryCode", "string", null, true, "market id", "path")
                .WithRequestModel<PlaylistCategoryPostObject>("body", null, true, "body")
                .WithDefaultResponse<List<PlaylistCategory>>()
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid request parameter"));

            // The response is documented as EditorialPlaylistViewModel items, not entities.
            // NotFound separates an unknown category from a malformed id, which is reported as
            // BadRequest.
            Describe["GetPlaylistInCategory"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Get playlist in playlist category", tag)
                .WithRequestParameter("id", "string", null, true, "playlist category id", "path")
                .WithDefaultResponse<List<EditorialPlaylistViewModel>>()
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid playlist category id")
                .WithResponse(Nancy.HttpStatusCode.NotFound, "Specified playlist category does not exist"));

            Describe["UpdatePlaylistCategory"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Update the playlist category", tag)
                .WithRequestParameter("id", "string", null, true, "playlist category id", "path")
                .WithDefaultResponse<PlaylistCategory>()
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid playlist category id or input model"));

            // NoContent (204) is the documented success status, so clients should expect no
            // response body after a removal.
            Describe["DeletePlaylistCategory"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Delete the specified playlist category", tag)
                .WithRequestParameter("id", "string", null, true, "Playlist category id", "path")
                .WithResponse(Nancy.HttpStatusCode.NoContent, "Playlist category has been removed")
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid playlist category id")
                .WithResponse(Nancy.HttpStatusCode.NotFound, "Specified playlist category does not exist"));

            // The icon is declared as a required string parameter located in the body and
            // described as a stream. Only the default PlaylistCategory response is listed for this
            // operation.
            Describe["SetIconForPlaylistCategory"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Set icon for the specified playlist category", tag)
                .WithRequestParameter("id", "string", null, true, "Playlist category id", "path")
                .WithRequestParameter("icon", "string", null, true, "The icon stream", "body")
                .WithDefaultResponse<PlaylistCategory>());

            // This entry returns a list of categories and declares BadRequest for a missing or
            // invalid id.
            Describe["GetCategoriesForPlaylist"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Get the categories for a specific playlist", tag)
                .WithRequestParameter("id", "string", null, true, "Playlist category id", "path")
                .WithDefaultResponse<List<PlaylistCategory>>()
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid playlist category id"));

            // Add and Set take the same path id and PlaylistCategoryPostObject body and both
            // return a category list. Their descriptions differ: this one appends categories to
            // the playlist.
            Describe["AddCategoriesForPlaylist"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Add more categories to the specific playlist", tag)
                .WithRequestParameter("id", "string", null, true, "Playlist category id", "path")
                .WithRequestModel<PlaylistCategoryPostObject>("body", null, true, "body")
                .WithDefaultResponse<List<PlaylistCategory>>()
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid parameters."));

            // Unlike Add, this operation is described as replacing the playlist's existing
            // categories with the supplied set.
            Describe["SetCategoriesForPlaylist"] = description => new SwaggerRouteMetadata(description).With(c => c
                .WithDescription("Replace the existing categories for the specific playlist with the supplied categories", tag)
                .WithRequestParameter("id", "string", null, true, "Playlist category id", "path")
                .WithRequestModel<PlaylistCategoryPostObject>("body", null, true, "body")
                .WithDefaultResponse<List<PlaylistCategory>>()
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid parameters"));
        }
    }
}
