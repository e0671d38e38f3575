/*
 * Supplies Swagger documentation for the Spotify Browse routes of a Nancy service and serves no
 * requests itself. The constructor fills Nancy's Describe table, keyed by route name, with one
 * lambda per route. When Nancy asks for a route's metadata, it passes that route's description to
 * the lambda. The lambda wraps it in a SwaggerRouteMetadata and configures it fluently: summary
 * text, the shared "Browse" tag, request parameters, error responses and the default response
 * type. Routes sharing the tag are grouped together in the generated Swagger document.
 */
namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;

    using Nancy;
    using Nancy.Metadata.Modules;
    using Nancy.Metadata.Swagger.Core;
    using Nancy.Metadata.Swagger.Fluent;

    using Sony.Norraro.AdminAPI.ViewModels.Spotify.Browse;
    using Sony.Norraro.Core.SpotifyBrowse.Data;

    /// <summary>
    /// Spotify Browse metadata module
    /// </summary>
    public class SpotifyBrowseMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SpotifyBrowseMetadataModule"/> class.
        /// </summary>
        public SpotifyBrowseMetadataModule()
        {
            // Documents the per-date Browse listing. The "date" parameter gives no paramType, so
            // the library's default location applies rather than the explicit "path" used by the
            // other routes. A 400 is documented for a missing date, and success is described as a
            // list of SpotifyBrowseItemViewModel.
            this.Describe["GetSpotifyBrowse"] = description => new SwaggerRouteMetadata(description).With(
                c =>
                    c.WithDescription("Get Spotify Browse data for the specified date", new[] { "Browse" })
                        .WithRequestParameter("date", "string", required: true, description: "Date")
                        .WithResponse(
                            HttpStatusCode.BadRequest,
                            "Missing date")
                        .WithDefaultResponse<List<SpotifyBrowseItemViewModel>>());

            // Lists the dates that have Browse data for one market, taken from the "countryCode"
            // path segment. The default response is a plain list of strings, so the documented
            // schema gives no date format.
            this.Describe["GetSpotifyBrowseDates"] = description => new SwaggerRouteMetadata(description).With(
                c =>
                    c.WithDescription("Get dates with available Spotify Browse data", new[] { "Browse" })
                        .WithRequestParameter(
                            "countryCode",
                            "string",
                            required: true,
                            description: "Market Id",
                            paramType: "path")
                        .WithDefaultResponse<List<string>>());

            // Same input as the date listing above, but the documented result is a dictionary from
            // string keys to DateTime values. Swagger consumers therefore see typed timestamps
            // rather than plain strings.
            this.Describe["GetSpotifyBrowseUtcDates"] = description => new SwaggerRouteMetadata(description).With(
                c =>
                    c.WithDescription("Get dates with available Spotify Browse data in UTC format", new[] { "Browse" })
                        .WithRequestParameter(
                            "countryCode",
                            "string",
                            required: true,
                            description: "Market Id",
                            paramType: "path")
                        .WithDefaultResponse<Dictionary<string, DateTime>>());

            // Overall category statistics for one market and date. The "date" path segment also
            // accepts the literal word "latest", as its description states. The documented 400
            // covers a missing or invalid market only, not a bad date.
            this.Describe["GetSpotifyBrowseCategoryStats"] = description => new SwaggerRouteMetadata(description).With(
                c =>
                    c.WithDescription("Get Spotify Browse stats for categories", new[] { "Browse" })
                        .WithRequestParameter(
                            "date",
                            "string",
                            required: true,
                            description: "The date or the value latest for latest data",
                            paramType: "path")
                        .WithRequestParameter(
                            "countryCode",
                            "string",
                            required: true,
                            description: "Market id",
                            paramType: "path")
                        .WithResponse(
                            HttpStatusCode.BadRequest,
                            "Missing or invalid market")
                        .WithDefaultResponse<SpotifyBrowseCategoryOverallStats>());

            // Adds a "category" path segment to the category-stats inputs to get a detailed top
            // list for a single category. All three path parameters are required, and success is
            // typed as SpotifyBrowseTopList.
            this.Describe["GetSpotifyBrowseCategory"] = description => new SwaggerRouteMetadata(description).With(
                c =>
                    c.WithDescription("Get detailed Spotify Browse stats for one category", new[] { "Browse" })
                        .WithRequestParameter(
                            "date",
                            "string",
                            required: true,
                            description: "The date or the value latest for latest data",
                            paramType: "path")
                        .WithRequestParameter(
                            "category",
                            "string",
                            required: true,
                            description: "Category",
                            paramType: "path")
                        .WithRequestParameter(
                            "countryCode",
                            "string",
                            required: true,
                            description: "Market id",
                            paramType: "path")
                        .WithResponse(
                            HttpStatusCode.BadRequest,
                            "Missing or invalid market")
                        .WithDefaultResponse<SpotifyBrowseTopList>());

            // Looks up where one playlist appears on a given date, keyed by "playlistUri" instead
            // of a market. The documented result is a list of SpotifyBrowsePlaylistSummary, one
            // entry per region and category placement. The 400 refers to the playlist URI rather
            // than the market.
            this.Describe["GetSpotifyBrowsePlaylist"] = description => new SwaggerRouteMetadata(description).With(
                c =>
                    c.WithDescription("Get the regions and categories that a certain playlist is included in for the specified date", new[] { "Browse" })
                        .WithRequestParameter(
                            "date",
                            "string",
                            required: true,
                            description: "The date or the value latest for latest data",
                            paramType: "path")
                        .WithRequestParameter(
                            "playlistUri",
                            "string",
                            required: true,
                            description: "PlaylistUri for the playlist to lookup",
                            paramType: "path")
                        .WithResponse(
                            HttpStatusCode.BadRequest,
                            "Missing or invalid playlistUri")
                        .WithDefaultResponse<List<SpotifyBrowsePlaylistSummary>>());


            // The CSV export has no WithDefaultResponse call, so no response model type is
            // documented. Instead, the 200 response text spells out the CSV columns in order, and
            // any change to the export's columns should be mirrored here. The "global" flag is the
            // only query parameter in this module and is marked required, alongside the "date" and
            // "countryCode" path segments.
            Describe["GetSpotifyBrowseExport"] = description => new SwaggerRouteMetadata(description).With(
                c =>
                    c.WithDescription("Get exported csv data for Spotify Browse", new[] { "Browse" })
                        .WithRequestParameter(
                            "date",
                            "string",
                            required: true,
                            description: "The date or the value latest for latest data",
                            paramType: "path")
                        .WithRequestParameter(
                            "countryCode",
                            "string",
                            required: true,
                            description: "Market id",
                            paramType: "path")
                        .WithRequestParameter(
                            "global",
                            "bool",
                            required: true,
                            description: "Set to true to get global browse export",
                            paramType: "query")
                        .WithResponse(
                            HttpStatusCode.OK,
                            "CSV with Market, Date, Category, Position, Peak, URI, Username, Name, Owner, Label Owner Market, Users, Streams, Followers"));

        }
    }
}
