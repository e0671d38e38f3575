/*
 * Supplies the Swagger description for the Spotify artist lookup route: one required string
 * parameter for the artist id, and the artist view model as the documented response. The Describe
 * key must equal the route name registered in SpotifyArtistModule for Nancy.Metadata to link the
 * two.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public class SpotifyArtistMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public SpotifyArtistMetadataModule()
        {
            Describe["GetSpotifyArtistInfo"] = description => new SwaggerRouteMetadata(description).With
            (c => c.WithDescription("Get info for the specified spotify artist", "Spotify artist")
                    .WithRequestParameter("artistId", "string", null, true, "Spotify artist Id")
                    .WithDefaultResponse<SpotifyArtistViewModel>()
            );
        }
    }
}
