/*
 * Registers Swagger documentation for the Spotify playlist tracklist routes, keyed by route name
 * so that Nancy.Metadata can attach each description to the matching route. Every entry is built
 * the same way: a summary under one shared tag, the accepted parameters with type, required flag
 * and description, and the response type used for the schema. Most response schemas point at view
 * models nested in SpotifyPlaylistTracklistModule or at
 * SpotifyPlaylistHistoricTrackListManager.TrackPositionChange, so renaming or restructuring those
 * types changes the published docs. Only documentation is defined here, with no request handling
 * or validation.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using System.Collections.Generic;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.Playlists.Spotify;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public class SpotifyPlaylistTracklistMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public SpotifyPlaylistTracklistMetadataModule()
        {
            // A shared tag groups all these operations together in the Swagger UI, and changing it
            // moves every entry below at once.
            const string tag = "Spotify playlist tracklists";
            // Lists the dates on which a playlist has historic tracklist data, with the response
            // documented as plain strings.
            Describe["GetSpotifyTracklistDates"] = description => new SwaggerRouteMetadata(description).With
            (c => c.WithDescription("Get all available historic tracklist dates for a playlist", tag)
                    .WithRequestParameter("playlistUri", "string", null, true, "Playlist URI")
                    .WithDefaultResponse<List<string>>()
            );

            // Historic tracklist at one date. The sixth argument declares the date as a path
            // segment, while the other parameters use the library's default location. Paging is
            // documented as limit 1000 and offset 0 when omitted. Region is optional here but
            // required on GetSpotifyTracklist.
            Describe["GetSpotifyTracklistHistory"] = description => new SwaggerRouteMetadata(description).With
            (c => c.WithDescription("Get historic tracklist for a playlist at a given date", tag)
                    .WithRequestParameter("date", "string", null, true, "Tracklist date", "path")
                    .WithRequestParameter("playlistUri", "string", null, true, "Playlist URI")
                    .WithRequestParameter("region", "string", null, false, "Region (used to determine \"Is Sony\")")
                    .WithRequestParameter("limit", "int", null, false, "Paging size (default 1000)")
                    .WithRequestParameter("offset", "int", null, false, "Paging offset (default 0)")
                    .WithDefaultResponse<PaginatedContent<SpotifyPlaylistTracklistModule.TracklistViewModel>>()
            );

            // Reverse lookup from a track to the playlists that contain or contained it, matched
            // on ISRC. Either trackUri or isrc identifies the track, and excludeCurrentPlaylists
            // narrows the result to playlists that held the track only in the past.
            Describe["GetSpotifyPlaylistsWithHistoryForTrack"] = description => new SwaggerRouteMetadata(description).With
            (c => c.WithDescription("Get the playlists which now or previously included the specified track. Track ISRC is used for matching.", tag)
                    .WithRequestParameter("trackUri", "string", null, true, "Track URI (ISRC or URI required)")
                    .WithRequestParameter("isrc", "string", null, true, "Track ISRC (ISRC or URI required)")
                    .WithRequestParameter("limit", "int", null, true, "Paging size (default 1000)")
                    .WithRequestParameter("offset", "int", null, true, "Paging offset (default 0)")
                    .WithRequestParameter("excludeCurrentPlaylists", "bool", null, false, "If true we exclude playlists which currently contain the track and only include playlists which previously had the track. Defaults to false")
                    .WithDefaultResponse<PaginatedContent<SpotifyPlaylistTracklistModule.HistoricTrackInPlaylistViewModel>>()
            );

            // Latest tracklist. Unlike the historic variant it takes no date, and its items are
            // documented as TracklistItem rather than a nested view model.
            Describe["GetSpotifyTracklist"] = description => new SwaggerRouteMetadata(description).With
            (c => c.WithDescription("Get latest tracklist", tag)
                    .WithRequestParameter("playlistUri", "string", null, true, "Playlist URI")
                    .WithRequestParameter("region", "string", null, true, "Region (used to determine \"Is Sony\")")
                    .WithRequestParameter("limit", "int", null, true, "Paging size (default 1000)")
                    .WithRequestParameter("offset", "int", null, true, "Paging offset (default 0)")
                    .WithDefaultResponse<PaginatedContent<TracklistItem>>()
            );

            // Track ids may come as repeated parameters or as one comma-separated value, e.g.
            // trackId=a&trackId=b or trackId=a,b. The same convention is documented for the other
            // trackId routes below.
            Describe["GetPlaylistedTracklistSummary"] = description => new SwaggerRouteMetadata(description).With
            (c => c.WithDescription("Get a summary of how many playlists feature the specified tracks in their current tracklist.", tag)
                    .WithRequestParameter("trackId", "string", null, true, "Spotify track Ids. Multiple can be specified either via repeating parameter or comma-separated")
                    .WithDefaultResponse<List<SpotifyPlaylistTracklistModule.TrackPlaylistSummaryViewModel>>()
            );

            // Historic summary relative to a path date, which applies to both the tracklist and
            // the subscriber figures. Playlists without historic data cannot appear in it.
            Describe["GetPlaylistedTracklistHistorySummary"] = description => new SwaggerRouteMetadata(description).With
            (c => c.WithDescription("Get a summary of how many playlists have featured the specified tracks in their historic tracklists. Note that not all playlists have historic data.", tag)
                    .WithRequestParameter("trackId", "string", null, true, "Spotify track Ids. Multiple can be specified either via repeating parameter or comma-separated")
                    .WithRequestParameter("date", "string", null, true, "Date for tracklist and subscriber data", "path")
                    .WithDefaultResponse<PaginatedContent<SpotifyPlaylistTracklistModule.HistoricTrackInPlaylistViewModel>>()
            );

            // Takes the same inputs and returns the same shape as
            // GetPlaylistedTracklistHistorySummary, but is documented as limited to playlists that
            // held the track before and no longer hold it.
            Describe["GetPlaylistedTracklistHistoryOnlySummary"] = description => new SwaggerRouteMetadata(description).With
            (c => c.WithDescription("Get a summary of how many playlists have featured the specified tracks in their historic tracklists but not their current tracklist. Note that not all playlists have historic data.", tag)
                    .WithRequestParameter("trackId", "string", null, true, "Spotify track Ids. Multiple can be specified either via repeating parameter or comma-separated")
                    .WithRequestParameter("date", "string", null, true, "Date for tracklist and subscriber data", "path")
                    .WithDefaultResponse<PaginatedContent<SpotifyPlaylistTracklistModule.HistoricTrackInPlaylistViewModel>>()
            );

            // Change over time from a start date given in the path. The response is a plain list
            // rather than a paginated wrapper.
            Describe["GetPlaylistedTracklistHistoryChange"] = description => new SwaggerRouteMetadata(description).With
            (c => c.WithDescription("Get changes to track in playlists over time", tag)
                .WithRequestParameter("trackId", "string", null, true, "Spotify track Ids. Multiple can be specified either via repeating parameter or comma-separated")
                .WithRequestParameter("startdate", "string", null, true, "StartDate for tracklist and subscriber data", "path")
                .WithDefaultResponse<List<SpotifyPlaylistTracklistModule.TrackPlaylistChangeViewModel>>()
            );

            // Position changes per playlist over a date window. playlistUris is the only required
            // input, and the window is documented to default to the last 30 days ending today.
            Describe["PlaylistTrackPositionChange"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Get the track position change in playlists over time. " +
                                             "Lookup is done by ISRC. TrackUri or ISRC is required input.", tag)
                        .WithRequestParameter("playlistUris", "string", null, true, "Spotify uris for the playlists. Comma separated or multiple request-parameters.")
                        .WithRequestParameter("trackUri", "string", null, false, "Spotify uri for the track.")
                        .WithRequestParameter("isrc", "string", null, false, "Isrc for the track")
                        .WithRequestParameter("startDate", "string", null, false, "Start date of entries, default 30 days ago if not specified")
                        .WithRequestParameter("endDate", "string", null, false, "End date of entries, default today if not specified")
                        .WithDefaultResponse<List<SpotifyPlaylistHistoricTrackListManager.TrackPositionChange>>()
                );

            // Distribution of tracks in one or more playlists by their attributes. Region, given
            // as a path segment, decides which tracks count as local.
            Describe["GetPlaylistsTracklistDistribution"] = description => new SwaggerRouteMetadata(description).With
            (c => c.WithDescription("Get a summary of the distribution for the tracks by " +
                                    "certain attributes in the specified playlists.", tag)
                .WithRequestParameter("playlistUri", "string", null, true, "Spotify playlist uri(s). Multiple can be specified either via repeating parameter or comma-separated")
                .WithRequestParameter("region", "string", null, true, "Determine local tracks based on region.", "path")
                .WithDefaultResponse<List<PlaylistTrackListDistribution>>()
            );
        }
    }
}
