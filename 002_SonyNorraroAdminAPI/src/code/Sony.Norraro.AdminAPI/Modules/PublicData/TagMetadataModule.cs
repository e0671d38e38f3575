/*
 * Describes the tag routes for Swagger in the same way, with one Describe entry per route name,
 * each built from the route description plus the parameters and responses shown.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.Contracts.Entities.Genre;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
    public class TagMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public TagMetadataModule()
        {
            // This grouping label is shared by the four entries below and kept separate from the
            // tag category group.
            var tag = "Tag";

            Describe["GetTags"] = description => new SwaggerRouteMetadata(description)
            .With(c => c.WithDefaultResponse<List<Genre>>()
            .WithRequestParameter("countryCode", type: "string", required: true, description: "Market id", paramType: "path")
            .WithDescription($"Get all available tags in the market", tag));

            Describe["GetSingleTag"] = description => new SwaggerRouteMetadata(description)
            .With(c => c.WithDefaultResponse<Genre>()
            .WithRequestParameter("genreName", type: "string", required: true, paramType: "path")
            .WithResponse(400, "Missing or invalid request parameter")
            .WithResponse(404, "No tag with specified name could be found")
            .WithDescription("Get the specified tag", tag));

            // The description says add or update, and no 404 response is listed, unlike the get
            // and delete entries.
            Describe["UpdateTag"] = description => new SwaggerRouteMetadata(description)
            .With(c => c.WithRequestParameter("genreName", type: "string", required: true, paramType: "path")
            .WithRequestModel<Genre>("body", null, required: true, parameterName: "body")
            .WithDefaultResponse<Genre>()
            .WithResponse(400, "Missing or invalid request parameter")
            .WithDescription("Add or update the specified tag", tag));

            // Success is documented as a 204 with no default response model.
            Describe["DeleteTag"] = description => new SwaggerRouteMetadata(description)
            .With(c => c.WithRequestParameter("genreName", type: "string", required: true, paramType: "path")
            .WithResponse(204, "Tag has been removed")
            .WithResponse(404, "No tag with the specified name could be found")
            .WithDescription("Delete the specified tag", tag));
        }
    }
}
