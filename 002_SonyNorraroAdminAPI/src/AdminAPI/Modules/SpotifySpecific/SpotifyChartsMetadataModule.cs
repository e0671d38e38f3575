/*
 * Supplies Swagger documentation for four Spotify chart routes, keyed by route name so
 * Nancy.Metadata can attach each entry to the route registered under the same name. Each entry
 * wraps the route description in a SwaggerRouteMetadata and fluently adds a summary with a shared
 * tag, the request parameters and the documented response type. Only documentation is produced
 * here; the values declared do not validate or change the requests the routes actually receive.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger;
using Nancy.Metadata.Swagger.Annotations;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.Core.SpotifyCharts.Data;
using System.Collections.Generic;
using Nancy.Metadata.Swagger.Core;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public class SpotifyChartsMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public SpotifyChartsMetadataModule()
        {
            // One tag for all four entries, so the Swagger UI lists them together; renaming it
            // moves every chart route to a new group.
            const string tag = "Spotify Charts";

            // Only the name isrc is given, so its type, requiredness and location fall back to the
            // library defaults, unlike the fully specified query parameters below.
            Describe["GetSpotifyTrackChartSummary"] = description => new SwaggerRouteMetadata(description).With(cfg => cfg
                .WithDescription("Get summary of chart positions in all available chart types " +
                                 "for a track, divided by region", tag)
                .WithRequestParameter("isrc")
                .WithDefaultResponse<Dictionary<string, List<TrackChartSummary>>>()
            );

            // The positional arguments are name, type, format, required flag, description and
            // location, so all four parameters here are required query-string values.
            Describe["GetChartInfoForTrack"] = description => new SwaggerRouteMetadata(description).With(cfg => cfg
                .WithDescription("Get peak (earliest and latest), first, latest and " +
                                 "current positions for one track in one chart " +
                                 "(market can be set to \"global\" for global charts).", tag)
                .WithRequestParameter("isrc", "string", null, true, null, "query")
                .WithRequestParameter("market", "string", null, true, null, "query")
                .WithRequestParameter("listType", "string", null, true, "Supported list types: \"regional\" and \"viral\"", "query")
                .WithRequestParameter("timeWindow", "string", null, true, "Supported time windows: \"daily\", \"weekly\"", "query")
                .WithDefaultResponse<Dictionary<string, List<SimpleTrackSummary>>>()
            );

            // Two market parameters have different roles: chartMarket is required and picks the
            // chart, while market is optional and, per its text, drives the track lookup and
            // IsSony.
            Describe["GetSpotifyChartsData"] = description => new SwaggerRouteMetadata(description).With(cfg => cfg
                .WithDescription("Get the specified chart with all tracks and their position.", tag)
                .WithRequestParameter("market", "string", null, false, "Get track by specified country and use for IsSony.", "query")
                .WithRequestParameter("chartMarket", "string", null, true, "Get the chart for the specified market", "query")
                .WithRequestParameter("listType", "string", null, true, "Supported list types: \"regional\" and \"viral\"", "query")
                .WithRequestParameter("timeWindow", "string", null, true, "Supported time windows: \"daily\", \"weekly\"", "query")
                .WithRequestParameter("date", "string", null, true, "Date for chart", "query")
                .WithDefaultResponse<SpotifyChartViewModel>()
            );

            // All three parameters are marked not required, unlike the chart-data entry where
            // listType and timeWindow must be given.
            Describe["GetSpotifyChartsChartTypes"] = description => new SwaggerRouteMetadata(description).With(cfg => cfg
                .WithDescription("Get available charts.", tag)
                .WithRequestParameter("market", "string", null, false, null, "query")
                .WithRequestParameter("listType", "string", null, false, "Supported list types: \"regional\" and \"viral\"", "query")
                .WithRequestParameter("timeWindow", "string", null, false, "Supported time windows: \"daily\", \"weekly\"", "query")
                .WithDefaultResponse<Dictionary<string, List<AvailableChart>>>()
            );
        }
    }
}
