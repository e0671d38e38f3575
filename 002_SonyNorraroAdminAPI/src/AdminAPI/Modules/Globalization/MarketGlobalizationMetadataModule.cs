/*
 * Supplies Swagger documentation for the per-market globalization routes, which cover keys and the
 * translations stored against those keys for a market. Each Describe entry maps a route name to a
 * SwaggerRouteMetadata with a summary under a shared tag, the expected request parameters or
 * model, and the documented responses. Keys are addressed by three query values (Key, context and
 * apiConsumerId), and translations also by the countryCode path segment. The nested request and
 * result types come from MarketGlobalizationModule, so their Swagger schemas follow that module's
 * definitions.
 */
using Nancy;
using Newtonsoft.Json;
using Sony.Norraro.Globalization.v3;
using System.Collections.Generic;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Fluent;

namespace Sony.Norraro.AdminAPI.Modules.Globalization
{
    public class MarketGlobalizationMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public MarketGlobalizationMetadataModule()
        {
            // This tag differs from the plain globalization tag, so these routes appear under
            // their own group in Swagger.
            var tag = "Market Globalization";

            Describe["GetMarketGlobalizationKeys"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Get all available keys", tag)
                            .WithDefaultResponse<List<MarketGlobalizationKey>>());


            // The whole MarketGlobalizationKey is documented as the request body, unlike the plain
            // globalization module, which takes a single key string.
            Describe["AddMarketGlobalizationKey"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Add a new globalization key", tag)
                            .WithRequestModel<MarketGlobalizationKey>()
                            .WithResponse(HttpStatusCode.Accepted, "Key has been added"));

            // All three query parameters are marked required and together identify one key; the
            // name Key is capitalised exactly as callers must send it.
            Describe["DeleteMarketGlobalizationKey"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Delete an existing globalization key", tag)
                            .WithRequestParameter("Key", "string", null, true, null, "query")
                            .WithRequestParameter("context", "string", null, true, null, "query")
                            .WithRequestParameter("apiConsumerId", "string", null, true, null, "query")
                            .WithResponse(HttpStatusCode.Accepted, "Key has been removed")
                            .WithResponse(HttpStatusCode.BadRequest, "Missing or invalid key specified"));

            Describe["GetMarketGlobalizationValues"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Get all translations in the market", tag)
                            .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                            .WithDefaultResponse<List<MarketGlobalizationModule.GlobalizationResult>>());

            Describe["AddMarketGlobalizationValue"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Add a translation for a key in the specified market", tag)
                            .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                            .WithRequestModel<MarketGlobalizationModule.GlobalizationUpdate>()
                            .WithResponse(HttpStatusCode.Accepted, "Translation has been saved")
                            .WithResponse(HttpStatusCode.BadRequest, "Missing or invalid request parameters"));

            // Batch variant of the single-value route above: it uses the same countryCode path
            // segment, but the body is the GlobalizationUpdates model and only the 400 response is
            // documented.
            Describe["AddMarketGlobalizationValues"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Add translations to multiple keys in the specified market", tag)
                            .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                            .WithRequestModel<MarketGlobalizationModule.GlobalizationUpdates>()
                            .WithResponse(HttpStatusCode.BadRequest, "Missing or invalid request parameters"));

            // Takes the same three key-identifying query parameters as the key deletion route plus
            // countryCode, so it targets one key's translation within one market.
            Describe["DeleteMarketGlobalizationValues"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Delete the translation for the specified key", tag)
                            .WithRequestParameter("Key", "string", null, true, null, "query")
                            .WithRequestParameter("context", "string", null, true, null, "query")
                            .WithRequestParameter("apiConsumerId", "string", null, true, null, "query")
                            .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                            .WithResponse(HttpStatusCode.Accepted, "Translation has been deleted"));
        }
    }
}
