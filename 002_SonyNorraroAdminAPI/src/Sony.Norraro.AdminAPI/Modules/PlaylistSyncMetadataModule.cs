/*
 * Registers Swagger documentation for the playlist synchronization admin routes and the YouTube
 * channel whitelist and blacklist routes, without handling any request itself. The constructor
 * fills the inherited Describe table, keyed by route name, with lambdas that turn a Nancy route
 * description into a SwaggerRouteMetadata built through a fluent With chain. Every entry carries
 * the same tag so the operations appear as one group, and each declares its parameters, its
 * success payload type where there is one, and the error status codes callers can expect.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Metadata.Swagger.Core;
using Sony.Norraro.Contracts.Entities;
using Nancy.Metadata.Swagger.Model;
using Sony.Norraro.PlaylistSynchronization;
using Sony.Norraro.PlaylistSynchronization.Data;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class PlaylistSyncMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public PlaylistSyncMetadataModule()
        {
            // One shared tag string keeps every route in this module under a single group in the
            // generated document; changing it moves all of them together.
            var tag = "Playlist Synchronization";

            // Keys in Describe are route names, so renaming a route without renaming its key
            // leaves that route undocumented. The lambda runs only when metadata for that route is
            // built, receiving the route's description as descr. The type is written with its
            // namespace because inside Sony.Norraro.AdminAPI the bare name PlaylistSynchronization
            // resolves to the Sony.Norraro.PlaylistSynchronization namespace, not to the class.
            Describe["GetAllPlaylistSyncs"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Get all available playlist syncs", new[] { tag })
            .WithDefaultResponse<List<PlaylistSynchronization.Data.PlaylistSynchronization>>());

            // countryCode is a required path parameter, so its name has to match the segment name
            // in the route template for the documentation to line up; the same declaration repeats
            // in every market-scoped route below.
            Describe["GetPlaylistSyncsMarket"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Get the available playlists syncs in the market", new[] { tag })
            .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
            .WithDefaultResponse<List<PlaylistSynchronization.Data.PlaylistSynchronization>>()
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid market id"));

            // Routes for a single sync document both path parameters, countryCode and
            // playlistSyncId, and playlistSyncId is given no description text. Three separate
            // causes are listed under BadRequest, so the market check stands apart from the id
            // check.
            Describe["GetSinglePlaylistSync"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Get the specified playlist sync", new[] { tag })
            .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
            .WithRequestParameter("playlistSyncId", "string", null, true, null, "path")
            .WithDefaultResponse<PlaylistSynchronization.Data.PlaylistSynchronization>()
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid market id")
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid playlist sync id")
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Playlist sync does not match specified market id"));

            // Add takes the whole PlaylistSynchronization as a required body model and returns the
            // same type, so the schema generated from one class serves as both request and
            // response. Conflict and Forbidden document a uniqueness rule on toPlaylistId and the
            // rule that the service account must belong to the market in the path.
            Describe["AddPlaylistSync"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Add a new playlist sync", new[] { tag })
            .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
            .WithRequestModel<PlaylistSynchronization.Data.PlaylistSynchronization>("body", null, true, "body")
            .WithDefaultResponse<PlaylistSynchronization.Data.PlaylistSynchronization>()
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid market id")
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid playlist sync")
            .WithResponse(Nancy.HttpStatusCode.Conflict, "Existing playlist sync with same toPlaylistId already exists")
            .WithResponse(Nancy.HttpStatusCode.Forbidden, "Specified Service account does not belong to specified market")
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid service account specified"));

            // Update lists the same responses as Add plus the playlistSyncId path parameter, so a
            // change to the validation outcomes of one usually needs to be mirrored in the other.
            Describe["UpdatePlaylistSync"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Update an existing playlist sync", new[] { tag })
            .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
            .WithRequestParameter("playlistSyncId", "string", null, true, null, "path")
            .WithRequestModel<PlaylistSynchronization.Data.PlaylistSynchronization>("body", null, true, "body")
            .WithDefaultResponse<PlaylistSynchronization.Data.PlaylistSynchronization>()
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid market id")
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid playlist sync")
            .WithResponse(Nancy.HttpStatusCode.Conflict, "Existing playlist sync with same toPlaylistId already exists")
            .WithResponse(Nancy.HttpStatusCode.Forbidden, "Specified Service account does not belong to specified market")
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Missing or invalid service account specified"));

            // No default response type is declared, so the document shows no success payload here,
            // and success is documented as Accepted rather than OK.
            Describe["DeletePlaylistSync"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Delete an existing playlist sync", new[] { tag })
            .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
            .WithRequestParameter("playlistSyncId", "string", null, true, null, "path")
            .WithResponse(Nancy.HttpStatusCode.Accepted, "Playlist sync has been deleted")
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Specified market id does not match playlist syncs market id")
            .WithResponse(Nancy.HttpStatusCode.NotFound, "Specified playlist sync could not be found"));

            // OK is documented as meaning the sync has been started in the background, so this
            // response says nothing about whether the run itself succeeds.
            Describe["ExecutePlaylistSync"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Execute the playlist sync manually", new[] { tag })
            .WithRequestParameter("countryCode", "string", null, true, "Market Id", "path")
            .WithRequestParameter("playlistSyncId", "string", null, true, null, "path")
            .WithResponse(Nancy.HttpStatusCode.OK, "Playlist sync has been started in background")
            .WithResponse(Nancy.HttpStatusCode.BadRequest, "Specified market id does not match playlist syncs market id")
            .WithResponse(Nancy.HttpStatusCode.NotFound, "Specified playlist sync could not be found"));

            // The whitelist and blacklist routes take no market parameter, and their list
            // responses are plain strings, one per channel.
            Describe["GetWhitelistedYoutubeChannels"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Get all YouTube channels which have been whitelisted", new[] { tag })
            .WithDefaultResponse<List<string>>());

            // Adding and deleting a channel document only an OK status with no body type; the
            // channel name travels as a required path parameter.
            Describe["AddWhitelistedYoutubeChannel"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Add a new YouTube channel to the whitelist", new[] { tag })
            .WithRequestParameter("channel", "string", null, true, null, "path")
            .WithResponse(Nancy.HttpStatusCode.OK, "Channel has been added"));

            Describe["DeleteWhitelistedYoutubeChannel"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Delete a YouTube channel from the whitelist", new[] { tag })
            .WithRequestParameter("channel", "string", null, true, null, "path")
            .WithResponse(Nancy.HttpStatusCode.OK, "Channel has been deleted")); 
            
            // The blacklist entries mirror the whitelist entries above in parameters and
            // responses.
            Describe["GetBlacklistedYoutubeChannels"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Get all YouTube channels which have been blacklisted", new[] { tag })
            .WithDefaultResponse<List<string>>());

            Describe["UpdateBlacklistedYoutubeChannel"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Add a new YouTube channel to the blacklist", new[] { tag })
            .WithRequestParameter("channel", "string", null, true, null, "path")
            .WithResponse(Nancy.HttpStatusCode.OK, "Channel has been added"));

            Describe["DeleteBlacklistedYoutubeChannel"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Delete a YouTube channel from the blacklist", new[] { tag })
            .WithRequestParameter("channel", "string", null, true, null, "path")
            .WithResponse(Nancy.HttpStatusCode.OK, "Channel has been deleted"));

            // limit and offset are optional query parameters typed as string, and the history is
            // wrapped in PaginatedContent so callers can page through it. Unlike the other sync
            // routes, this one has no countryCode parameter.
            Describe["GetLogForPlaylistSync"] = descr => new SwaggerRouteMetadata(descr).With(c => c
            .WithDescription("Get the log history for the specific playlist sync", new[] { tag })
            .WithRequestParameter("limit", "string", null, false, "Limit", "query")
            .WithRequestParameter("offset", "string", null, false, "Offset", "query")
            .WithRequestParameter("playlistSyncId", "string", null, true, null, "path")
            .WithDefaultResponse<PaginatedContent<PlaylistSynchronizationResult>>());
        }
    }
}
