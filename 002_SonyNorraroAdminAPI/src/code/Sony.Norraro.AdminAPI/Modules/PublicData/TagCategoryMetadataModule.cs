/*
 * Supplies Swagger descriptions for the tag category routes, keyed by route name so that Nancy's
 * metadata lookup can attach each entry to the route registered under the same name. Each entry is
 * a lambda that wraps the route's own description in SwaggerRouteMetadata and then adds responses,
 * path parameters and a body model through the fluent With builder. All five entries share one
 * grouping label.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Security;
using Sony.Norraro.Contracts.Entities.Genre;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
    public class TagCategoryMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public TagCategoryMetadataModule()
        {
            // This label is passed as the second argument of every WithDescription call, so it
            // groups the five routes under one heading; changing it here moves all of them at
            // once.
            var tag = "Tag Category";

            Describe["GetTagCategories"] = description => new SwaggerRouteMetadata(description)
            .With(c => c.WithDefaultResponse<List<GenreCategory>>()
            .WithDescription($"Get all available tag categories", tag));

            // The request body is declared as a required GenreCategory, the same type the success
            // response returns.
            Describe["AddTagCategory"] = description => new SwaggerRouteMetadata(description)
            .With(c => c.WithDefaultResponse<GenreCategory>()
            .WithResponse(400, "Missing or invalid request parameter")
            .WithRequestModel<GenreCategory>("body", null, required: true, parameterName: "body")
            .WithDescription($"Add a new tag category", tag));

            Describe["GetSingleTagCategory"] = description => new SwaggerRouteMetadata(description)
            .With(c => c.WithDefaultResponse<GenreCategory>()
            .WithRequestParameter("id", "string", required: true, description: "Tag category id", paramType: "path")
            .WithResponse(400, "Missing or invalid request parameter")
            .WithResponse(404, "Specified tag category id could not be found")
            .WithDescription($"Get the specified tag category", tag));

            Describe["UpdateTagCategory"] = description => new SwaggerRouteMetadata(description)
            .With(c => c.WithRequestParameter("id", "string", required: true, description: "Tag category id", paramType: "path")
            .WithRequestModel<GenreCategory>("body", null, required: true, parameterName: "body")
            .WithDefaultResponse<GenreCategory>()
            .WithResponse(400, "Missing or invalid request parameter")
            .WithResponse(404, "Specified tag category id could not be found")
            .WithDescription($"Update an existing tag category", tag));

            // No default response model is declared here, because success is documented as a 204
            // with no body.
            Describe["DeleteTagCategory"] = description => new SwaggerRouteMetadata(description)
            .With(c => c.WithRequestParameter("id", "string", required: true, description: "Tag category id", paramType: "path")
            .WithResponse(204, "The tag category has been removed")
            .WithResponse(400, "Missing or invalid request parameter")
            .WithResponse(404, "Specified tag category id could not be found")
            .WithDescription($"Delete an existing tag category", tag));
        }
    }
}
