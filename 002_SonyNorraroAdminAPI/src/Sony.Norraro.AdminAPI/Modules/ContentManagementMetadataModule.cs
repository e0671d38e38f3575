/*
 * Supplies Swagger documentation for the page and block routes of content management through
 * Nancy.Metadata. Each Describe entry is keyed by a route name and builds a SwaggerRouteMetadata
 * from that route's description. It then adds a summary under the shared tag, the path parameters,
 * an optional request body model, the default response type and any extra status-code responses.
 * Page entries take both countryCode and service, while block entries take countryCode only. The
 * entries only describe the routes; they do not change how requests are handled.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Metadata.Swagger.Model;
using Nancy.Routing;
using Sony.Norraro.ContentManagement.Data;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    /// Nancy's default metadata convention pairs this class with the route module of the same name
    /// minus "Metadata". A Describe key that does not match a registered route name leaves that
    /// route without documentation.
    /// </summary>
    public class ContentManagementMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public ContentManagementMetadataModule()
        {
            // Every entry, including the block ones, uses this one tag, so Swagger groups all
            // eleven operations under a single heading.
            string tag = "Pages";

            // In each WithRequestParameter call, the arguments are name, type, format, required
            // flag and description, so null leaves the format unset and true marks the parameter
            // required.
            Describe["GetPages"] = (description) => new SwaggerRouteMetadata(description)
                .With(o =>
                {
                    return o
                        .WithDescription($"Get available pages for the specified market and service", tag)
                        .WithRequestParameter("countryCode", "string", null, true, "Market id")
                        .WithRequestParameter("service", "string", null, true, "ServiceType")
                        .WithDefaultResponse<List<ContentPage>>()
                        .WithResponse(Nancy.HttpStatusCode.NotFound, "The specified servicetype could not be found");
                });

            // Documents fetching a single page: the route needs the page id on top of market and
            // service, and the default response is one ContentPage instead of a list.
            Describe["GetPage"] = (description) => new SwaggerRouteMetadata(description)
                .With(o =>
                {
                    return o
                        .WithDescription($"Get the page with the specified id", tag)
                        .WithRequestParameter("countryCode", "string", null, true, "Market id")
                        .WithRequestParameter("service", "string", null, true, "ServiceType")
                        .WithRequestParameter("id", "string", null, true, "Page id")
                        .WithDefaultResponse<ContentPage>()
                        .WithResponse(Nancy.HttpStatusCode.NotFound, "The specified servicetype could not be found");
                });

            // WithRequestModel declares a required ContentPage body named "body". The two NotFound
            // entries describe the two lookups that can fail, the service type and then the page.
            Describe["UpdatePage"] = (description) => new SwaggerRouteMetadata(description)
                .With(o =>
                {
                    return o
                        .WithDescription($"Update the specified page", tag)
                        .WithRequestParameter("countryCode", "string", null, true, "Market id")
                        .WithRequestParameter("service", "string", null, true, "ServiceType")
                        .WithRequestParameter("id", "string", null, true, "Page id")
                        .WithRequestModel<ContentPage>("body", null, true, "body")
                        .WithDefaultResponse<ContentPage>()
                        .WithResponse(Nancy.HttpStatusCode.NotFound, "The specified servicetype could not be found")
                        .WithResponse(Nancy.HttpStatusCode.NotFound, "The specified page could not be found");
                });

            // Documents adding a page. A BadRequest is listed for a duplicate pageKey, so clients
            // should expect 400 when they reuse an existing key.
            Describe["AddPage"] = (description) => new SwaggerRouteMetadata(description)
                .With(o =>
                {
                    return o
                        .WithDescription($"Add a new page for the specified market and service", tag)
                        .WithRequestParameter("countryCode", "string", null, true, "Market id")
                        .WithRequestParameter("service", "string", null, true, "ServiceType")
                        .WithRequestModel<ContentPage>("body", null, true, "body")
                        .WithDefaultResponse<ContentPage>()
                        .WithResponse(Nancy.HttpStatusCode.NotFound, "The specified servicetype could not be found")
                        .WithResponse(Nancy.HttpStatusCode.BadRequest, "Existing page with same pageKey exists");
                });

            // No default response model is declared, because a successful delete is documented as
            // 204 No Content with an empty body.
            Describe["DeletePage"] = (description) => new SwaggerRouteMetadata(description)
                .With(o =>
                {
                    return o
                        .WithDescription($"Delete an existing page", tag)
                        .WithRequestParameter("countryCode", "string", null, true, "Market id")
                        .WithRequestParameter("service", "string", null, true, "ServiceType")
                        .WithRequestParameter("id", "string", null, true, "Page id")
                        .WithResponse(Nancy.HttpStatusCode.NoContent, "The specified page has been removed")
                        .WithResponse(Nancy.HttpStatusCode.NotFound, "The specified page could not be found");
                });

            // The body type is the PageBlockOrderPostObject nested inside ContentManagementModule,
            // so renaming or moving that class breaks this file at compile time. The response is
            // the page after its blocks have been set.
            Describe["SetPageBlocks"] = (description) => new SwaggerRouteMetadata(description)
                .With(o => 
                {
                    return o
                        .WithDescription($"Set the blocks used for the page in the specific order", tag)
                        .WithRequestParameter("countryCode", "string", null, true, "Market id")
                        .WithRequestParameter("service", "string", null, true, "ServiceType")
                        .WithRequestParameter("id", "string", null, true, "Page id")
                        .WithRequestModel<ContentManagementModule.PageBlockOrderPostObject>("body", null, true, "body")
                        .WithDefaultResponse<ContentPage>()
                        .WithResponse(Nancy.HttpStatusCode.NotFound, "The specified page could not be found");
                });

            // Blocks are scoped by market only, so block entries take no service parameter, unlike
            // the page entries above.
            Describe["GetBlocks"] = (description) => new SwaggerRouteMetadata(description)
                .With(o =>
                {
                    return o
                        .WithDescription($"Get the available blocks for the specified market", tag)
                        .WithRequestParameter("countryCode", "string", null, true, "Market id")
                        .WithDefaultResponse<List<ContentBlock>>();
                });

            // Documents fetching a single block by market and block id, with 404 listed when no
            // such block exists.
            Describe["GetBlock"] = (description) => new SwaggerRouteMetadata(description)
                .With(o =>
                {
                    return o
                        .WithDescription($"Get the block with the specified id", tag)
                        .WithRequestParameter("countryCode", "string", null, true, "Market id")
                        .WithRequestParameter("id", "string", null, true, "Block id")
                        .WithDefaultResponse<ContentBlock>()
                        .WithResponse(Nancy.HttpStatusCode.NotFound, "The specified block could not be found");
                });

            // Documents updating a block: it takes a required ContentBlock body and returns the
            // updated block, with 404 for an unknown block.
            Describe["UpdateBlock"] = (description) => new SwaggerRouteMetadata(description)
                .With(o =>
                {
                    return o
                        .WithDescription($"Update an existing block", tag)
                        .WithRequestParameter("countryCode", "string", null, true, "Market id")
                        .WithRequestParameter("id", "string", null, true, "Block id")
                        .WithRequestModel<ContentBlock>("body", null, true, "body")
                        .WithDefaultResponse<ContentBlock>()
                        .WithResponse(Nancy.HttpStatusCode.NotFound, "The specified block could not be found");
                });

            // Only the success response is documented for adding a block; no error status codes
            // are listed.
            Describe["AddBlock"] = (description) => new SwaggerRouteMetadata(description)
                .With(o =>
                {
                    return o
                        .WithDescription($"Add a new block to the specified market", tag)
                        .WithRequestParameter("countryCode", "string", null, true, "Market id")
                        .WithRequestModel<ContentBlock>("body", null, true, "body")
                        .WithDefaultResponse<ContentBlock>();
                });

            // As with DeletePage, only 204 and 404 are documented and no response model is
            // declared.
            Describe["DeleteBlock"] = (description) => new SwaggerRouteMetadata(description)
                .With(o =>
                {
                    return o
                        .WithDescription($"Delete the specified block", tag)
                        .WithRequestParameter("countryCode", "string", null, true, "Market id")
                        .WithRequestParameter("id", "string", null, true, "Block id")
                        .WithResponse(Nancy.HttpStatusCode.NoContent, "The specified block has been removed")
                        .WithResponse(Nancy.HttpStatusCode.NotFound, "The specified block could not be found");
                });
        }
    }
}
