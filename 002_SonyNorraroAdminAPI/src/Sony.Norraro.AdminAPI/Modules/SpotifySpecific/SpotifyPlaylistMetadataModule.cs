/*
 * Supplies Swagger documentation for six playlist routes. The constructor fills the inherited
 * Describe table with one builder per route name. Each builder wraps the route's description, adds
 * a summary under a shared tag, lists path, query or body inputs and names the model returned. The
 * entries are independent of each other and of their order, and they affect only the generated
 * document, not how requests are parsed or answered.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.AdminAPI.ViewModels;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    /// <summary>
    /// Metadata for swagger for <see cref="SpotifyPlaylistModule"/>
    /// </summary>
    public class SpotifyPlaylistMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public SpotifyPlaylistMetadataModule()
        {
            #region Setup
            // Every entry below passes this tag, so all six routes appear together under one
            // group; changing the text regroups them all at once.
            var tag = "Spotify playlist";
            #endregion

            #region Playlists by market
            // The key is the route name the metadata is looked up by, so it must match the name
            // the route was registered under. countryCode is declared with parameterType "path",
            // so the document shows it as part of the URL and marks it required, unlike the query
            // inputs that follow.
            Describe["GetMarketPlaylists"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c.WithDescription("Get the playlists for the specified market or that has had streams in the market", tag)
                        .WithRequestParameter("countryCode", type: "string", example: null, required: true, description: "Market of playlists or where playlists have had streams", parameterType: "path")
                        .WithRequestParameter("limit", "string", example: null, required: false, description: "Limit", "query")
                        .WithRequestParameter("offset", "string", example: null, required: false, description: "Offset", "query")
                        .WithRequestParameter("sortby", "string", example: null, required: false, description: "Property to sort by", "query")
                        .WithRequestParameter("sortorder", "string", example: null, required: false, description: "Sort order: asc/desc", "query")
                        .WithDefaultResponse<PaginatedContent<SpotifyPlaylistWithOwnerViewModel>>());


            // This route takes no market in its path: it pages through all markets with limit and
            // offset. lastDate is an optional cutoff whose default is stated only in the
            // description text, not set by this metadata.
            Describe["GetMarketPlaylistOverview"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c.WithDescription("Get an overview of the numbers (streams, followers, count) for playlists per market", tag)
                        .WithRequestParameter("limit", "string", example: null, required: false, description: "Limit", "query")
                        .WithRequestParameter("offset", "string", example: null, required: false, description: "Offset", "query")
                        .WithRequestParameter("lastDate", "string", example: null, required: false, description: "Last date to use for data (defaults to today utc - 3 days).", "query")
                        .WithDefaultResponse<PaginatedContent<MarketPlaylistOverviewViewModel>>());
            #endregion

            #region Playlist by user
            // userUri is the only required input here. market merely adds stream numbers for that
            // market, so the user's playlists are still listed without it.
            Describe["GetSpotifyPlaylistsByUser"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c.WithDescription("Gets all playlists by the specified user", tag)
                        .WithRequestParameter("market", "string", example: null, required: false, description: "Include streams number for the specified market", "query")
                        .WithRequestParameter("userUri", "string", example: null, required: true, description: "Playlist for the specified user", "query")
                        .WithRequestParameter("limit", "string", example: null, required: false, description: "Limit", "query")
                        .WithRequestParameter("offset", "string", example: null, required: false, description: "Offset", "query")
                        .WithDefaultResponse<PaginatedContent<SpotifyPlaylistWithOwnerViewModel>>());
            #endregion

            #region Playlist with track
            // isrc and trackId are both optional and documented as two ways to name the same
            // track, with trackId described as resolved to an ISRC internally. market again only
            // adds stream numbers.
            Describe["GetPlaylistsWithTrack"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c.WithDescription("Get the playlists that contains the specified track. Lookups is done by ISRC.", tag)
                        .WithRequestParameter("market", "string", example: null, required: false, description: "Include streams number for the specified market", "query")
                        .WithRequestParameter("isrc", "string", example: null, required: false, description: "Include playlists with this track.", "query")
                        .WithRequestParameter("trackId", "string", example: null, required: false, description: "Include playlists with this track. (Lookup internally by isrc)", "query")
                        .WithRequestParameter("limit", "string", example: null, required: false, description: "Limit", "query")
                        .WithRequestParameter("offset", "string", example: null, required: false, description: "Offset", "query")
                        .WithDefaultResponse<PaginatedContent<SpotifyPlaylistWithTrackItemViewModel>>());
            #endregion

            #region Multiple playlists
            // Unlike the other entries, this route also documents a request body. WithRequestModel
            // names a type nested in the playlist route module as the body, labels it "Playlist
            // ids to get" and passes false for required. The response items carry streams and
            // followers rather than owner or track details.
            Describe["GetMultipleSpotifyPlaylist"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c.WithDescription("Get the specified playlists from our database", tag)
                        .WithRequestParameter("market", "string", example: null, required: false, description: "Include streams number for the specified market", "query")
                        .WithRequestParameter("playlistId", "string", example: null, required: false, description: "Include playlists with this track.", "query")
                        .WithRequestParameter("limit", "string", example: null, required: false, description: "Limit", "query")
                        .WithRequestParameter("offset", "string", example: null, required: false, description: "Offset", "query")
                        .WithRequestModel<SpotifyPlaylistModule.MultiplePlaylistIdPostBody>("body", "Playlist ids to get", false)
                        .WithDefaultResponse<PaginatedContent<SpotifyPlaylistWithStreamsAndFollowersItemViewModel>>());
            #endregion

            #region Personalized
            // Only paging inputs are documented. The limit default of 500 appears only in the
            // description text, and the response items use an entity type from the contracts
            // namespace instead of a view model.
            Describe["GetPersonalizedPlaylists"] = description =>
                new SwaggerRouteMetadata(description)
                    .With(c => c.WithDescription("Get all playlist IDs which are currently identified as being personalized by Spotify", tag)
                        .WithRequestParameter("limit", "string", example: null, required: false, description: "Limit (default 500)", "query")
                        .WithRequestParameter("offset", "string", example: null, required: false, description: "Offset", "query")
                        .WithDefaultResponse<PaginatedContent<SpotifyPersonalizedPlaylist>>());
            #endregion
        }
    }
}
