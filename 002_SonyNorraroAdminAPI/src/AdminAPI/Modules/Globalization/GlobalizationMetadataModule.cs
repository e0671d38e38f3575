/*
 * Supplies Swagger documentation for the globalization routes. Each Describe entry is keyed by a
 * route name and builds a SwaggerRouteMetadata from Nancy's route description. It adds a summary
 * under one shared tag, the route's request parameters and its documented responses. Nothing here
 * handles requests, and an entry only takes effect for a route whose name matches its key.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.Globalization;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.Globalization
{
    public class GlobalizationMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public GlobalizationMetadataModule()
        {
            // Shared tag that groups all six routes together in the generated Swagger output.
            var tag = "Globalization";

            Describe["GetGlobalizationLanguages"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Get available languages", tag)
                            .WithResponse(HttpStatusCode.OK, "List of name and code for language"));

            Describe["GetGlobalizationKeys"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Get all available globalization keys", tag)
                            .WithDefaultResponse<List<GlobalizationKey>>());

            // The key arrives as a required string in the request body, and both failure cases are
            // documented under status 400.
            Describe["AddGlobalizationKey"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Add a new globalization key", tag)
                            .WithRequestParameter("key", "string", null, true, null, "body")
                            .WithResponse(HttpStatusCode.BadRequest, "Mising or invalid key")
                            .WithResponse(HttpStatusCode.BadRequest, "Key already exists"));

            // keyId is a required path segment, and success is documented as 202 Accepted rather
            // than 200.
            Describe["DeleteGlobalizationKey"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Delete an existing globalization key", tag)
                            .WithRequestParameter("keyId", "string", null, true, "Id of key", "path")
                            .WithResponse(HttpStatusCode.Accepted, "Key removed"));

            Describe["GetGlobalizationValues"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Get the globalizations for the specified culture", tag)
                            .WithRequestParameter("cultureValue", "string", null, true, null, "path")
                            .WithResponse(HttpStatusCode.BadRequest, "Missing or invalid culture"));

            // The request model is the type nested in GlobalizationModule, while the documented
            // response is a list of the GlobalizationValue type from the
            // Sony.Norraro.Globalization namespace, so request and response use different types.
            Describe["AddGlobalizationValues"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Add the globalization values for the existing keys and specified culture", tag)
                            .WithRequestParameter("cultureValue", "string", null, true, null, "path")
                            .WithRequestModel<GlobalizationModule.GlobalizationValue>()
                            .WithDefaultResponse<List<GlobalizationValue>>()
                            .WithResponse(HttpStatusCode.BadRequest, "Missing or invalid request parameters"));
        }
    }
}
