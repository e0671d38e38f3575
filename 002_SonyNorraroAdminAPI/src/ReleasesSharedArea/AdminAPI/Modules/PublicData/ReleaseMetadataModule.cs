/*
 * Supplies Swagger documentation for eight release-playlist routes: a get and a set route for the
 * single and album playlists of each of two streaming services. Each Describe entry is keyed by a
 * route name and returns a SwaggerRouteMetadata built with a fluent chain, so the key must match
 * the Name given to a route in the matching Nancy route module. Each route takes a required
 * countryCode path parameter. Set routes also document a required request body of the same view
 * model type that every route returns.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels;

namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
    /// <summary>
    /// Nancy.Metadata builds this module and queries its Describe table when generating API docs,
    /// so the constructor is the only place routes are registered.
    /// </summary>
    public class ReleaseMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public ReleaseMetadataModule()
        {
            // One shared tag groups all eight routes under a single "Releases" section of the
            // Swagger output.
            const string tag = "Releases";
            // The fluent arguments are the parameter name, type, format (null), required flag
            // (true), description and location ("path").
            this.Describe["GetSpotifyReleasesSinglePlaylist"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("Get Spotify playlist used for getting single releases", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithDefaultResponse<SpotifyUriViewModel>());

            // Both body arguments are "body": the first is the model name and the last is its
            // location, with null description and required set to true.
            this.Describe["SetSpotifyReleasesSinglePlaylist"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("Set Spotify playlist used for getting single releases", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithRequestModel<SpotifyUriViewModel>("body", null, true, "body")
                .WithDefaultResponse<SpotifyUriViewModel>());

            // The album routes repeat the single routes with the same parameter and model, so a
            // change to one pair usually belongs in the other.
            this.Describe["GetSpotifyReleasesAlbumPlaylist"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("Get Spotify playlist used for getting album releases", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithDefaultResponse<SpotifyUriViewModel>());

            this.Describe["SetSpotifyReleasesAlbumPlaylist"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("Set Spotify playlist used for getting album releases", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithRequestModel<SpotifyUriViewModel>("body", null, true, "body")
                .WithDefaultResponse<SpotifyUriViewModel>());



            // The Deezer routes mirror the Spotify ones, but both request and response use
            // DeezerPlaylistIdViewModel instead of SpotifyUriViewModel.
            this.Describe["GetDeezerReleasesSinglePlaylist"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("Get Deezer playlist used for getting single releases", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithDefaultResponse<DeezerPlaylistIdViewModel>());

            // A route with this key accepts a DeezerPlaylistIdViewModel body and returns the same
            // type.
            this.Describe["SetDeezerReleasesSinglePlaylist"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("Get Deezer playlist used for getting single releases", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithRequestModel<DeezerPlaylistIdViewModel>("body", null, true, "body")
                .WithDefaultResponse<DeezerPlaylistIdViewModel>());

            this.Describe["GetDeezerReleasesAlbumPlaylist"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("Get Deezer playlist used for getting album releases", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithDefaultResponse<DeezerPlaylistIdViewModel>());

            // This is the last registered route, so the Describe table holds exactly eight release
            // entries.
            this.Describe["SetDeezerReleasesAlbumPlaylist"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("Get Deezer playlist used for getting albumreleases", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithRequestModel<DeezerPlaylistIdViewModel>("body", null, true, "body")
                .WithDefaultResponse<DeezerPlaylistIdViewModel>());
        }
    }
}
