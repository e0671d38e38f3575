/*
 * Publishes Swagger documentation for four New Music Friday routes, keyed by route name. Each
 * entry stores a lambda that turns the route description into a SwaggerRouteMetadata with a
 * summary, a group tag, parameters and response types. Three entries describe read routes. The one
 * that adds a playlist also documents a request body and extra status codes.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels.NewMusicFriday;
using Sony.Norraro.Contracts.Entities;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class NewMusicFridayMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public NewMusicFridayMetadataModule()
        {
            // Passing null for market's default is the same as default(string) on the other
            // parameters. All four are optional query strings, and the limit and offset defaults
            // are stated only in their description text.
            Describe["GetSpotifyTracksForFriday"] = description => new SwaggerRouteMetadata(description)
                        .With(c => c.WithDescription("Get tracklists for specified Friday with fallback to latest", "New Music Friday")
                        .WithRequestParameter("market", "string", null, false, "Country code of market. Falls back to any market if left unspecified", "query")
                        .WithRequestParameter("date", "string", default(string), false, "Date of Friday", "query")
                        .WithRequestParameter("limit", "string", default(string), false, "Pagination limit (default 100)", "query")
                        .WithRequestParameter("offset", "string", default(string), false, "Pagination offset (default 0)", "query")
                        .WithDefaultResponse<PaginatedContent<NewMusicFridayTrackViewModel>>()
                        );

            // The body model is marked required (true) and located in "body". Besides the default
            // response with the saved model, BadRequest, NotFound and NoContent are documented
            // here. These entries only describe the codes and set none of them.
            Describe["AddSpotifyNewMusicFridayPlaylist"] = description => new SwaggerRouteMetadata(description)
                        .With(c => c.WithDescription("Add a playlist for New Music Friday tracking", "New Music Friday")
                        .WithRequestModel<NewMusicFridayPlaylistViewModel>("body", null, true, "body")
                        .WithDefaultResponse<NewMusicFridayPlaylistViewModel>()
                        .WithResponse(HttpStatusCode.BadRequest, "Invalid format of model")
                        .WithResponse(HttpStatusCode.NotFound, "Specified playlist could not be verified against Spotify's API")
                        .WithResponse(HttpStatusCode.NoContent, "The specified resource has been removed")
                        );

            // As in the Best of the Week module, the available Fridays are documented as a list of
            // date strings.
            Describe["GetAllAvailableSpotifyNewMusicFridays"] = description => new SwaggerRouteMetadata(description)
                        .With(c => c.WithDescription("Get all Fridays which have processed data associated with them", "New Music Friday")
                        .WithDefaultResponse<IList<string>>()
                        );

            // The playlist metadata is documented as a sequence of
            // NewMusicFridayPlaylistViewModel, the same model the add route takes as its body.
            Describe["GetSpotifyPlaylists"] = description => new SwaggerRouteMetadata(description)
                        .With(c => c.WithDescription("Get playlist metadata for NMF playlists", "New Music Friday")
                        .WithDefaultResponse<IEnumerable<NewMusicFridayPlaylistViewModel>>()
                        );
        }
    }
}
