/*
 * Describes the editorial playlist listing, export, create, read, update and delete routes for
 * Swagger through Nancy.Metadata. Each Describe entry, keyed by route name, wraps the route
 * description in a SwaggerRouteMetadata. It then chains a summary under the shared Playlist tag,
 * the parameters, a request model where the route takes a body, and the response types. Three
 * listing routes share one getDetails description held in a constant. Nothing here runs when a
 * request is handled; it only shapes the generated documentation.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Playlists.Spotify;
using System.Collections.Generic;
using S = Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
    /// <summary>
    /// Matched to its route module by class name, so the class name must stay in step with that
    /// module.
    /// </summary>
    public class EditorialPlaylistMetadataModule : MetadataModule<S>
    {
        public EditorialPlaylistMetadataModule()
        {
            // Every route below is filed under this one Swagger tag.
            var tag = "Playlist";

            // Documented as a map from string keys to lists of playlist view models, which fits
            // the by-country grouping in the summary. getDetails is a required boolean.
            Describe["GetEditorialPlaylistByCountry"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Get all editorial playlists grouped by country", tag)
                    .WithRequestParameter("getDetails", "boolean", null, true, includeExtraDetailsForPlaylistsDescription)
                    .WithDefaultResponse<Dictionary<string, List<EditorialPlaylistViewModel>>>());

            // Same getDetails parameter as the grouped route, but the response is one flat list
            // across all markets.
            Describe["GetAllEditorialPlaylists"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Get all editorial playlists in all markets", tag)
                    .WithRequestParameter("getDetails", "boolean", null, true, includeExtraDetailsForPlaylistsDescription)
                    .WithDefaultResponse<List<EditorialPlaylistViewModel>>());

            // playlistId carries several ids in one comma-separated string. The CSV text is
            // documented as a plain string response.
            Describe["GetSpecifiedEditorialPlaylistsExcel"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Get the specified editorial playlists in CSV-format", tag)
                    .WithRequestParameter("playlistId", "string", null, true, "Comma separated list of playlist ids.")
                    .WithDefaultResponse<string>());

            // No parameters are documented, only the list response.
            Describe["GetAllPlaylists"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Get all playlists (including buzz)", tag)
                    .WithDefaultResponse<List<EditorialPlaylistViewModel>>());

            // countryCode uses the parameter defaults, while getDetails carries the shared
            // description text.
            Describe["GetEditorialPlaylistInMarket"] = (desc) =>
                new S(desc)
                    .With(c => c
                        .WithDescription("Get the editorial playlists in the market", tag)
                        .WithRequestParameter("countryCode", "string")
                        .WithRequestParameter("getDetails", "boolean", null, true, includeExtraDetailsForPlaylistsDescription)
                        .WithDefaultResponse<List<EditorialPlaylistViewModel>>());

            // Only a summary and a string response are documented; no parameter appears here.
            Describe["GetEditorialPlaylistInMarketExcel"] = (desc) =>
                new S(desc)
                    .With(c => c
                        .WithDescription("Get the editorial playlists in the market in CSV-format", tag)
                        .WithDefaultResponse<string>());

            // The body binds to EditorialPlaylistViewModel, and success is documented as 201 with
            // the same model. The three listed error causes all share status 400.
            Describe["AddEditorialPlaylist"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Add the new editorial playlist to the market.", tag)
                    .WithRequestModel<EditorialPlaylistViewModel>()
                    .WithResponseModel<EditorialPlaylistViewModel>(HttpStatusCode.Created)
                    .WithResponse(HttpStatusCode.BadRequest, "Invalid request parameter")
                    .WithResponse(HttpStatusCode.BadRequest, "Playlist with uri already exists")
                    .WithResponse(HttpStatusCode.BadRequest, "Playlist can not be requested from Spotify"));

            // id is required. 400 covers a bad or absent id, and 404 an id that matches no
            // playlist.
            Describe["GetSingleEditorialPlaylist"] = (desc) =>
                new S(desc).With(c => c
                         .WithDescription("Get the editorial playlist with the specified id", tag)
                         .WithRequestParameter("id", "string", null, true, "Playlist id")
                         .WithDefaultResponse<EditorialPlaylistViewModel>()
                         .WithResponse(HttpStatusCode.BadRequest, "Invalid or missing Id")
                         .WithResponse(HttpStatusCode.NotFound, "Playlist not found"));

            // Takes both the id parameter and a full view-model body. Success is documented as 201
            // Created, the same status as the add route.
            Describe["UpdateEditorialPlaylist"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Update an existing editorial playlist", tag)
                    .WithRequestParameter("id", "string", null, true, "Playlist id")
                    .WithRequestModel<EditorialPlaylistViewModel>()
                    .WithResponseModel<EditorialPlaylistViewModel>(HttpStatusCode.Created)
                    .WithResponse(HttpStatusCode.BadRequest, "Invalid request parameter")
                    .WithResponse(HttpStatusCode.NotFound, "Playlist with id can not be found"));

            // Only the 204 outcome is documented, so the success response carries no body.
            Describe["DeleteEditorialPlaylist"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Delete an editorial playlist", tag)
                    .WithRequestParameter("id", "string", null, true, "Playlist id")
                    .WithResponse(HttpStatusCode.NoContent, "Playlist has been removed")
                    );

            // Unlike the other routes, the response type is SpotifyPlaylistWithStreams from the
            // playlists library rather than the admin view model.
            Describe["GetMarketPlaylists"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Gets all Contoso playlists that are local, or that have streams in the local market", tag)
                    .WithRequestParameter("countryCode", "string")
                    .WithDefaultResponse<List<SpotifyPlaylistWithStreams>>());
        }

        /// <summary>
        /// Shared text for the getDetails parameter in the three listing routes that take it. As a
        /// const it can be used by the lambdas above, even though it is declared after them.
        /// </summary>
        private const string includeExtraDetailsForPlaylistsDescription = "Include extra details for playlists";
    }
}
