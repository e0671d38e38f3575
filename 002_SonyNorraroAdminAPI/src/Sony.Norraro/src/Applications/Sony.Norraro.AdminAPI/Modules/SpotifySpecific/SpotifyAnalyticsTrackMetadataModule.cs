/*
 * Supplies Swagger documentation for three Spotify analytics routes through Nancy.Metadata. Nancy
 * pairs a metadata module with its route module by the name prefix, and it looks up each Describe
 * entry by route name. If a route is renamed, or a key here does not match a route name exactly,
 * that route loses its documentation. The descriptions, parameter lists and response types
 * registered here only document the routes. No request passes through this code.
 */
namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    using Nancy.Bootstrapper;
    using Nancy.Metadata.Modules;
    using Nancy.Metadata.Swagger;
    using Nancy.Metadata.Swagger.Core;
    using Sony.Norraro.AdminAPI.Modules.TrackPlaylistAdds.ViewModels;
    using Sony.Norraro.AdminAPI.ViewModels.Spotify;
    using Sony.Norraro.AdminAPI.ViewModels.Spotify.Analytics;
    using Nancy.Metadata.Swagger.Fluent;

    public class SpotifyAnalyticsTrackMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public SpotifyAnalyticsTrackMetadataModule()
        {
            // Shared Swagger tag, so all three routes are grouped together in the generated
            // documentation.
            var tag = "Spotify analytics";

            // Only isrc is marked required. The date defaults stated in these texts describe the
            // route's behaviour to clients; this module does not apply them itself.
            this.Describe["GetSpotifyAnalyticsTrackSavesAndSkips"] =
                description => new SwaggerRouteMetadata(description).With(
                    c => c.WithDescription("Get a list of the saves and skips per date for the specified tracks in the date period.", tag)
                        .WithRequestParameter("isrc", "string", description: "Isrc, possible to specify multiple parameters or comma separated values.", isRequired: true)
                        .WithRequestParameter("startDate", "string", description: "Start date of entries, default 30 days ago if not specified")
                        .WithRequestParameter("endDate", "string", description: "End date of entries, default today if not specified")
                        .WithRequestParameter("countryCode", "string", description: "Filter by country")
                        .WithDefaultResponse<SpotifyTrackStreamViewModel>());

            this.Describe["GetSpotifyAnalyticsTrackDemographics"] =
                description => new SwaggerRouteMetadata(description).With(
                    c => c.WithDescription("Get the streams per demographic and date for the specified tracks in the date period.", tag)
                        .WithRequestParameter("isrc", "string", description: "Isrc, possible to specify multiple parameters or comma separated values.", isRequired: true)
                        .WithRequestParameter("startDate", "string", description: "Start date of entries, default 30 days ago if not specified")
                        .WithRequestParameter("endDate", "string", description: "End date of entries, default today if not specified")
                        .WithRequestParameter("countryCode", "string", description: "Filter by country")
                        .WithDefaultResponse<SpotifyTrackStreamViewModel>());

            // Unlike the other two routes, this one documents an extra licensor filter and
            // declares SpotifyAnalyticsTrackStreamViewModel as its response type.
            this.Describe["GetSpotifyAnalyticsTrackStreams"] =
                description => new SwaggerRouteMetadata(description).With(
                    c => c.WithDescription("Gets streams for specified tracks within the date period.", tag)
                        .WithRequestParameter("isrc", "string", description: "Isrc, possible to specify multiple parameter or comma separated values.", isRequired: true)
                        .WithRequestParameter("startDate", "string", description: "Start date of entries, default 30 days ago if not specified")
                        .WithRequestParameter("endDate", "string", description: "End date of entries, default today if not specified")
                        .WithRequestParameter("countryCode", "string", description: "Filter by country")
                        .WithRequestParameter("licensor", "string", description: "Filter by licensor (sony, dalrefen, smejintl, theorchard)")
                        .WithDefaultResponse<SpotifyAnalyticsTrackStreamViewModel>());
        }
    }
}
