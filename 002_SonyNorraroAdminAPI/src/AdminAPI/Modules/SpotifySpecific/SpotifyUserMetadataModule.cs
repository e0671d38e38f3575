/*
 * Supplies the Swagger description for the Spotify user lookup route under a "Spotify user" tag: a
 * required user URI parameter, and SpotifyUserViewModel as the response schema. It is attached by
 * matching the route name GetSpotifyUserInfo.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public class SpotifyUserMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public SpotifyUserMetadataModule()
        {
            const string tag = "Spotify user";
            Describe["GetSpotifyUserInfo"] = description => new SwaggerRouteMetadata(description).With
            (c => c.WithDescription("Get info for the specified spotify user", tag)
                    .WithRequestParameter("userUri", "string", null, true, "Spotify User URI")
                    .WithDefaultResponse<SpotifyUserViewModel>()
            );
        }
    }
}
