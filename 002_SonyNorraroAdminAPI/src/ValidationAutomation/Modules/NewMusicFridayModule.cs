/*
 * Serves New Music Friday data over HTTP through Nancy routes: a per-Friday track list,
 * registration of a Spotify playlist, the Fridays that have data, and the playlists being
 * followed. The track route reads date, market and paging from the query string and loads the
 * cached tracklists of every referenced playlist. It then fetches Spotify track and album data and
 * runs two Sony album lookups at the same time. From these it builds one view model per ISRC, then
 * sorts and paginates them. The add-playlist route checks the body and confirms the playlist
 * exists on Spotify. It registers the playlist for tracking only if it is not yet tracked, and
 * then hands it to the New Music Friday manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.AdminAPI.ViewModels.NewMusicFriday;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.SonyMusic;
using Sony.Norraro.NewMusicFriday;
using Sony.Norraro.NewMusicFriday.Caching;
using Sony.Norraro.NewMusicFriday.Caching.Models;
using Sony.Norraro.NewMusicFriday.Models;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.Utility.Logging;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    /// The logger and application instance manager go to BaseModule, and the track route uses the
    /// inherited Logger for its logging wrapper.
    /// </summary>
    public class NewMusicFridayModule : BaseModule
    {
        private readonly NewMusicFridayManager _nmfManager;
        private readonly NewMusicFridayFactory _nmfFactory;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly SonyMusicManager _sonyMusicManager;
        private readonly SpotifyTrackManager _spotifyTrackManager;

        public NewMusicFridayModule(IApplicationInstanceManager applicationInstanceManager, NewMusicFridayManager newMusicFridayManager, NewMusicFridayFactory nmfFactory, SpotifyWebApi spotifyWebApi,
                                     SpotifyPlaylistManager spotifyPlaylistManager, SonyMusicManager sonyMusicManager, SpotifyTrackManager spotifyTrackManager, ILogger logger)
            : base(applicationInstanceManager, logger)
        {
            _nmfManager = newMusicFridayManager;
            _nmfFactory = nmfFactory;
            _spotifyWebApi = spotifyWebApi;
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _sonyMusicManager = sonyMusicManager;
            _spotifyTrackManager = spotifyTrackManager;

            // The handler runs inside LogActionWrapper with a route label and the extracted
            // request data, and its result is serialized as JSON.
            Get["GetSpotifyTracksForFriday", "/newMusicFriday/spotify/", true] = async (parameters, cx) =>
            {
                var result = await LogActionWrapper.Execute(async () => await GetSpotifyTracksForFriday(Request), Logger, "/newMusicFriday/spotify/ -> GetSpotifyTracksForFriday", ExtractRequestData(Request));
                return Response.AsJson(result);
            };

            Post["AddSpotifyNewMusicFridayPlaylist", "/newMusicFriday/spotify/addPlaylist", true] = async (parameters, cx) =>
            {
                var nmfPlaylist = this.Bind<NewMusicFridayPlaylistViewModel>();

                // The null-conditional checks mean a missing body, or a blank PlaylistId or
                // CountryCode, returns 400 before Spotify is called.
                if (string.IsNullOrWhiteSpace(nmfPlaylist?.PlaylistId) || string.IsNullOrWhiteSpace(nmfPlaylist?.CountryCode))
                {
                    return HttpStatusCode.BadRequest;
                }

                var fetchedPlaylist = await _spotifyWebApi.GetPlaylistByIdAsync(nmfPlaylist.PlaylistId);

                // If Spotify returns no playlist, or one without tracks, the route returns 404 and
                // stores nothing.
                if (fetchedPlaylist?.Tracks == null)
                {
                    return HttpStatusCode.NotFound;
                }

                // Tracking is added only when the playlist manager does not know the id, so
                // repeated posts do not register it twice; SaveTracklist is set so its tracklist
                // is kept.
                if (_spotifyPlaylistManager.GetPlaylistById(nmfPlaylist.PlaylistId) == null)
                {
                    await _spotifyPlaylistManager.AddSpotifyPlaylistsForTrackingAsync(new List<SpotifyPlaylistTrackingReference>
                    {
                        new SpotifyPlaylistTrackingReference
                        {
                            PlaylistId = fetchedPlaylist.id,
                            Name = fetchedPlaylist.name,
                            User = fetchedPlaylist.owner.id,
                            SaveTracklist = true
                        }
                    });
                }

                // This step runs on every valid request, whether or not tracking was just added,
                // and the response is whatever AddPlaylist returns.
                var resultantPlaylist = _nmfManager.AddPlaylist(new SpotifyNewMusicFridayPlaylist
                {
                    PlaylistId = nmfPlaylist.PlaylistId,
                    Market = nmfPlaylist.CountryCode
                });

                return Response.AsJson(resultantPlaylist);
            };

            Get["GetAllAvailableSpotifyNewMusicFridays", "/newMusicFriday/spotify/availableDates", true] = async (parameters, cx) =>
            {
                var availableDates = await _nmfManager.GetAvailableFridays();
                return Response.AsJson(availableDates.Select(x => x.ToNeutralShortDateString()));
            };

            Get["GetSpotifyPlaylists", "/newMusicFriday/spotify/playlists", true] = async (parameters, cx) =>
            {
                var nmfPlaylistData = await _nmfFactory.GetPlaylistsData();

                // Market is lower-cased here, as it is for the country codes in the track list
                // route.
                return Response.AsJson(nmfPlaylistData.Select(x => new NewMusicFridayPlaylistViewModel
                {
                    PlaylistId = x.PlaylistId,
                    Name = x.Name,
                    CountryCode = x.Market.ToLowerInvariant(),
                    Followers = x.Followers,
                    FridayLastUpdatedDate = x.FridayLastUpdatedDate.ToNeutralShortDateString(),
                    TrackLastAdded = x.TrackLastAdded
                }));
            };
        }

        /// <summary>
        /// A "date" query value that DateTime.TryParse accepts is used as is, without snapping to a
        /// Friday, so 2020-03-11 stays a Wednesday; a missing or unparseable value gives the
        /// preceding or current Friday of the UTC clock.
        /// </summary>
        private DateTime DetermineDateToUse(Request request)
        {
            var dateToUse = request.Query.date;
            var parsedDate = new DateTime();

            if(DateTime.TryParse((string) dateToUse, out parsedDate))
            {
                return parsedDate;
            } else
            {
                return _nmfManager.GetPrecedingOrCurrentFriday(DateTime.UtcNow);
            }
        }

        private async Task<PaginatedContent<NewMusicFridayTrackViewModel>> GetSpotifyTracksForFriday(Request request)
        {
            var date = DetermineDateToUse(request);
            string market = (string) request.Query.market;
            // Without limit or offset in the query, the first 100 tracks are returned.
            int limit = (int?) request.Query.limit ?? 100;
            int offset = (int?) request.Query.offset ?? 0;

            var viewModel = await GetTrackListResponseAsync(date, limit, offset, market);

            return viewModel;
        }

        private async Task<PaginatedContent<NewMusicFridayTrackViewModel>> GetTrackListResponseAsync(DateTime date, int limit, int offset, string market)
        {
            // Keys are playlist ids; the values are used later as each playlist's country code.
            var playlistReferences = _nmfManager.GetPlaylistReferenceCacheItems();
            var playlistCollections = await _nmfManager.GetTracklists(playlistReferences.Keys, date);
            // This dictionary is indexed directly by each tracklist entry's PlaylistId when
            // building view models.
            var spotifyPlaylists = _spotifyPlaylistManager.GetPlaylistsByIds(playlistReferences.Keys)
                .ToDictionary(k => k.PlaylistId, v => v);

            // Entries are grouped by ISRC so a song found in several playlists is fetched once,
            // using the first entry in its group that has a TrackId.
            var trackIds = playlistCollections.SelectMany(p => p.Value)
                .GroupBy(p => p.Isrc)
                .Select(p =>
                {
                    return p.FirstOrDefault(x => !string.IsNullOrEmpty(x.TrackId)).TrackId;
                }).ToList();

            var spotifyTracks = await _spotifyWebApi.GetAllTracksAsync(trackIds);

            // Album ids come from the fetched tracks, so albums are requested only for tracks
            // Spotify returned.
            var albumIds = spotifyTracks.Select(x => x.album.id);

            var spotifyAlbums = await _spotifyWebApi.GetAllAlbumInfoAsync(albumIds);

            var unfilteredUpc = spotifyAlbums.Select(x => x.external_ids.upc);
            // The Sony album lookup gets distinct, non-null UPCs, while IsSonyAlbumAsync below
            // receives unfilteredUpc with its nulls and duplicates.
            var upcs = unfilteredUpc.FilterNull().Distinct().ToList();

            // The two Sony lookups run in parallel, and each writes only its own captured
            // variable; both are read only after EnsureAllSuccessAsync has been awaited.
            var tasks = new List<Task>();
            var sonyUpcs = new Dictionary<string, SpotifyAnalyticsAccount>();
            var sonyAlbumsList = Enumerable.Empty<string>();

            tasks.Add(Task.Run(async () => sonyUpcs = await _sonyMusicManager.GetSonyAlbumAsync(upcs, MusicService.SpotifyAnalytics, market)));

            tasks.Add(Task.Run(async () =>
            {
                var sonyAlbums = await _sonyMusicManager.IsSonyAlbumAsync(unfilteredUpc.ToList(), MusicService.SpotifyAnalytics, market);
                sonyAlbumsList = sonyAlbums.Distinct().ToArray();
            }));

            await tasks.EnsureAllSuccessAsync();

            // This regroups by ISRC the same way as above, so each view model describes the same
            // track whose Spotify data was fetched.
            var trackViewModels = playlistCollections
            .SelectMany(p => p.Value)
            .GroupBy(p => p.Isrc)
            .Select(p =>
            {
                var track = p.FirstOrDefault(x => !string.IsNullOrEmpty(x.TrackId));
                // Position is 1-based, so PlaylistIndex 0 becomes 1. TopTenFeatureCount counts
                // entries with index below 10; indices 3 and 12 give 1. SonyRelease is looked up
                // by the track's album UPC, and IsSony is judged from the matched Spotify track's
                // URL.
                return new NewMusicFridayTrackViewModel
                {
                    Isrc = p.Key,
                    TrackName = track?.TrackName,
                    TrackId = track?.TrackId,
                    Artists = track?.Artists,
                    Playlists = p.Select(pi => new NewMusicFridayTrackPlaylistReference
                    {
                        PlaylistId = pi.PlaylistId,
                        Position = pi.PlaylistIndex + 1,
                        CountryCode = playlistReferences[pi.PlaylistId].ToLowerInvariant(),
                        AddedDate = pi.Added,
                        PlaylistImageUrl = spotifyPlaylists[pi.PlaylistId]?.Image
                    }).OrderBy(x => x.Position).ToList(),
                    AlbumImageUrl = track?.AlbumImageUrl,
                    TopTenFeatureCount = p.Count(pi => pi.PlaylistIndex < 10),
                    SonyRelease = sonyUpcs.GetValueOrNull(track?.AlbumUpc),
                    IsSony = _spotifyTrackManager.IsSonyByUrlAndUpc(spotifyTracks, spotifyAlbums, sonyAlbumsList, spotifyTracks.Where(x => x.id == track.TrackId).FirstOrDefault()?.external_urls.spotify)
                };
            });

            // All view models are sorted before paging, first by how many playlists feature the
            // track, then by top-ten count. With limit 100 and offset 0 the caller gets the top
            // 100.
            return trackViewModels.ToList().OrderByDescending(x => x.Playlists.Count)
                                           .ThenByDescending(x => x.TopTenFeatureCount)
                                           .ToList().Paginate(limit, offset);
        }

    }
}
