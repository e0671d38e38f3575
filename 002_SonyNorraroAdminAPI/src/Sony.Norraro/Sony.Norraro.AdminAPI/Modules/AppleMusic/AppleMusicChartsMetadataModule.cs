/*
 * Describes the Swagger documentation for the Apple Music chart endpoints. Each entry pairs a
 * route name with its description, its query or path parameters and the response type it returns.
 * The registrations run in the constructor, and Nancy matches each key against the name a route is
 * registered under. A key that names no route documents nothing.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Sony.Norraro.AdminAPI.ViewModels.AppleMusic.Chart;
using Sony.Norraro.AppleMusic.Data;
using System.Collections.Generic;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Metadata.Swagger.Model;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
    public class AppleMusicChartsMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public AppleMusicChartsMetadataModule()
        {
            // The ISRC is the only required query parameter in this module. The response is keyed
            // by a string, with a list of chart summaries under each key.
            Describe["AppleMusicChartsForTrack"] = (description) => new SwaggerRouteMetadata(description).With(c =>
                    c.WithDescription("Get a summary for the chart status in all countries for the specified.", new[] { "Apple Music charts" })
                        .WithRequestParameter("isrc", "string", null, true, "ISRC of track", "query")
                        .WithDefaultResponse<Dictionary<string, List<AppleMusicTrackChartSummaryViewModel>>>());

            // All five filters are optional query parameters, so omitting every one of them
            // requests all stored charts. For genreId, the literal text 'null' selects non-genre
            // charts, which is different from leaving the parameter out.
            Describe["AppleMusicAvailableCharts"] = (description) => new SwaggerRouteMetadata(description).With(c =>
                c.WithDescription("Get all stored charts for the given combination of search parameters.", new[] { "Apple Music charts" })
                    .WithRequestParameter("country", "string", null, false, "Only include charts for the specified country", "query")
                    .WithRequestParameter("date", "string", null, false, "Only include charts for the specified date", "query")
                    .WithRequestParameter("chartType", "string", null, false, "Only include charts for the specified chartType. Possible values: Songs, Albums, MusicVideos.", "query")
                    .WithRequestParameter("chartName", "string", null, false, "Only include charts for the specified chartName. Currently only 'most-played'.", "query")
                    .WithRequestParameter("genreId", "string", null, false, "Only include charts for the specified genreId. Specify 'null' for non-genre charts.", "query")
                    .WithDefaultResponse<List<AppleMusicChartViewModel>>());

            // The country parameter is optional. Leaving it out applies no country filter to the
            // genre list.
            Describe["AppleMusicChartGenres"] = (description) => new SwaggerRouteMetadata(description).With(c =>
                    c.WithDescription("Get all chart genres.", new[] { "Apple Music charts" })
                        .WithRequestParameter("country", "string", null, false, "Only include charts genres for the specified country", "query")
                        .WithDefaultResponse<List<AppleMusicChartGenre>>());

            // The chartId comes from the URL path rather than the query string, so it is marked
            // required. The single response model covers albums, music videos and songs.
            Describe["AppleMusicChartEntriesById"] = (description) => new SwaggerRouteMetadata(description).With(c =>
                    c.WithDescription("Get the content of a specific chart. Result can be either albums, musicvideos or songs based on the chart.", new[] { "Apple Music charts" })
                        .WithRequestParameter("chartId", "string", null, true, "Id of the chart", "path")
                        .WithDefaultResponse<AppleMusicChartDataViewModel>());

            // Only the country can be filtered here. The response is a flat list of song entries,
            // not a chart wrapper.
            Describe["AppleMusicLatestMostPlayedSongChart"] = (description) => new SwaggerRouteMetadata(description).With(c =>
                c.WithDescription("Get the chart entries for the most played songs.", new[] { "Apple Music charts" })
                    .WithRequestParameter("country", "string", null, false, "Only include charts for the specified country", "query")
                    .WithDefaultResponse<List<AppleMusicChartSongMostPlayedSongEntryViewModel>>());
        }
    }
}
