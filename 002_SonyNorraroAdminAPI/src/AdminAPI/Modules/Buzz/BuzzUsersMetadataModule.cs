/*
 * Supplies Swagger documentation for buzz user routes: listing the users in a market, and adding,
 * reading, updating and deleting a single user. Each Describe key must equal the name of a
 * registered route for its entry to be used, and each lambda builds the metadata when it is
 * requested. Every entry requires countryCode, and the single-user entries also require id.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.Buzz
{
    public class BuzzUsersMetadataModule : MetadataModule<Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata>
    {
        public BuzzUsersMetadataModule()
        {
            // Documents the market-wide list: only countryCode is required and the response is a
            // list of BuzzImportUserViewModel. The key is the same string used for the
            // user-playlist entry in BuzzPlaylistMetadataModule.
            Describe["GetBuzzPlaylists"] = description => description
                .With(c => c
                    .WithDescription("Get buzz users in market", "Buzz Users")
                    .WithDefaultResponse<List<BuzzImportUserViewModel>>()
                    .WithRequestParameter("countryCode", "string", required: true, description: "Market id or countryCode")
                );

            // Add takes a BuzzImportUserViewModel body and returns the same type, so the request
            // and response share one Swagger schema. It documents 400 for a missing or invalid
            // user.
            Describe["AddBuzzUser"] = description => description
                .With(c => c
                    .WithDescription("Add the buzz user", "Buzz Users")
                    .WithRequestParameter("countryCode", "string", required: true, description: "Market id or countryCode")
                    .WithRequestModel<BuzzImportUserViewModel>()
                    .WithDefaultResponse<BuzzImportUserViewModel>()
                    .WithResponse(HttpStatusCode.BadRequest, "If missing or invalid buzz user")
                );

            // Reads one user by countryCode and id, documenting 404 when no match exists.
            Describe["GetSingleBuzzUser"] = description => description
                .With(c => c
                    .WithDescription("Get the specified buzz user", "Buzz Users")
                    .WithDefaultResponse<BuzzImportUserViewModel>()
                    .WithResponse(HttpStatusCode.NotFound, "If the specified buzz company id can not be found")
                    .WithRequestParameter("countryCode", "string", required: true, description: "Market id or countryCode")
                    .WithRequestParameter("id", "string", required: true, description: "Id of the buzz user")
                );

            // Unlike add, update names its target with id and documents 404 for a missing user
            // instead of 400 for an invalid body.
            Describe["UpdateBuzzUser"] = description => description
                .With(c => c
                    .WithDescription("Update the buzz user", "Buzz Users")
                    .WithRequestParameter("countryCode", "string", required: true, description: "Market id or countryCode")
                    .WithRequestParameter("id", "string", required: true, description: "Id of the buzz user")
                    .WithRequestModel<BuzzImportUserViewModel>()
                    .WithDefaultResponse<BuzzImportUserViewModel>()
                    .WithResponse(HttpStatusCode.NotFound, "If the specified artist can not be found")
                );

            // Delete declares no default response model. Success is documented as 204 No Content,
            // so clients should expect an empty body.
            Describe["DeleteBuzzUser"] = description => description
                .With(c => c
                    .WithDescription("Get buzz playlists for the specified company id", "Buzz Users")
                    .WithResponse(HttpStatusCode.NoContent, "Buzz user has been removed")
                    .WithResponse(HttpStatusCode.NotFound, "If the specified artist can not be found")
                    .WithRequestParameter("countryCode", "string", required: true, description: "Market id or countryCode")
                    .WithRequestParameter("id", "string", required: true, description: "Id of the buzz user")
                );
        }
    }
}
