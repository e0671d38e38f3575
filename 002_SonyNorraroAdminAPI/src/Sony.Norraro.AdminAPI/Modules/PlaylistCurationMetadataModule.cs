/*
 * Attaches Swagger documentation to two Moodagent recommendation routes through Nancy's metadata
 * module mechanism. Each Describe entry is keyed by a route name and turns that route's
 * description into a SwaggerRouteMetadata, whose fluent With call adds a summary, a tag, the
 * request parameters and the response model. Nothing here handles requests; it only shapes the
 * generated API docs.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class PlaylistCurationMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public PlaylistCurationMetadataModule()
        {
            // Both routes share this tag, so they appear under one heading in the Swagger output;
            // changing the string moves both.
            const string controllerTag = "Playlist Curation";

            // The key must match the name of the route it documents for this description to be
            // attached. The fallback from streamsRegion to region is stated only in the
            // description text; nothing here enforces it.
            Describe["GetPlaylistCurationMoodagentPlaylistSuggestion"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c
                    .WithDescription("Get playlists suggestions from Moodagent based on Spotify track", new[] { controllerTag })
                    .WithRequestParameter(name: "trackUri", type: "string", required: true, description: "Spotify uri for the track")
                    .WithRequestParameter(name: "limit", type: "string")
                    .WithRequestParameter(name: "offset", type: "string")
                    .WithRequestParameter(name: "region", type: "string", required: false, description: "Used for IsSony and available regions for the track")
                    .WithRequestParameter(name: "streamsRegion", type: "string", required: false, description: "This determines which streams are counted as local. If not set it will use the region parameter value instead.")
                    .WithDefaultResponse<MoodagentPlaylistRecommendationViewModel>());

            Describe["GetPlaylistCurationMoodagentTrackSuggestion"] = description =>
                    new SwaggerRouteMetadata(description)
                        .With(c => c
                        .WithDescription("Get track suggestions from Moodagent based on Spotify playlist", new[] { controllerTag })
                        .WithRequestParameter(name: "playlistUri", type: "string", required: true, description: "Spotify uri for the playlist")
                        .WithRequestParameter(name: "limit", type: "string")
                        .WithRequestParameter(name: "offset", type: "string")
                        .WithRequestParameter(name: "region", type: "string", required: false, description: "Used for IsSony and available regions for the track")
                        .WithDefaultResponse<MoodagentTrackRecommendationViewModel>());
        }
    }
}
