/*
 * Registers two admin GET routes that each return a page of results as JSON. The first loads a
 * playlist's tracks through the playlist manager, builds a view model for an optional region, and
 * pages it. The second lists the playlists that have held a track, found by ISRC or by a Spotify
 * track URI resolved to an ISRC, and keeps the mapped summaries in the distributed cache for five
 * minutes. These routes exist only once RegisterAdminRoutes has run.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Nancy;
using Nancy.ModelBinding;


using Sony.Norraro.AppleMusic;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;

using Sony.Norraro.Playlists.Spotify.Model;

using Sony.Norraro.Search;

using StructureMap;

using Sony.Norraro.Playlists;

using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public partial class SpotifyPlaylistTracklistModule : BaseModule
    {
        /// <summary>
        /// The playlist manager serves only the tracklist route, and the web API only resolves
        /// track URIs in the history route.
        /// </summary>
        private void RegisterAdminRoutes(SpotifyWebAPI.SpotifyWebApi spotifyWebApi, Playlists.Spotify.SpotifyPlaylistManager spotifyPlaylistManager)
        {

            Get["/admin/spotifyPlaylist/tracklist/{id}", true] = async (parameters, cx) =>
            {
                var id = Request.GetRequiredPlaylistId();

                var region = (string)Request.Query["region"];

                // When limit or offset can't be read as an int, the defaults apply, so ?limit=abc
                // pages with 1000 items from offset 0.
                var count = Maybe.ToIntOrFallback((string)Request.Query["limit"], defaultValue: 1000);

                var offset = Maybe.ToIntOrFallback((string)Request.Query["offset"], defaultValue: 0);

                var tracks = await spotifyPlaylistManager.GetTrackListWithDataByIdAsync(id);
                var playlist = await BuildViewModelAsync(tracks, region);

                // Paging runs after the whole view model is built, so every track is processed
                // whatever the limit.
                var matches = playlist.Paginate(count, offset);

                return Response.AsJson(matches, HttpStatusCode.OK);
            };

            Get["/admin/spotifyPlaylist/tracklisthistory", true] = async (parameters, cx) =>
            {
                var trackUri = (string)Request.Query["trackUri"];
                var isrc = (string)Request.Query["isrc"];

                // At least one of trackUri or isrc must be given.
                if(String.IsNullOrWhiteSpace(trackUri) && String.IsNullOrWhiteSpace(isrc) )
                {
                    return HttpStatusCode.BadRequest;
                }

                IEnumerable<SpotifyWebAPI.Model.Track> tracks;
                // A given isrc wins; the URI is looked up only when isrc is blank.
                if (String.IsNullOrWhiteSpace(isrc))
                {
                    var spotifyLink = new SpotifyLink(trackUri, false);
                    tracks = await spotifyWebApi.GetAllTracksAsync(new List<String> { spotifyLink.ExtractTrackID() });

                    // Null results are dropped, and if none remain isrc stays blank and the second
                    // check rejects the request.
                    tracks = tracks.FilterNull().ToList();
                    if (tracks.Any())
                    {
                        // Only the first returned track supplies the ISRC.
                        isrc = tracks.First().external_ids.isrc;
                    }
                }

                if (String.IsNullOrWhiteSpace(isrc))
                {
                    return HttpStatusCode.BadRequest;
                }


                var excludeCurrentPlaylists = Maybe.ToBoolOrFallback((string)Request.Query["excludeCurrentPlaylists"], false);

             

                // The key holds both the ISRC and the exclusion flag, so results with and without
                // current playlists are cached apart, e.g. ".../track/{isrc}:True".
                var cacheKey = $"/spotifyPlaylist/tracklisthistory/track/{isrc}:{excludeCurrentPlaylists}";

                var historicPlaylistsTrackSummary = _distributedCacheHandler.GetList<HistoricTrackInPlaylistViewModel>(cacheKey);

                // Only null counts as a miss, so a cached empty list is still served without a
                // lookup.
                if (historicPlaylistsTrackSummary == null)
                {
                    var historicPlaylistsTrackSummaryList = await _historicTrackListManager.GetHistoricPlaylistsWithTrackSummaryAsync(isrc, excludeCurrentPlaylists);

                    historicPlaylistsTrackSummary = historicPlaylistsTrackSummaryList.Select(p => new HistoricTrackInPlaylistViewModel
                    {
                        Playlist = new SpotifyPlaylistViewModel
                        {
                            Name = p.SpotifyPlaylist.Name,
                            SpotifyLink = p.SpotifyPlaylist.PlaylistUri,
                            CountryCode = p.SpotifyPlaylist.CountryCode,
                            Description = p.SpotifyPlaylist.Description,
                            BuzzCategoryId = p.SpotifyPlaylist.BuzzCategoryId,
                            Subscribers = p.SpotifyPlaylist.Followers,
                            ImageFileName = p.SpotifyPlaylist.Image
                        },
                        EarliestTrackDate = p.EarliestTrackDate,
                        LatestTrackDate = p.LatestTrackDate
                    }).ToList();

                    _distributedCacheHandler.PutList(cacheKey, historicPlaylistsTrackSummary, DateTime.Now.AddMinutes(5));
                }

                var count = Maybe.ToIntOrFallback((string)Request.Query["limit"], defaultValue: 1000);
                var offset = Maybe.ToIntOrFallback((string)Request.Query["offset"], defaultValue: 0);

                // Paging is applied after the cache, so every page of one query reads the same
                // cached list.
                var matches = historicPlaylistsTrackSummary.Paginate(count, offset);

                return Response.AsJson(matches, HttpStatusCode.OK);
            };
        }
    }
}
