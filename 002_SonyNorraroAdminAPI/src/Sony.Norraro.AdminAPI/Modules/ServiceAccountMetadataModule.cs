/*
 * Registers Swagger documentation for the service account admin routes, covering listing, adding,
 * updating and deleting accounts, all under one tag. Each Describe entry maps a route name to a
 * lambda that builds SwaggerRouteMetadata for that route and runs only when that metadata is
 * requested.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Metadata.Swagger.Core;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class ServiceAccountMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public ServiceAccountMetadataModule()
        {
            var tag = "Service Account";

            // The listing routes return ServiceAccountViewModel rather than ServiceAccount, so the
            // documented response shape differs from the body that Add and Update accept. List is
            // written with its full namespace because this file has no using for
            // System.Collections.Generic.
            Describe["GetServiceAccounts"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Get all available service accounts", new[] { tag })
            .WithDefaultResponse<System.Collections.Generic.List<ServiceAccountViewModel>>());

            Describe["GetServiceAccountsInMarket"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Get the available service accounts in the market", new[] { tag })
            .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
            .WithDefaultResponse<System.Collections.Generic.List<ServiceAccountViewModel>>()
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid market id"));

            // Delete documents NoContent for success and NotFound for an unknown id, with no
            // response body type, and both ids are required path parameters.
            Describe["DeleteServiceAccount"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Delete an existing service account", new[] { tag })
            .WithRequestParameter("serviceAccountId", "string", null, true, null, "path")
            .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
            .WithResponse(Nancy.HttpStatusCode.NoContent, "Service account has been deleted")
            .WithResponse(Nancy.HttpStatusCode.NotFound, "No service account with specified id could be found"));

            // Conflict documents that a service account is unique by its type and identifier pair,
            // and the created account comes back as a view model rather than the posted model.
            Describe["AddServiceAccount"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Add a new service account", new[] { tag })
            .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
            .WithRequestModel<ServiceAccount>("body", null, true, "body")
            .WithDefaultResponse<ServiceAccountViewModel>()
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid market id")
            .WithResponse(Nancy.HttpStatusCode.Conflict, "An existing service account with same type and identifier already exists"));

            // The description states that service type, market id and id are left unchanged by an
            // update, so changing them means adding a new account. No default response is
            // declared, so the document shows no success payload for this route.
            Describe["UpdateServiceAccount"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Update an existing service account (does not update service type, market id or id (use add))", new[] { tag })
            .WithRequestParameter("serviceAccountId", "string", null, true, null, "path")
            .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
            .WithRequestModel<ServiceAccount>("body", null, true, "body")
            .WithResponse(Nancy.HttpStatusCode.NotFound, "No service account with specified id"));
        }
    }
}
