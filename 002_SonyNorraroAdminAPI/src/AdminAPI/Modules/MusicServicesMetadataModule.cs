/*
 * Publishes Swagger documentation for the music service listing route, filing it under the "Music
 * Services" tag and declaring a list of MusicService as its default response.
 */
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.MusicServices.Models;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class MusicServicesMetadataModule : Nancy.Metadata.Modules.MetadataModule<Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata>
    {
        public MusicServicesMetadataModule()
        {
            var tag = "Music Services";

            // The key must match the route name registered in MusicServicesModule's Get table, or
            // this metadata is not linked to that route.
            Describe["GetMusicServices"] = description => new Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata(description)
                .With(c =>
                {
                    c.WithDescription("Get all available music services", tag)
                        .WithDefaultResponse<System.Collections.Generic.List<MusicService>>();

                    return c;
                });
        }
    }
}
