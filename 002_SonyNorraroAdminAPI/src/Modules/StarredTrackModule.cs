/*
 * Serves HTTP routes for a user's starred content: listing, adding and deleting entries keyed by
 * the userId route segment. Add and delete first check whether the entry exists, so repeating
 * either request leaves storage unchanged and still returns success. Listing loads the stored
 * entries and fetches their tracks and albums through the Spotify Web API. It then passes the
 * album UPCs to IsSonyAlbumAsync, tags each entry with an IsSony flag and returns one page as
 * JSON. Only the GET route runs through LogActionWrapper.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.Utility.Logging;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class StarredTrackModule : BaseModule
    {
        public StarredTrackModule( IApplicationInstanceManager applicationInstanceManager, StarredContentManager starredContentManager, SpotifyTrackManager spotifyTrackManager, SpotifyWebApi spotifyWebApi, ISonyMusicManager sonyMusicManager, ILogger logger ) : base( applicationInstanceManager, logger )
        {
            // The trailing true registers an async route; the wrapper logs the call under the
            // route label together with the data extracted from the request.
            Get["GetStarredTracks", "/starredContent/{userId}", true] = async ( parameters, cx ) =>
                await LogActionWrapper.Execute<object>( async () => await GetStarredTracks( starredContentManager, spotifyTrackManager, spotifyWebApi, sonyMusicManager, parameters, Request ),
                    Logger,
                    "/starredContent/{userId} -> GetStarredTracks",
                    ExtractRequestData( Request ) );

            Post["AddStarredTrack", "/starredContent/{userId}"] = parameters =>
            {
                string userId = parameters.userId;

                // A blank userId is rejected before the request body is bound.
                if ( string.IsNullOrWhiteSpace( userId ) ) return HttpStatusCode.BadRequest;

                StarredTrackPostObject postObject = this.Bind<StarredTrackPostObject>();

                // The null-conditional also catches a body that binds to null.
                if ( string.IsNullOrWhiteSpace( postObject?.Uri ) ) return HttpStatusCode.BadRequest;

                // Check-then-add makes a repeated POST of the same URI a no-op, and 202 is
                // returned either way.
                bool hasStarredContent = starredContentManager.HasStarredContent( userId, postObject.Uri );
                if ( !hasStarredContent )
                {
                    var addedTrack = starredContentManager.AddStarredContent( new StarredContent { Uri = postObject.Uri, UserId = userId } );
                }

                return HttpStatusCode.Accepted;
            };

            Delete["DeleteStarredTrack", "/starredContent/{userId}"] = parameters =>
            {
                string userId = parameters.userId;

                if ( string.IsNullOrWhiteSpace( userId ) ) return HttpStatusCode.BadRequest;

                // Unlike POST, the URI arrives in the query string rather than the body.
                string uri = Request.Query.uri;

                if ( string.IsNullOrWhiteSpace( uri ) ) return HttpStatusCode.BadRequest;

                bool hasStarredContent = starredContentManager.HasStarredContent( userId, uri );
                // Removing an entry that was never starred still returns 200.
                if ( hasStarredContent )
                {
                    starredContentManager.RemoveStarredContent( userId, uri );
                }

                return HttpStatusCode.OK;
            };
        }

        private async Task<Response> GetStarredTracks( 
            StarredContentManager starredContentManager,
            SpotifyTrackManager spotifyTrackManager,
            SpotifyWebApi spotifyWebApi,
            ISonyMusicManager sonyMusicManager,
            dynamic parameters, Request request )
        {
            string userId = parameters.userId;
            if ( string.IsNullOrWhiteSpace( userId ) )
            {
                return new Response
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    ReasonPhrase = "UserID is required."
                };
            }

            // ToIntOrFallback supplies 100 and 0 here, so a request with only offset=20 reads up
            // to 100 items starting at item 20.
            var limit = ( (string) request.Query.limit ).ToIntOrFallback( 100 );
            var offset = ( (string) request.Query.offset ).ToIntOrFallback( 0 );
            var market = (string) request.Query.market;

            List<StarredContent> starredContent = starredContentManager.GetStarredContent( userId );

            // OfType<string> drops null IDs, so entries whose URI yields no track ID are left out
            // of the lookups but still appear in the view models below.
            List<string> trackIds = starredContent.Select( x => new SpotifyLink( x.Uri, false ).ExtractTrackID() )
                .OfType<string>()
                .ToList();

            IEnumerable<SpotifyWebAPI.Model.Track> tracks = await spotifyWebApi.GetAllTracksAsync( trackIds, null );
            IEnumerable<string> albumIds = tracks.Select( x => x.album.id );

            IEnumerable<FullAlbumItem> albums = await spotifyWebApi.GetAllAlbumInfoAsync( albumIds, null, null );

            // The UPCs of all fetched albums go to the manager in one call, scoped by the optional
            // market.
            List<string> sonyAlbumsList =
             ( await sonyMusicManager.IsSonyAlbumAsync( albums.Select( x => x.external_ids.upc ).ToList(), MusicService.Spotify, market ) ).Distinct()
                 .ToList();

            // One view model is built for each stored entry, in stored order, whether or not its
            // track was found.
            var viewModels = starredContent.Select( c => new StarredTrackViewModel
            {
                Uri = c.Uri,
                IsSony = spotifyTrackManager.IsSonyByUrlAndUpc( tracks, albums, sonyAlbumsList, c.Uri )
            } )
                        .ToList();
            // Paging happens after every lookup, so all starred entries are fetched whatever the
            // limit.
            PaginatedContent<StarredTrackViewModel> paginatedContent = viewModels.Paginate( limit, offset );
            return Response.AsJson( paginatedContent );
        }
    }
}
