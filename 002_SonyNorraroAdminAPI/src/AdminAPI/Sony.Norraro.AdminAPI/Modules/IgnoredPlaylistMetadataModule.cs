/*
 * Supplies the Swagger documentation for the three ignored-playlist routes. Each entry is keyed by
 * a route name and wraps Nancy's route description in SwaggerRouteMetadata. It then adds a summary
 * under the "Ignored playlists" group, plus the request and response models.
 */
using Nancy;
using Nancy.Extensions;
using Nancy.Metadata;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Routing;
using Nancy.Security;
using Sony.Norraro.Contracts.Entities;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class IgnoredPlaylistMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public IgnoredPlaylistMetadataModule()
        {

            // The key must match the name given as the first route indexer argument in
            // IgnoredPlaylistModule, or that route gets no documentation.
            Describe["GetIgnoredPlaylists"] = (description) => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription($"Get all ignored playlists for all music services", "Ignored playlists")
                .WithDefaultResponse<List<MusicServicePlaylistReference>>());
            // Documents the PUT body and the 400 returned when the validator rejects the
            // reference.
            Describe["AddIgnoredPlaylist"] = (description) => new SwaggerRouteMetadata(description)
                .With(c => c
                .WithDescription($"Add a playlists as ignored", "Ignored playlists")
                .WithRequestModel<MusicServicePlaylistReference>()
                .WithDefaultResponse<MusicServicePlaylistReference>()
                .WithResponse(HttpStatusCode.BadRequest, "Invalid playlist specified"));
            // Delete documents 204 instead of a default response model, because its handler
            // returns a bare status code.
            Describe["DeleteIgnoredPlaylist"] = (description) => new SwaggerRouteMetadata(description)
                .With(c => c
                .WithDescription($"Remove a playlists for the list of ignored playlists", "Ignored playlists")
                .WithRequestModel<MusicServicePlaylistReference>()
                .WithResponse(HttpStatusCode.NoContent, "Playlist has been removed from list")
                .WithResponse(HttpStatusCode.BadRequest, "Invalid playlist specified"));
        }
    }
}
