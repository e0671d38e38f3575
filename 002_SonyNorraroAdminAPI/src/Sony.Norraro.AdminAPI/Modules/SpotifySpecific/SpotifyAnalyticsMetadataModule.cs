/*
 * Supplies Swagger documentation for one analytics route. The constructor registers a builder in
 * the inherited Describe table under the route's name. That builder adds a summary, a tag, two
 * optional query parameters and a response model. It only shapes the generated document and does
 * not change how requests are handled.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels.Graph;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    /// <summary>
    /// Metadata for swagger for <see cref="SpotifyAnalyticsModule"/>
    /// </summary>
    public class SpotifyAnalyticsMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public SpotifyAnalyticsMetadataModule()
        {
            #region Setup
            // Holding the tag in one variable keeps this route grouped under a single heading in
            // the generated document.
            var tag = "Spotify analytics";
            #endregion

            #region Market Graph
            Describe["GetSpotifyAnalyticsMarketGraph"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c.WithDescription("Get the summary of streams per market and date.", tag)
                        .WithRequestParameter("startDate", "string", example: null, required: false, description: "Start date of entries, default 30 days ago if not specified", "query")
                        .WithRequestParameter("endDate", "string", example: null, required: false, description: "End date of entries, default today if not specified", "query")
                        .WithDefaultResponse<SpotifyStreamsDataSummaryViewModel>());
            #endregion
        }
    }
}
