/*
 * Supplies Swagger documentation for the Buzz artist routes without changing how those routes run.
 * Each Describe key must match the name of a route in the paired route module, because Nancy looks
 * up a route's metadata by that name. Each entry is a lambda that receives the route's description
 * and wraps it in SwaggerRouteMetadata. The fluent With chain then adds a summary, the shared
 * "Buzz Artist" tag, the parameters and the documented status codes.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Metadata.Swagger.Model;
using Sony.Norraro.Core.Buzz;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.Buzz
{
    /// <summary>
    /// Nancy pairs this class with a route module by naming convention. Renaming either class, or
    /// any route, without the other leaves the documentation detached.
    /// </summary>
    public class BuzzArtistMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public BuzzArtistMetadataModule()
        {
            // Takes no parameters and documents only the success body, a list of BuzzArtist.
            Describe["GetBuzzArtists"] = description => new SwaggerRouteMetadata(description)
            .With(c => c
                .WithDescription("Get all artist in Buzz.", "Buzz Artist")
                .WithDefaultResponse<List<BuzzArtist>>()
            );

            // The request model is the nested BuzzArtistAddObject type, not BuzzArtist itself. It
            // is required and read from the body.
            Describe["AddBuzzArtist"] = description => new SwaggerRouteMetadata(description)
            .With(c => c
                .WithDescription("Add a new artist to buzz tracking.", "Buzz Artist")
                .WithRequestModel<BuzzArtistModule.BuzzArtistAddObject>("body", "An object with the ArtistUri of the artist to add", true, "body")
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "If no valid artist specified or artist can not be found in Spotify")
                .WithResponse(Nancy.HttpStatusCode.Conflict, "Artist has already been added")
                .WithDefaultResponse<BuzzArtist>()
            );

            // Combines an integer id path parameter with a full BuzzArtist body, so a client sends
            // both.
            Describe["UpdateBuzzArtist"] = description => new SwaggerRouteMetadata(description)
            .With(c => c
                .WithDescription("Update an existing artist with another username", "Buzz Artist")
                .WithRequestParameter("id", "integer", null, description: "Id of the existing artist")
                .WithRequestModel<BuzzArtist>("body", "An artist with the desired ArtistSpotifyUserName", true, "body")
                .WithDefaultResponse<BuzzArtist>()
                .WithResponse(Nancy.HttpStatusCode.NotFound, "If the specified artist can not be found")
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "If no valid artist id is specified")
            );

            // No default response model is attached, so the documented success is an empty 204
            // rather than a body.
            Describe["DeleteBuzzArtist"] = description => new SwaggerRouteMetadata(description)
            .With(c => c
                .WithDescription("Add a new group in the specified category", "Buzz Artist")
                .WithRequestParameter("id", "integer", null, description: "Id of the existing artist")
                .WithResponse(Nancy.HttpStatusCode.NoContent, "Artist has been deleted")
                .WithResponse(Nancy.HttpStatusCode.NotFound, "If the specified artist can not be found")
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "If missing valid artist id parameter")
            );

            // The success body is the nested BuzzArtistPlaylistViewModel list, a view model rather
            // than the stored entity.
            Describe["GetBuzzArtistPlaylist"] = description => new SwaggerRouteMetadata(description)
            .With(c => c
                .WithDescription("Get the playlists for the artist", "Buzz Artist")
                .WithRequestParameter("id", "integer", null, description: "Id of the existing artist")
                .WithDefaultResponse<List<BuzzArtistModule.BuzzArtistPlaylistViewModel>>()
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "If missing valid artist id parameter")
            );

            // The id parameter is named artistId here, not id as in the other routes, so it must
            // match this route's own placeholder.
            Describe["GetBuzzArtistSpotifyFollowers"] = description => new SwaggerRouteMetadata(description)
            .With(c => c
                .WithDescription("Get spotify playlists followers for the artist playlists.", "Buzz Artist")
                .WithRequestParameter("artistId", "integer", null, description: "Id of the existing artist")
                .WithRequestParameter("startDate", "string", null, false, "Start date, if missing from 30 days ago")
                .WithRequestParameter("endDate", "string", null, false, "End date")
                .WithDefaultResponse<List<SpotifyArtistFollowerLogItem>>()
                .WithResponse(Nancy.HttpStatusCode.BadRequest, "If missing valid artist id parameter")
            );
        }
    }
}
