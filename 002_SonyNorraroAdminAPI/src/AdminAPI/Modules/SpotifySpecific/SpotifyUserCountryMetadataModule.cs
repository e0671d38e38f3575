/*
 * Supplies Swagger documentation for six Spotify user-to-country mapping routes, keyed by the
 * route names Nancy.Metadata matches. The entries cover listing all mappings, fetching one by
 * username, adding, updating, and two deletes, one by username and one by a posted model. Add and
 * update document a SpotifyUserCountry request body and response, while both deletes document only
 * a 204 status.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger;
using Nancy.Metadata.Swagger.Annotations;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.Contracts.Entities;
using System.Collections.Generic;
using Nancy.Metadata.Swagger.Core;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public class SpotifyUserCountryMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public SpotifyUserCountryMetadataModule()
        {
            // Shared tag groups all six entries in one Swagger section.
            const string tag = "Spotify User <-> Country";

            Describe["GetSpotifyUserCountries"] = description => new SwaggerRouteMetadata(description).With(cfg => cfg
                .WithDescription("Get all mappings", tag)
                .WithDefaultResponse<List<SpotifyUserCountry>>()
            );

            // username is given by name only, so its other attributes use the library defaults.
            Describe["GetSingleSpotifyUserCountryMapping"] = description => new SwaggerRouteMetadata(description).With(cfg => cfg
                .WithDescription("Get mapping for the user", tag)
                .WithRequestParameter("username")
                .WithDefaultResponse<SpotifyUserCountry>()
            );

            // WithRequestModel documents the request body as a SpotifyUserCountry instead of
            // listing separate parameters.
            Describe["AddSpotifyUserCountryMapping"] = description => new SwaggerRouteMetadata(description).With(cfg => cfg
                .WithDescription("Add mapping for the user", tag)
                .WithRequestModel<SpotifyUserCountry>()
                .WithDefaultResponse<SpotifyUserCountry>()
            );

            Describe["UpdateSpotifyUserCountryMapping"] = description => new SwaggerRouteMetadata(description).With(cfg => cfg
                .WithDescription("Update mapping for the user", tag)
                .WithRequestModel<SpotifyUserCountry>()
                .WithDefaultResponse<SpotifyUserCountry>()
            );

            // The response is documented as a 204 status with the text "Mapping deleted" and no
            // model type.
            Describe["DeleteSpotifyUserCountryMappingByUsername"] = description => new SwaggerRouteMetadata(description).With(cfg => cfg
                .WithDescription("Delete mapping for the user", tag)
                .WithRequestParameter("username")
                .WithResponse(HttpStatusCode.NoContent, "Mapping deleted")
            );

            // This delete identifies the mapping through a SpotifyUserCountry request body, not a
            // username parameter as in the entry above.
            Describe["DeleteSpotifyUserCountryMapping"] = description => new SwaggerRouteMetadata(description).With(cfg => cfg
                .WithDescription("Update mapping for the user", tag)
                .WithRequestModel<SpotifyUserCountry>()
                .WithResponse(HttpStatusCode.NoContent, "Mapping deleted")
            );
        }
    }
}
