/*
 * Registers three GET routes keyed by a playlist id that return tracklist history as JSON.
 * /historicTracklist loads a tracklist for a date, builds view models for a region, then pages
 * them in memory. /previousTracks passes limit and offset to the manager and adds the
 * SetIsSonyAsync flag to the result. /historicTracklistPlaylists resolves the id to a Spotify
 * link, loads its historic tracklist, fetches track details from the Spotify client, resolves
 * markets and converts them to historic view models. It then starts background logging of the
 * link's usage.
 */
using MoreLinq;
using Nancy;
using Newtonsoft.Json;
using Sony.Norraro.AdminAPI.Forcing;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Globalization;
using Sony.Norraro.Playlists;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.Playlists.Spotify.Model.History;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyAnalytics.Parsing;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.Utility.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public partial class SpotifyPlaylistTracklistModule : BaseModule
    {
        /// <summary>
        /// Nancy registers these routes once in the constructor, and each handler runs per request
        /// with the module's Request.
        /// </summary>
        public SpotifyPlaylistTracklistModule()
        {
            Get("/historicTracklist/{playlistId}", async parameters =>
            {
                string playlistId = Request.GetRequiredPlaylistId();

                string region = Request.Query.region;
                // Limit and offset come from the query string, with 1000 and 0 passed as
                // fallbacks.
                int limit = Maybe.ToIntOrFallback((string)Request.Query.limit, 1000);
                int offset = Maybe.ToIntOrFallback((string)Request.Query.offset, 0);
                string date = parameters.date;

                List<TracklistItem> historicTracklist = await _historicTrackListManager.GetHistoricTrackListAsync(playlistId, date);

                List<TracklistViewModel> vm = await BuildViewModelAsync(historicTracklist, region);

                // Paging happens after every item has been turned into a view model, so the full
                // tracklist is built on each request.
                var paginated = vm.Paginate(limit, offset);

                return Response.AsJson(paginated);

            });

            Get("/previousTracks/{playlistId}", async (parameters, cx) =>
            {
                string playlistId = Request.GetRequiredPlaylistId();

                int limit = Maybe.ToIntOrFallback((string)Request.Query.limit, 1000);
                int offset = Maybe.ToIntOrFallback((string)Request.Query.offset, 0);
                // When both are present, region takes precedence over market.
                string market = (string)Request.Query.region ?? (string)Request.Query.market;

                // Here limit and offset go to the manager instead of being applied to an in-memory
                // list.
                var tracks = await _historicTrackListManager.GetPreviousTracksAsync(playlistId, limit, offset);

                var responseExtended = await SetIsSonyAsync(tracks, market);

                return Response.AsJson(responseExtended);

            });

            Get("/historicTracklistPlaylists/{playlistId}", async (parameters, cx) =>
            {
                string playlistId = Request.GetRequiredPlaylistId();

                bool usePreload = false;
                // usePreload stays false when the query key is absent; otherwise the dynamic query
                // value is converted to bool.
                if (Request.Query.usePreload != null)
                {
                    usePreload = Request.Query.usePreload;
                }

                string region = Request.Query.region;

                List<HistoricTrackInPlaylistViewModel> result = new List<HistoricTrackInPlaylistViewModel>();

                PaginatedContent<HistoricTrackInPlaylistViewModel> response;

                SpotifyLink playlistSpotifyLink = null;

                // The loop runs its body once, with x equal to 0.
                for (int x = 0; x < 1; x++)
                {
                    try
                    {
                        // A failed mapping is only logged at information level, and the handler
                        // continues past the catch.
                        playlistSpotifyLink = Playlist.FromSpotifyIdMapping(playlistId);
                    }
                    catch (Exception)
                    {
                        _logger.LogInformation(string.Format(Language.PlaylistNotFoundWithIdLookup, playlistId));
                    }

                    _logger.LogInformation(string.Format(Language.HistoricTracklistPlaylistForPlaylistFound, playlistSpotifyLink.Id, playlistId));
                    // Passes 90 and false to the tracklist manager.
                    var historicTrackList = (await _tracklistManager.GetHistoricTracklist(playlistSpotifyLink, 90, false));

                    IEnumerable<Track> spotifyTracks;

                    //get tracks
                    var trackIds = historicTrackList.Select(item => item.Track.Id).ToArray();

                    List<SpotifyPagingObject<Track>> tracks = new List<SpotifyPagingObject<Track>>();
                    for (int i = 0; i < 1; i++)
                    {
                        // With i = 0, Skip(0).Take(50) sends the ids at positions 0 to 49 in a
                        // single request.
                        var t = await _spotifyClient.GetTracksAsync(trackIds.Skip(i * 50).Take(50).ToArray(), null);
                        
                        tracks.Add(t);
                    }

                    spotifyTracks = tracks.SelectMany(page => page.Tracks);

                    // Unlike /previousTracks, market is preferred here and region is the fallback.
                    string market = Request.Query.market ?? region;

                    // If market resolution or conversion throws, the error is logged and result
                    // keeps its empty list, so the response is an empty page.
                    try
                    {
                        List<HistoricPlaylistsTrackSummary> spotifyTracksWithUrls = await _linkRetriever.SetItemMarketsFromTracklistAsync(playlistId, historicTrackList, spotifyTracks.ToList(), false, market, usePreload);
                        result = _historicPlaylistExpanderService.ConvertToHistoric(spotifyTracksWithUrls, market);
                    }
                    catch (Exception ex )
                    {
                        _logger.LogError(string.Format("SpotifyPlaylistTracklistModule: Error updating missing or out of data markets. {0}", Environment.NewLine + Environment.NewLine + ex.StackTrace), ex);
                    }
                   
                }

                // The page size is fixed at 1000 with offset 0; query paging is not read by this
                // route.
                response = result.Paginate(1000, 0);

                // The task is not awaited, so the JSON response returns without waiting for usage
                // logging to finish.
                Task saveMapping = Task.Run(() => { _mappingsManager.LogLinkUsage(new List<SpotifyLink>() { new SpotifyLink() { Id = playlistSpotifyLink.Id, Type = "Playlist", Source = playlistSpotifyLink.Source } }, Request.RemoteIp()); });

                return Response.AsJson(response);
            });
        }
    }
}
