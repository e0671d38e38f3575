/*
 * Supplies Swagger documentation for the blacklist routes, one Describe entry per route, each
 * keyed by the name the route is registered under. Every entry is tagged "Blacklist" so the
 * operations group together, and each declares countryCode as a required string parameter. These
 * entries only describe the routes and do not change how they behave. A description can therefore
 * drift from its handler if one is edited without the other.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Newtonsoft.Json;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Utility;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    ///     Descriptions for routes in the <see cref="BlacklistedSongsModule"/>
    /// </summary>
    public class BlacklistMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        /// <summary>
        /// Each Describe value is a lambda that runs against the route's description when Nancy
        /// builds its metadata, not when the module is constructed.
        /// </summary>
        public BlacklistMetadataModule()
        {
            // Documents only the success shape, a list of BlacklistedArtist, and lists no error
            // responses.
            Describe["GetBlacklist"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get the blacklisted artists", new[] {"Blacklist"})
                    .WithRequestParameter("countryCode", "string", required: true, description: "countryCode")
                    .WithDefaultResponse<List<BlacklistedArtist>>()
                );

            // The request model tells Swagger the body is a BlacklistedArtist. The 400 entry
            // covers a body that does not yield a valid artist.
            Describe["AddBlackListedArtist"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Add a new blacklisted artist", new[] { "Blacklist" })
                    .WithRequestModel<BlacklistedArtist>()
                .WithRequestParameter("countryCode", "string", required: true, description: "countryCode")
                    .WithDefaultResponse<BlacklistedArtist>()
                    .WithResponse(HttpStatusCode.BadRequest, "If no valid artist specified")
                );

            // Both id and countryCode are declared as required strings. Only the single-artist
            // success shape and a 400 are documented.
            Describe["GetSingleBlacklistedArtist"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get a specific blacklisted artist", new[] { "Blacklist" })
                    .WithRequestParameter("id", "string", required: true, description: "Id of the blacklisted artist")
                .WithRequestParameter("countryCode", "string", required: true, description: "countryCode")
                    .WithDefaultResponse<BlacklistedArtist>()
                    .WithResponse(HttpStatusCode.BadRequest, "If no valid blacklisted artist id is specified")
                );

            // Combines the id and countryCode parameters with a BlacklistedArtist body, the same
            // model the add route uses.
            Describe["UpdateBlacklistedArtist"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Update a specific blacklisted artist", new[] { "Blacklist" })
                    .WithRequestParameter("id", "string", required: true, description: "Id of the blacklisted artist")
                .WithRequestParameter("countryCode", "string", required: true, description: "countryCode")
                    .WithRequestModel<BlacklistedArtist>()
                    .WithDefaultResponse<BlacklistedArtist>()
                    .WithResponse(HttpStatusCode.BadRequest, "If no valid blacklisted artist id is specified")
                );

            // Declares no default response model, only 204 on success and 400, which matches a
            // delete that returns no body.
            Describe["DeleteBlacklistedArtist"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Delete a specific blacklisted artist", new[] { "Blacklist" })
                    .WithRequestParameter("id", "string", required: true, description: "Id of the blacklisted artist")
                .WithRequestParameter("countryCode", "string", required: true, description: "countryCode")
                    .WithResponse(HttpStatusCode.NoContent, "Blacklisted artist has been deleted")
                    .WithResponse(HttpStatusCode.BadRequest, "If no valid blacklisted artist id is specified")
                );
        }
    }
}
