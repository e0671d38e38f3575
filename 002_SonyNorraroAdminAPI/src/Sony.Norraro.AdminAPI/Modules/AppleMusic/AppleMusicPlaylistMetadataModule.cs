/*
 * Attaches Swagger documentation to the Apple Music playlist routes through Nancy's metadata
 * modules. Each Describe key is a route name, and Nancy pairs it with the route registered under
 * that same name in a routing module; if a name is changed on only one side, the route loses its
 * documentation. Each entry builds a SwaggerRouteMetadata and fills it with a description and tag,
 * its request parameters and a default response type. The constructor only registers these
 * descriptions; nothing here handles requests, so changing a parameter here does not change how
 * the route parses it.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using System;
using System.Collections.Generic;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.AdminAPI.Modules.AppleMusic;
using Sony.Norraro.AdminAPI.ViewModels.AppleMusic;
using Sony.Norraro.AdminAPI.ViewModels.Graph;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
    public class AppleMusicPlaylistMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public AppleMusicPlaylistMetadataModule()
        {
            // WithRequestParameter takes the name, the Swagger type, a format (null here), a
            // required flag, the help text and where the value is read from ("query" or "path").
            // The three buzz filters and country are optional, and the 100 default for limit is
            // stated only in the help text, so the route handler has to apply it.
            Describe["GetAppleMusicPlaylists"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get Apple Music playlists.", "Apple Music playlists")
                    .WithRequestParameter("buzzMarket", "string", null, false, "Get only playlists with Buzz owner from market.", "query")
                    .WithRequestParameter("buzzCategory", "integer", null, false, "Get only playlists with Buzz owner in category.", "query")
                    .WithRequestParameter("buzzAccountId", "integer", null, false, "Get only playlists from Buzz owner.", "query")
                    .WithRequestParameter("country", "string", null, false, "Use streaming numbers and playlist name from this country.", "query")
                    .WithRequestParameter("limit", "integer", null, false, "Limit (default: 100)", "query")
                    .WithRequestParameter("offset", "integer", null, false, "Offset", "query")
                    .WithDefaultResponse<PaginatedContent<AppleMusicPlaylistViewModel>>()
                );

            // The playlist id is a required path segment, while country is an optional query
            // value.
            Describe["GetAppleMusicPlaylist"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get one Apple Music playlist", "Apple Music playlists")
                    .WithRequestParameter("playlistId", "string", null, true, "Playlist ID of the playlist to get.", "path")
                    .WithRequestParameter("country", "string", null, false, "Use playlist name and tracklist from this country.", "query")
                    .WithDefaultResponse<AppleMusicPlaylistViewModel>()
                );

            // isrc is the only required parameter here. Unlike the playlist listing, the response
            // is documented as a plain list rather than a PaginatedContent wrapper, even though
            // limit and offset are accepted.
            Describe["GetAppleMusicPlaylistsWithTrack"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get the Apple Music playlists which contain the specified track.", "Apple Music playlists")
                    .WithRequestParameter("isrc", "string", null, true, "ISRC", "query")
                    .WithRequestParameter("country", "string", null, false, "country (controls streaming numbers and playlist names)", "query")
                    .WithRequestParameter("limit", "integer", null, false, "Limit", "query")
                    .WithRequestParameter("offset", "integer", null, false, "Offset", "query")
                    .WithDefaultResponse<List<AppleMusicPlaylistWithTrackViewModel>>()
                );

            // The response is documented as a dictionary from string keys to lists of dates; the
            // description speaks of countries and dates for the tracklist history.
            Describe["GetAppleMusicPlaylistTracklistHistoryDates"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get countries and dates for tracklist history for an Apple Music playlist.", "Apple Music playlists")
                    .WithRequestParameter("playlistId", "string", null, true, "Playlist ID of the playlist to get tracklist history for.", "path")
                    .WithDefaultResponse<Dictionary<string, List<DateTime>>>()
                );

            // All three parameters are required path segments. The date is documented as a string,
            // so its format is left to the route handler. The response type is written with its
            // full namespace, Sony.Norraro.AppleMusic.Data.AppleMusicPlaylistSong.
            Describe["GetAppleMusicPlaylistTracklistHistory"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get a historic tracklist for an Apple Music playlist.", "Apple Music playlists")
                    .WithRequestParameter("playlistId", "string", null, true, "Playlist ID of the playlist to get tracklist history for.", "path")
                    .WithRequestParameter("countryCode", "string", null, true, "Country code to get tracklist for.", "path")
                    .WithRequestParameter("date", "string", null, true, "Date of tracklist.", "path")
                    .WithDefaultResponse<List<Sony.Norraro.AppleMusic.Data.AppleMusicPlaylistSong>>()
                );

            // Paged by limit and offset, with the result wrapped in PaginatedContent of tracklist
            // history entries.
            Describe["GetAppleMusicPreviousPlaylistsForTrack"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get the playlists which previously featured the track.", "Apple Music playlists")
                    .WithRequestParameter("isrc", "string", null, true, "ISRC", "query")
                    .WithRequestParameter("limit", "integer", null, false, "Limit", "query")
                    .WithRequestParameter("offset", "integer", null, false, "Offset", "query")
                    .WithDefaultResponse<PaginatedContent<AppleMusicTracklistHistoryViewModel>>()
                );

            // playlistId, isrc and country are required, while the start and end dates are
            // optional query strings. The response type reuses the position series view model
            // nested in SpotifySpecific.SpotifyPlaylistTrackGraphModule, wrapped in
            // GraphViewModel.
            Describe["GetAppleMusicPreviousPlaylistTracklistsPosition"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get a historic tracklist for an Apple Music playlist.", "Apple Music playlists")
                    .WithRequestParameter("playlistId", "string", null, true, "Playlist ID of the playlist", "query")
                    .WithRequestParameter("isrc", "string", null, true, "ISRC of the track", "query")
                    .WithRequestParameter("country", "string", null, true, "Country", "query")
                    .WithRequestParameter("startDate", "string", null, false, "StartDate.", "query")
                    .WithRequestParameter("endDate", "string", null, false, "EndDate.", "query")
                    .WithDefaultResponse<GraphViewModel<SpotifySpecific.SpotifyPlaylistTrackGraphModule.PlaylistTrackPositionSeriesViewModel>>()
                );
        }
    }
}
