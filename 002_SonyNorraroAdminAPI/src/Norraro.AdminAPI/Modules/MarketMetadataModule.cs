/*
 * Supplies Swagger descriptions for the market routes, keyed by route name, so each key must match
 * the name a route was declared with. Every entry shares one tag, and each one declares its path
 * parameter, request body and response type. Get, add and update document an ApplicationViewModel
 * response. Delete documents a 204 status with a message instead of a model.
 */
using System.Collections.Generic;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using APIViewModels = Sony.Norraro.AdminAPI.Modules;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    /// Defines the metadata for our endpoints.
    /// </summary>
    public class MarketMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public MarketMetadataModule()
        {
            // A shared tag groups all these routes under one heading in the Swagger UI.
            var tag = "Market";

            Describe["GetMarkets"] = description => new SwaggerRouteMetadata(description)
                    .With(c => c
                        .WithDescription("Get all markets", tag)
                        .WithDefaultResponse<List<APIViewModels.ApplicationViewModel>>());

            // applicationId is marked as a required segment of the URL path, not a query value.
            Describe["GetSingleMarket"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get the specified market", tag)
                    .WithRequestParameter("applicationId", "string", required: true, parameterType: "path")
                    .WithDefaultResponse<APIViewModels.ApplicationViewModel>());

            Describe["AddMarket"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Add a new market", tag)
                    .WithRequestModel<APIViewModels.ApplicationViewModel>("body")
                    .WithDefaultResponse<APIViewModels.ApplicationViewModel>());

            // Update takes both the id from the path and the full model from the body.
            Describe["UpdateMarket"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get all markets", tag)
                    .WithRequestParameter("applicationId", "string", required: true, parameterType: "path")
                    .WithRequestModel<APIViewModels.ApplicationViewModel>("body")
                    .WithDefaultResponse<APIViewModels.ApplicationViewModel>());

            // Delete documents a 204 NoContent status instead of a response model.
            Describe["DeleteMarket"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get all markets", tag)
                    .WithRequestParameter("applicationId", "string", required: true, parameterType: "path")
                    .WithResponse(Nancy.HttpStatusCode.NoContent, "Market has been removed"));
        }
    }
}
