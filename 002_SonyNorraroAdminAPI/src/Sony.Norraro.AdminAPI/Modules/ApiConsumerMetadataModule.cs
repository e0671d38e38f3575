/*
 * Documents the five API Consumer routes for Swagger through Nancy's metadata system: listing,
 * adding, getting one, updating and deleting. Each Describe entry is keyed by a route name, and
 * Nancy attaches the metadata to the route registered under that same name. The lambda wraps the
 * route description in SwaggerRouteMetadata and chains the description, tag, request and response
 * details onto it. All five entries share the "API Consumer" tag, so they are grouped together in
 * the generated documentation.
 */
using System.Collections.Generic;
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.ApiConsumer;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class ApiConsumerMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public ApiConsumerMetadataModule()
        {
            // The list route declares only a default response, a list of ApiConsumer, and takes no
            // parameters.
            Describe["GetApiConsumers"] = description => new SwaggerRouteMetadata(description)
                .With(configurator => configurator
                    .WithDescription("Get the available API Consumers", "API Consumer")
                    .WithDefaultResponse<List<Sony.Norraro.ApiConsumer.ApiConsumer>>()
                );

            // The new consumer comes in the request body, and the route returns the stored
            // ApiConsumer. A 400 is documented for an invalid consumer.
            Describe["AddApiConsumers"] = description => new SwaggerRouteMetadata(description)
                .With(configurator => configurator
                    .WithDescription("Add a new API Consumer", "API Consumer")
                    .WithRequestModel<Sony.Norraro.ApiConsumer.ApiConsumer>("body")
                    .WithDefaultResponse<Sony.Norraro.ApiConsumer.ApiConsumer>()
                    .WithResponse(HttpStatusCode.BadRequest, "If no valid API Consumer specified")
                );

            // The id is a required string taken from the URL path, with null as its format. The
            // response is a single ApiConsumer, or 400 for an invalid id.
            Describe["GetSingleApiConsumer"] = description => new SwaggerRouteMetadata(description)
                .With(configurator => configurator
                    .WithDescription("Get a specific API Consumer", "API Consumer")
                    .WithRequestParameter("id", "string", null, true, "Id of the API Consumer", "path")
                    .WithDefaultResponse<Sony.Norraro.ApiConsumer.ApiConsumer>()
                    .WithResponse(HttpStatusCode.BadRequest, "If no valid API Consumer Id is specified")
                );

            // Update takes both the path id and an ApiConsumer body, so clients send the full
            // model, not just changed fields.
            Describe["UpdateApiConsumer"] = description => new SwaggerRouteMetadata(description)
                .With(configurator => configurator
                    .WithDescription("Update a specific API Consumer", "API Consumer")
                    .WithRequestParameter("id", "string", null, true, "Id of the API Consumer", "path")
                    .WithRequestModel<Sony.Norraro.ApiConsumer.ApiConsumer>("body")
                    .WithDefaultResponse<Sony.Norraro.ApiConsumer.ApiConsumer>()
                    .WithResponse(HttpStatusCode.BadRequest, "If no valid API Consumer Id is specified")
                );
            
            // No default response model is declared here: a successful delete is documented only
            // as 204 No Content.
            Describe["DeleteApiConsumer"] = description => new SwaggerRouteMetadata(description)
                .With(configurator => configurator
                    .WithDescription("Delete a specific API Consumer", "API Consumer")
                    .WithRequestParameter("id", "string", null, true, "Id of the API consumer", "path")
                    .WithResponse(HttpStatusCode.NoContent, "API Consumer has been deleted")
                    .WithResponse(HttpStatusCode.BadRequest, "If no valid API Consumer Id is specified")
                );
        }
    }
}
