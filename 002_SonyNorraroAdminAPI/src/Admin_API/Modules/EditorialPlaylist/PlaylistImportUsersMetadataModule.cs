/*
 * Swagger metadata for the playlist import user routes: listing, adding, fetching, updating and
 * deleting import users within a market. Each Describe entry is keyed by a route name and builds a
 * SwaggerRouteMetadata through a fluent chain that sets the summary, the shared tag, the path and
 * body parameters and the documented responses. Every entry declares countryCode as a required
 * path parameter, so all five operations are scoped to one market.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.Contracts.Entities;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
    public class PlaylistImportUsersMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public PlaylistImportUsersMetadataModule()
        {
            // One tag string shared by every entry, so Swagger UI groups all five operations under
            // a single heading.
            var tag = "Playlist Import Users";
            // Describe is keyed by route name, so each key must match the name its route is
            // registered under for this metadata to attach to it.
            Describe["GetImportUsers"] = description => new SwaggerRouteMetadata(description).With(c =>
                c.WithDescription("Get playlist import users in the market", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, null, "path")
                .WithDefaultResponse<List<EditorialPlaylistImportUser>>()
            );
            #region Add
            // Documents only the 400 response, so the success response of this route carries no
            // model in the generated spec.
            Describe["AddImportUser"] = description => new SwaggerRouteMetadata(description).With(c =>
                c.WithDescription("Add a new playlist import user to the market", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, null, "path")
                .WithRequestModel<EditorialPlaylistImportUser>("body", null, true, "body")
                .WithResponse(HttpStatusCode.BadRequest, "Invalid or missing supplied playlist import user")
            );
            #endregion Add
            #region Get
            // Besides countryCode, the id path parameter is declared as a required string, and the
            // entity is documented as the default response.
            Describe["GetSingleImportUser"] = description => new SwaggerRouteMetadata(description).With(c =>
                c.WithDescription("Get the specified playlist import user", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, null, "path")
                .WithRequestParameter("id", "string", null, true, "Playlist import user id", "path")
                .WithDefaultResponse<EditorialPlaylistImportUser>()
                .WithResponse(HttpStatusCode.BadRequest, "Missing or invalid import user id")
            );
            #endregion Get
            #region Update
            //update by id
            Describe["UpdateImportUser"] = description => new SwaggerRouteMetadata(description).With(c =>
                c.WithDescription("Update an existing playlist import user", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, null, "path")
                .WithRequestParameter("id", "string", null, true, "Playlist import user id", "path")
                .WithRequestModel<EditorialPlaylistImportUser>("body", null, true, "body")
                .WithDefaultResponse<EditorialPlaylistImportUser>()
                .WithResponse(HttpStatusCode.BadRequest, "Missing or invalid supplied playlist import user")
            );
            #endregion Update
            #region Delete
            //delete by id
            Describe["DeleteImportUser"] = description => new SwaggerRouteMetadata(description).With(c =>
                c.WithDescription("Delete an existing playlist import user", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, null, "path")
                .WithRequestParameter("id", "string", null, true, "Playlist import user id", "path")
                .WithResponse(HttpStatusCode.NoContent, "Playlist import user has been deleted")
                .WithResponse(HttpStatusCode.BadRequest, "Missing or invalid playlist import user id")
            );
            #endregion Delete
        }
    }
}
