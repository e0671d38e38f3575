/*
 * Supplies Swagger documentation for five influential-playlist routes that share one tag, so they
 * appear together in the generated UI. One is an upload taking a body file with year and month,
 * and one lists markets. The other three are keyed by a market in the path: one returns the dates
 * available for that market, one returns the latest ranked playlist stats and one returns ranked
 * stats for a chosen year and month. The class only describes routes and handles no requests
 * itself.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.Core.InfluentialPlaylists;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.Stats
{
    /// <summary>
    /// Each Describe entry is a lambda that Nancy invokes with the route's description, building
    /// fresh metadata for that route.
    /// </summary>
    public class InfluentialPlaylistMetadataModule : MetadataModule<Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata>
    {
        public InfluentialPlaylistMetadataModule()
        {
            // Unlike the AdStats upload, this route documents a 202 Accepted response, so the
            // success status shown in Swagger is 202 rather than 200.
            Describe["UploadInfluentialPlaylists"] = description =>
                  new SwaggerRouteMetadata(description).With(with => with.WithDescription("Upload Influential playlists file", new[] { "Influental Playlists" })
                     .WithRequestParameter("ImportFile", "string", null, true, "AdStatsFile", "body")
                     .WithRequestParameter("year", "integer", null, true, null, "path")
               .WithRequestParameter("month", "integer", null, true, null, "path")
             .WithResponse(Nancy.HttpStatusCode.Accepted, "File has been uploaded")
               );

            // Takes no parameters; its default response schema is generated from List<string>.
            Describe["GetInfluentialPlaylistMarkets"] = description =>
            new SwaggerRouteMetadata(description).With(with => with.WithDescription("Get influential playlist markets", new[] { "Influental Playlists" }).WithDefaultResponse<List<string>>()
             );


            // market is a required path parameter, and the response model is a list of
            // TopPlaylistDate rather than the rank items used by the chart routes.
            Describe["GetInfluentialPlaylistDates"] = description =>
            new SwaggerRouteMetadata(description).With(with => with.WithRequestParameter("market", "string", null, true, "Market", "path").WithDescription("Get influential playlist dates for specified market", new[] { "Influental Playlists" }).WithDefaultResponse<List<TopPlaylistDate>>()
             );

            // Latest stats need only the market; the dated variant below adds year and month to
            // select a specific period.
            Describe["GetInfluentialPlaylistCharts"] = description =>
           new SwaggerRouteMetadata(description).With(with => with.WithRequestParameter("market", "string", null, true, "Market", "path").WithDescription("Get latest influential playlist stats", new[] { "Influental Playlists" }).WithDefaultResponse<List<PlaylistRankItem>>()
            );

            // Year and month are documented as strings here, whereas the upload route types them
            // as integers, so generated clients send them as text.
            Describe["GetInfluentialPlaylistChartsForYear"] = description =>
          new SwaggerRouteMetadata(description).With(with => with.WithRequestParameter("market", "string", null, true, "Market", "path").WithRequestParameter("year", "string", null, true, "Year", "path").WithRequestParameter("month", "string", null, true, "Month", "path").WithDescription("Get influential playlist stats for specified date", new[] { "Influental Playlists" }).WithDefaultResponse<List<PlaylistRankItem>>()
           );
        }
    }
}
