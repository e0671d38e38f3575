/*
 * Registers Swagger metadata for the UploadAdStats route under the AdStats tag, declaring three
 * required parameters: a string body parameter named ImportFile plus integer year and month taken
 * from the path.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;

namespace Sony.Norraro.AdminAPI.Modules.Stats
{
    public class AdStatsMetadataModule : MetadataModule<Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata>
    {
        public AdStatsMetadataModule()
        {
            // No response is declared for this route, so Swagger shows only the default for it;
            // the parameters themselves are all marked required.
            Describe["UploadAdStats"] = description =>
                  new SwaggerRouteMetadata(description).With(with => with.WithDescription("Upload AdStats file", new[] { "AdStats" })
                  .WithRequestParameter("ImportFile", "string", null, true, "AdStatsFile", "body")
                .WithRequestParameter("year", "integer", null, true, null, "path")
               .WithRequestParameter("month", "integer", null, true, null, "path"));
        }
    }
}
