/*
 * Supplies Swagger descriptions for the two Facebook user routes, keyed by the route names used
 * when those routes are declared.
 */
using System.Collections.Generic;
using Norraro.Core.FacebookUsers.Data;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    /// Defines the metadata of this controller for swagger.
    /// </summary>
    public class FacebookMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public FacebookMetadataModule()
        {
            var tag = "Facebook";

            Describe["GetFacebookUsers"] = description => new SwaggerRouteMetadata(description)
                    .With(c => c
                        .WithDescription("Get all users who connected to the Norraro Spotify App", tag)
                        .WithDefaultResponse<List<FacebookUser>>());

            // No response model is declared here because this route returns CSV text, not a JSON
            // object.
            Describe["GetFacebookUsersExcel"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get all users who connected to the Norraro Spotify App in CSV-format", tag));

        }
    }
}
