/*
 * Supplies the Swagger documentation for the AnalyzePlaylist route: a description under the
 * "Analyze Playlist" tag, a required playlistUri and an optional region query parameter, and
 * SonyTracksResponse as the default response body.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.Modules.AnalyzePlaylist.ViewModels;

namespace Sony.Norraro.AdminAPI.Modules.AnalyzePlaylist
{
    public class AnalyzePlaylistMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public AnalyzePlaylistMetadataModule()
        {
            var tag = "Analyze Playlist";

            // The indexer key is the route name, so renaming the route means renaming it here too.
            Describe["AnalyzePlaylist"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Analyze the playlist and return which tracks are owned by Sony in the specified market", tag)
                .WithRequestParameter("playlistUri", "string", null, true, "Spotify playlist uri", "query")
                .WithRequestParameter("region", "string", null, false, "Region code used for Spotify's track linking and IsSony-check", "query")
                .WithDefaultResponse<SonyTracksResponse>());
        }
    }
}
