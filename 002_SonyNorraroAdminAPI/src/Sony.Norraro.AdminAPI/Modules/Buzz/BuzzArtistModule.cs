/*
 * Serves HTTP routes under /buzz/artists to list, add, update and delete stored artists, and to
 * read an artist's playlists and Spotify follower log. The constructor registers every handler,
 * and each handler closes over the injected managers, so no work runs until a request arrives. The
 * id-based handlers parse the route id, load the stored artist and stop with a status code before
 * doing anything else. Adding an artist resolves it through the Spotify Web API, so the stored
 * name and id come from Spotify rather than from the request body.
 */
using MoreLinq;
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sony.Norraro.AdminAPI.Modules.Buzz
{
    public class BuzzArtistModule : BaseModule
    {
        public BuzzArtistModule(BuzzArtistManager buzzArtistManager, ApplicationInstanceManager applicationInstanceManager, SpotifyPlaylistManager spotifyPlaylistManager, EditorialPlaylistManager editorialPlaylistManager, SpotifyWebApi spotifyWebApi) : base(applicationInstanceManager, null)
        {
            // Returns every stored artist as one JSON array, with no paging or filtering.
            Get["GetBuzzArtists", "/buzz/artists"] = parameters =>
            {
                List<BuzzArtist> buzzArtists = buzzArtistManager.GetBuzzArtists();
                return Response.AsJson(buzzArtists);
            };

            // The trailing true makes Nancy run this handler asynchronously; cx is the
            // cancellation token, which the handler does not use.
            Post["AddBuzzArtist", "/buzz/artists", true] = async (parameters, cx) =>
            {
                // The body must bind to an object holding ArtistUri, or the route returns 400.
                BuzzArtistAddObject buzzArtistAdd = this.Bind<BuzzArtistAddObject>();
                if (buzzArtistAdd == null)
                {
                    return HttpStatusCode.BadRequest;
                }

                SpotifyLink artistUri = new SpotifyLink(buzzArtistAdd.ArtistUri, false);

                // Only a link that SpotifyLink classifies as an artist gets past this check; any
                // other URI gives 400.
                if (!artistUri.IsArtist())
                {
                    return HttpStatusCode.BadRequest;
                }

                string artistId = artistUri.ExtractArtistID();
                // Validate this is a new artist
                BuzzArtist existingBuzzArtist = buzzArtistManager.GetBuzzArtistBySpotifyId(artistId);

                // A Spotify id that is already stored gives 409, so this route never adds the same
                // artist twice.
                if (existingBuzzArtist != null)
                {
                    return HttpStatusCode.Conflict;
                }

                // The single id is wrapped in a list for the bulk lookup; a null or empty result
                // means Spotify returned nothing for it, which gives 400.
                List<SpotifyWebAPI.Model.Artist> spotifyArtists = await spotifyWebApi.GetAllArtistsAsync(new List<string> { artistId });

                if (spotifyArtists == null || !spotifyArtists.Any())
                {
                    return HttpStatusCode.BadRequest;
                }

                SpotifyWebAPI.Model.Artist spotifyArtist = spotifyArtists.First();

                // Name and id are both taken from Spotify's reply, and the record the manager
                // returns is sent back to the caller.
                BuzzArtist addedArtist = buzzArtistManager.AddBuzzArtist(new BuzzArtist
                {
                    ArtistName = spotifyArtist.name,
                    SpotifyArtistId = spotifyArtist.id
                });

                return Response.AsJson(addedArtist);
            };

            Put["UpdateBuzzArtist", "/buzz/artists/{id}", true] = async (parameters, cx) =>
            {
                int id;
                // A non-numeric id such as /buzz/artists/abc fails the parse and gives 400 before
                // any lookup.
                if (!int.TryParse((string)parameters.id, out id))
                {
                    return HttpStatusCode.BadRequest;
                }

                BuzzArtist existing = buzzArtistManager.GetBuzzArtist(id);

                if (existing == null)
                {
                    return HttpStatusCode.NotFound;
                }

                var buzzArtist = this.Bind<BuzzArtist>();

                // Only the Spotify user name is copied from the body; a body that also carries
                // ArtistName leaves the stored name and Spotify id unchanged.
                existing.ArtistSpotifyUserName = buzzArtist.ArtistSpotifyUserName;

                buzzArtistManager.UpdateBuzzArtist(existing);

                return Response.AsJson(existing);
            };

            // Runs synchronously; an existing artist is deleted and the route returns 204 with no
            // body.
            Delete["DeleteBuzzArtist", "/buzz/artists/{id}"] = parameters =>
            {
                int id;

                if (!int.TryParse((string)parameters.id, out id))
                {
                    return HttpStatusCode.BadRequest;
                }
                else
                {
                    BuzzArtist buzzArtist = buzzArtistManager.GetBuzzArtist(id);

                    if (buzzArtist == null)
                    {
                        return HttpStatusCode.NotFound;
                    }
                    else
                    {
                        buzzArtistManager.DeleteBuzzArtist(buzzArtist);

                        return HttpStatusCode.NoContent;
                    }
                }
            };

            Get["GetBuzzArtistPlaylist", "/buzz/artists/{artistId}/playlists", true] = async (parameters, cx) =>
            {
                int id;
                if (!int.TryParse((string)parameters.artistId, out id))
                {
                    return HttpStatusCode.BadRequest;
                }

                BuzzArtist buzzArtist = buzzArtistManager.GetBuzzArtist(id);

                if (buzzArtist == null)
                {
                    return HttpStatusCode.NotFound;
                }

                // Playlists are found through the artist's Spotify user name, which the update
                // route sets.
                List<SpotifyPlaylist> playlists = spotifyPlaylistManager.GetPlaylistsForUser(buzzArtist.ArtistSpotifyUserName);
                // Follower attributes for all playlist URIs are fetched in one call; a playlist
                // with no entry in the result gets null Followers instead of causing an error.
                var playlistAttributes = await editorialPlaylistManager.GetPlaylistAttributesAsync(playlists.Select(p => p.PlaylistUri));
                List<BuzzArtistPlaylistViewModel> viewModels = playlists.Select(p => new BuzzArtistPlaylistViewModel
                {
                    Artist = buzzArtist.ArtistName,
                    Followers = playlistAttributes.ContainsKey(p.PlaylistUri) ? playlistAttributes[p.PlaylistUri].Followers : null,
                    SpotifyPlaylist = p
                }).ToList();
                return Response.AsJson(viewModels);
            };

            Get["GetBuzzArtistSpotifyFollowers", "/buzz/artists/{artistId}/spotifyfollowerlog", true] = async (parameters, cx) =>
            {
                int id;
                if (!int.TryParse((string)parameters.artistId, out id))
                {
                    return HttpStatusCode.BadRequest;
                }

                BuzzArtist buzzArtist = buzzArtistManager.GetBuzzArtist(id);

                if (buzzArtist == null)
                {
                    // An unknown artist id gives 400 on this route.
                    return HttpStatusCode.BadRequest;
                }

                // By default the window runs from midnight 30 days ago to midnight today, so on
                // the 31st it covers the 1st through the 31st.
                DateTime startDate = DateTime.Today.AddDays(-30);
                DateTime endDate = DateTime.Today;

                // A startDate or endDate in the query string replaces the matching default.
                if (Request.Query.startDate != null)
                {
                    DateTime.TryParse(Request.Query.startDate, out startDate);
                }

                if (Request.Query.endDate != null)
                {
                    DateTime.TryParse(Request.Query.endDate, out endDate);
                }

                List<SpotifyArtistFollowerLogItem> logs = await buzzArtistManager.GetSpotifyArtistFollowerLogAsync(buzzArtist.SpotifyArtistId, startDate, endDate);

                return Response.AsJson(logs);
            };
        }

        /// <summary>
        /// Request body for the add route; only the Spotify artist URI is read from it.
        /// </summary>
        public class BuzzArtistAddObject
        {
            public string ArtistUri { get; set; }
        }

        /// <summary>
        /// One row per playlist; Followers is nullable because attributes may be missing for a
        /// playlist.
        /// </summary>
        public class BuzzArtistPlaylistViewModel
        {
            public string Artist { get; set; }
            public long? Followers { get; set; }
            public SpotifyPlaylist SpotifyPlaylist { get; set; }
        }
    }
}
