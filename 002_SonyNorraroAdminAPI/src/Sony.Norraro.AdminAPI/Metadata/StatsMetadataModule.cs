/*
 * Supplies Swagger documentation for thirteen playlist trend routes, all grouped under one shared
 * tag. Most routes come in pairs: a JSON variant and an Excel variant. The JSON variants are
 * mostly documented with a default response mapping dates to nullable counts. The Excel variants
 * are documented only as a 200 response carrying CSV data. Nearly every route takes a required
 * countryCode path parameter plus required startDate and endDate query strings. The two
 * selected-playlist routes replace countryCode with a comma-separated playlistId query parameter.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using System;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.Stats
{
    /// <summary>
    /// Every entry is registered in the constructor, so adding a documented route means adding one
    /// more Describe entry keyed by that route's name.
    /// </summary>
    public class PlaylistStatsMetadataModule : MetadataModule<Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata>
    {
        public PlaylistStatsMetadataModule()
        {
          
            // Captured by every lambda below, so changing this one string regroups all thirteen
            // routes in the Swagger UI.
            var tag = "Tag Category";
           

            // Dictionary<DateTime, uint?> documents each date mapped to a count that may be null;
            // startDate and endDate are plain strings, so the schema enforces no date format.
            Describe["GetBuzzPlaylistsTrend"] = description =>
                 new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag })
                 .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
                 .WithRequestParameter("startDate", "string", null, true, null, "query")
                 .WithRequestParameter("endDate", "string", null, true, null, "query")
                 .WithDefaultResponse<Dictionary<System.DateTime, uint?>>()
                 ); 
            // Excel twin of the route above, with the same three parameters, but its 200 response
            // is described as CSV text with no schema model.
            Describe["GetBuzzPlaylistsTrendExcel"] = description =>
                 new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag })
                 .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
                  .WithRequestParameter("startDate", "string", null, true, null, "query")
                 .WithRequestParameter("endDate", "string", null, true, null, "query")
                 .WithResponse(Nancy.HttpStatusCode.OK, "CSV data")
                 );

            // Parameters and response shape match GetBuzzPlaylistsTrend; the metadata declares no
            // user parameter.
            Describe["GetBuzzPlaylistsTrendForUser"] = description =>
                 new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag })
                 .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
                 .WithRequestParameter("startDate", "string", null, true, null, "query")
                 .WithRequestParameter("endDate", "string", null, true, null, "query")
                 .WithDefaultResponse<Dictionary<System.DateTime, uint?>>()
                 );
            // CSV counterpart of the per-user trend, keeping the identical countryCode, startDate
            // and endDate requirements.
            Describe["GetBuzzPlaylistsTrendForUserExcel"] = description =>
                 new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag })
                  .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
                  .WithRequestParameter("startDate", "string", null, true, null, "query")
                 .WithRequestParameter("endDate", "string", null, true, null, "query")
                 .WithResponse(Nancy.HttpStatusCode.OK, "CSV data")
                 );
            // Company-scoped buzz route; like the user variant, it declares no company parameter,
            // only the market and the date range.
            Describe["GetBuzzPlaylistForCompany"] = description =>
                 new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag })
               .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
                  .WithRequestParameter("startDate", "string", null, true, null, "query")
                 .WithRequestParameter("endDate", "string", null, true, null, "query")
                 .WithDefaultResponse<Dictionary<System.DateTime, uint?>>()
                 );
            // CSV counterpart of the company buzz route, with the same required parameters.
            Describe["GetBuzzPlaylistForCompanyExcel"] = description =>
                 new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag })
               .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
                  .WithRequestParameter("startDate", "string", null, true, null, "query")
                 .WithRequestParameter("endDate", "string", null, true, null, "query")
                 .WithResponse(Nancy.HttpStatusCode.OK, "CSV data")
                 );
            // Trend across all playlists in a market, documented with the same date-to-count map
            // as the buzz routes.
            Describe["GetAllPlaylistsTrend"] = description =>
                 new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag })
               .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
                  .WithRequestParameter("startDate", "string", null, true, null, "query")
                 .WithRequestParameter("endDate", "string", null, true, null, "query")
                 .WithDefaultResponse<Dictionary<System.DateTime, uint?>>()
                 );
            // CSV counterpart of the all-playlists trend.
            Describe["GetAllPlaylistsTrendExcel"] = description =>
                 new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag })
               .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
                  .WithRequestParameter("startDate", "string", null, true, null, "query")
                 .WithRequestParameter("endDate", "string", null, true, null, "query")
                 .WithResponse(Nancy.HttpStatusCode.OK, "CSV data")
                 );
            // Per-country trend; countryCode still arrives in the path, and the date range arrives
            // as query strings.
            Describe["GetPlaylistPerCountryTrend"] = description =>
                 new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag })
               .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
                  .WithRequestParameter("startDate", "string", null, true, null, "query")
                 .WithRequestParameter("endDate", "string", null, true, null, "query")
                 .WithDefaultResponse<Dictionary<System.DateTime, uint?>>()
                 );
            // CSV counterpart of the per-country trend.
            Describe["GetPlaylistPerCountryTrendExcel"] = description =>
                 new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag })
               .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
                  .WithRequestParameter("startDate", "string", null, true, null, "query")
                 .WithRequestParameter("endDate", "string", null, true, null, "query")
                 .WithResponse(Nancy.HttpStatusCode.OK, "CSV data")
                 );
            // The only route in this module without an Excel variant; otherwise it is documented
            // exactly like the other market trends.
            Describe["GetMarketPlaylistTrends"] = description =>
                 new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag })
                .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
                .WithRequestParameter("startDate", "string", null, true, null, "query")
                .WithRequestParameter("endDate", "string", null, true, null, "query")
                .WithDefaultResponse<Dictionary<System.DateTime, uint?>>()
                );
            // playlistId replaces countryCode and travels in the query as one comma-separated
            // string, for example "a,b,c". No response type is declared for this route, so Swagger
            // shows no model for it.
            Describe["GetSelectedPlaylistsTrend"] = description =>
                new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag }).WithRequestParameter("playlistId", "string", null, true, "comma separated playlist ids", "query")
                .WithRequestParameter("startDate", "string", null, true, null, "query")
                .WithRequestParameter("endDate", "string", null, true, null, "query")
                );
            // CSV counterpart of the selected-playlists trend, taking the same comma-separated
            // playlistId and date range.
            Describe["GetSelectedPlaylistsTrendExcel"] = description =>
                 new SwaggerRouteMetadata(description).With(with => with.WithDescription("TODO", new[] { tag })
                .WithRequestParameter("playlistId", "string", null, true, "comma separated playlist ids", "query")
                .WithRequestParameter("startDate", "string", null, true, null, "query")
                .WithRequestParameter("endDate", "string", null, true, null, "query")
                .WithResponse(Nancy.HttpStatusCode.OK, "CSV data")
                );

        }
    }
}
