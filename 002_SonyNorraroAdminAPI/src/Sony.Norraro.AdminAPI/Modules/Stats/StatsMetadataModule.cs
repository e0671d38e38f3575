/*
 * Supplies Swagger documentation for the stats routes. Each Describe entry is keyed by a route
 * name, and Nancy calls the matching lambda with that route's description, wrapping it in a
 * SwaggerRouteMetadata. All sixteen entries share one tag so they appear as one group. No requests
 * are handled here; it only attaches descriptive data to routes that are defined elsewhere.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;

namespace Sony.Norraro.AdminAPI.Modules.Stats
{
    /// <summary>
    /// The generic argument fixes the metadata type, so every Describe lambda here must return a
    /// SwaggerRouteMetadata.
    /// </summary>
    public class StatsMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public StatsMetadataModule()
        {
            // A single local tag keeps every entry in the same Swagger group, and changing it
            // moves the whole set at once.
            string tag = "Stats";
            // The key must equal the Name given to the route. A key that matches no route name is
            // never used, and a route with no key gets no description from this module.
            Describe["GetGenericStats"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetGenericStatsWeek"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetGenericStatsDay"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetGenericStatsMonth"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            // Market-suffixed keys are separate entries, so each variant is described
            // independently of its unsuffixed counterpart.
            Describe["GetTopPlaylistStats"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetTopPlaylistsStatsMarket"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetTopGrowingPlaylistStats"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetTopGrowingPlaylistStatsMarket"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetTopDecreasingPlaylists"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetTopDecreasingPlaylistsMarket"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetTopBuzzAccounts"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetTopBuzzAccountsMarket"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetTopPlaylistCountryStats"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetMarketOverviewStats"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            Describe["GetMarketCountryOverviewStats"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));

            // A new stats route needs its own key added here to appear under this tag.
            Describe["GetBackgroundTaskStats"] = description => new SwaggerRouteMetadata(description)
                .With(route => route.WithDescription("TODO", tag));
        }
    }
}
