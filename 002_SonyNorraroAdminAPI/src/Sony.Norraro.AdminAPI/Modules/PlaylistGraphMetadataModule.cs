/*
 * Supplies Swagger documentation for ten graph routes, six for a single playlist and four for a
 * market. Each Describe entry is keyed by route name and turns the route description into a
 * SwaggerRouteMetadata whose fluent With call records a summary, the shared tag, the request
 * parameters and the response model. Playlist routes take a required playlistUri plus optional
 * startDate and endDate. Market routes replace playlistUri with a required countryCode declared as
 * a path parameter. The 30-day and today date defaults appear only in description text, so the
 * route handlers decide what an omitted date means.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels.Graph;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    /// The generic argument fixes SwaggerRouteMetadata as the metadata type, so every Describe
    /// lambda below must return one.
    /// </summary>
    public class PlaylistGraphMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        /// <summary>
        /// The constructor only stores the lambdas in Describe; each runs when metadata for its
        /// route is requested, not at construction.
        /// </summary>
        public PlaylistGraphMetadataModule()
        {
            // Every route below uses this single tag, so all ten appear together in one Swagger
            // group.
            const string controllerTag = "Playlist graphs";

            // The three parameters declared here recur unchanged in the next five playlist routes,
            // with only playlistUri required. A change to one parameter's wording or requiredness
            // has to be repeated in each entry, because no helper shares them.
            Describe["PlaylistStreamsGraph"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c
                    .WithDescription("Get the number of streams from the playlist during the specified time period",
                        new[] { controllerTag })
                    .WithRequestParameter(name: "playlistUri", type: "string", required: true,
                        description: "Spotify uri for the playlist")
                    .WithRequestParameter(name: "startDate", type: "string", required: false,
                        description: "Start date of entries, default 30 days ago if not specified")
                    .WithRequestParameter(name: "endDate", type: "string", required: false,
                        description: "End date of entries, default today if not specified")
                    .WithDefaultResponse<StreamsGraphViewModel>());

            // This route documents the same response model as PlaylistStreamsGraph, so the docs
            // show unique-user counts in the StreamsGraphViewModel shape rather than in a separate
            // users model.
            Describe["PlaylistUsersGraph"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c
                        .WithDescription(
                            "Get the number of unique users who have streamed from the playlist during the specified time period",
                            new[] { controllerTag })
                        .WithRequestParameter(name: "playlistUri", type: "string", required: true,
                            description: "Spotify uri for the playlist")
                        .WithRequestParameter(name: "startDate", type: "string", required: false,
                            description: "Start date of entries, default 30 days ago if not specified")
                        .WithRequestParameter(name: "endDate", type: "string", required: false,
                            description: "End date of entries, default today if not specified")
                        .WithDefaultResponse<StreamsGraphViewModel>());

            // This route documents a ratio rather than a count: the description defines it as
            // streams divided by unique users. It gets its own series model,
            // StreamsPerUserSeriesViewModel, instead of StreamsGraphViewModel.
            Describe["PlaylistStreamsPerUsersGraph"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c
                        .WithDescription(
                            "Get the number of streams divided by unique users who have streamed from the playlist during the specified time period",
                            new[] { controllerTag })
                        .WithRequestParameter(name: "playlistUri", type: "string", required: true,
                            description: "Spotify uri for the playlist")
                        .WithRequestParameter(name: "startDate", type: "string", required: false,
                            description: "Start date of entries, default 30 days ago if not specified")
                        .WithRequestParameter(name: "endDate", type: "string", required: false,
                            description: "End date of entries, default today if not specified")
                        .WithDefaultResponse<StreamsPerUserSeriesViewModel>());

            // Followers share FollowersGraphViewModel with MarketFollowersGraph below, so a change
            // to that model alters the documented response of both routes.
            Describe["PlaylistFollowersGraph"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c
                        .WithDescription(
                            "Get the number of followers for the playlist during the specified time period",
                            new[] { controllerTag })
                        .WithRequestParameter(name: "playlistUri", type: "string", required: true,
                            description: "Spotify uri for the playlist")
                        .WithRequestParameter(name: "startDate", type: "string", required: false,
                            description: "Start date of entries, default 30 days ago if not specified")
                        .WithRequestParameter(name: "endDate", type: "string", required: false,
                            description: "End date of entries, default today if not specified")
                        .WithDefaultResponse<FollowersGraphViewModel>());

            // This route reports a position in browse categories rather than a count. Its
            // response, BrowseGraphViewModel, is used by no other route in this module.
            Describe["PlaylistBrowseGraph"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c
                        .WithDescription(
                            "Get the position of the playlist in browse categories during the specified time period",
                            new[] { controllerTag })
                        .WithRequestParameter(name: "playlistUri", type: "string", required: true,
                            description: "Spotify uri for the playlist")
                        .WithRequestParameter(name: "startDate", type: "string", required: false,
                            description: "Start date of entries, default 30 days ago if not specified")
                        .WithRequestParameter(name: "endDate", type: "string", required: false,
                            description: "End date of entries, default today if not specified")
                        .WithDefaultResponse<BrowseGraphViewModel>());

            // This route documents three figures at once, total tracks, Sony tracks and their
            // percentage, all in SonyPercentageGraphViewModel. The date parameters follow the same
            // optional pattern as the other playlist routes.
            Describe["PlaylistSonyPercentage"] = description =>
                    new SwaggerRouteMetadata(description)
                        .With(c => c
                            .WithDescription(
                                "Get total track amount, sony track amount and sony track percentage of the playlist during the specified time period",
                                new[] { controllerTag })
                            .WithRequestParameter(name: "playlistUri", type: "string", required: true,
                                description: "Spotify uri for the playlist")
                            .WithRequestParameter(name: "startDate", type: "string", required: false,
                                description: "Start date of entries, default 30 days ago if not specified")
                            .WithRequestParameter(name: "endDate", type: "string", required: false,
                                description: "End date of entries, default today if not specified")
                            .WithDefaultResponse<SonyPercentageGraphViewModel>());

            // This is the first market route. countryCode is marked paramType path, so Swagger
            // shows it as part of the URL, and startDate and endDate are marked query explicitly
            // here. The three market routes after this one leave paramType unset on the dates, so
            // where those parameters appear falls to the builder's default.
            Describe["MarketStreamsGraph"] = description =>
                    new SwaggerRouteMetadata(description)
                        .With(c => c
                        .WithDescription("Gets streams for the defined market, for all days specified. Divided into streams from all playlists, and streams from local playlists",
                        new[] { controllerTag })
                        .WithRequestParameter(name: "countryCode", type: "string", required: true,
                            description: "Market Id", paramType: "path")
                        .WithRequestParameter(name: "startDate", type: "string", required: false,
                                    description: "Start date of entries, default 30 days ago if not specified", paramType: "query")
                        .WithRequestParameter(name: "endDate", type: "string", required: false,
                                    description: "End date of entries, default today if not specified", paramType: "query")
                        .WithDefaultResponse<StreamsSeriesViewModel>());

            // The parameters match MarketStreamsGraph apart from the unset paramType on the dates.
            // The response is the same StreamsSeriesViewModel, although this route documents users
            // rather than streams.
            Describe["MarketUsersGraph"] = description =>
                    new SwaggerRouteMetadata(description)
                        .With(c => c
                        .WithDescription("Gets users for the defined market, for all days specified. Divided into users from all playlists, and users from local playlists",
                        new[] { controllerTag })
                        .WithRequestParameter(name: "countryCode", type: "string", required: true,
                            description: "Market Id", paramType: "path")
                        .WithRequestParameter(name: "startDate", type: "string", required: false,
                                    description: "Start date of entries, default 30 days ago if not specified")
                        .WithRequestParameter(name: "endDate", type: "string", required: false,
                                    description: "End date of entries, default today if not specified")
                        .WithDefaultResponse<StreamsSeriesViewModel>());

            // Streams per user for a market is documented with StreamsSeriesViewModel. The
            // playlist-level ratio route uses StreamsPerUserSeriesViewModel instead.
            Describe["MarketStreamsPerUserGraph"] = description =>
                    new SwaggerRouteMetadata(description)
                        .With(c => c
                        .WithDescription("Gets streams per user for the defined market, for all days specified. Divided into users and streams from all playlists, and from local playlists",
                        new[] { controllerTag })
                        .WithRequestParameter(name: "countryCode", type: "string", required: true,
                            description: "Market Id", paramType: "path")
                        .WithRequestParameter(name: "startDate", type: "string", required: false,
                                    description: "Start date of entries, default 30 days ago if not specified")
                        .WithRequestParameter(name: "endDate", type: "string", required: false,
                                    description: "End date of entries, default today if not specified")
                        .WithDefaultResponse<StreamsSeriesViewModel>());

            // This is the market counterpart of PlaylistFollowersGraph: the countryCode path
            // parameter replaces playlistUri, and the response model is the same
            // FollowersGraphViewModel.
            Describe["MarketFollowersGraph"] = description =>
                    new SwaggerRouteMetadata(description)
                        .With(c => c
                        .WithDescription("Get the number of followers for the playlists in the defined market during the specified time period",
                        new[] { controllerTag })
                        .WithRequestParameter(name: "countryCode", type: "string", required: true,
                            description: "Market Id", paramType: "path")
                        .WithRequestParameter(name: "startDate", type: "string", required: false,
                                    description: "Start date of entries, default 30 days ago if not specified")
                        .WithRequestParameter(name: "endDate", type: "string", required: false,
                                    description: "End date of entries, default today if not specified")
                        .WithDefaultResponse<FollowersGraphViewModel>());
        }
    }
}
