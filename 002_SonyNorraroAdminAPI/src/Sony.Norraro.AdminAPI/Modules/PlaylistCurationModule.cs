/*
 * Serves two asynchronous Nancy GET routes for playlist curation: one takes a track URI and
 * returns playlists recommended for it, the other takes a playlist URI and returns tracks
 * recommended for it. Both ask `_moodagentApi` for a page of recommendations, with limit and
 * offset defaulting to 100 and 0. The raw results are then enriched with Spotify Web API track and
 * album data, editorial playlist rows and attributes, browse-category placements, buzz category
 * names and stream counts. Independent lookups are started as tasks before any is awaited, so they
 * run concurrently. Their results are joined back to the recommendations by URI or track id.
 */
using Sony.Norraro.AdminAPI.Config;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nancy;
using Nancy.LightningCache;
using Nancy.ModelBinding;
using Nancy.Responses;
using Nancy.Security;
using Sony.Norraro.ApiConsumer;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.Moodagent;
using Sony.Norraro.Core.SonyMusic;
using Sony.Norraro.Tasks;
using Sony.Norraro.Core.SpotifyBrowse.Data;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyWebAPI.Model;
using Artist = Sony.Norraro.SpotifyWebAPI.Model.Artist;
using Image = Sony.Norraro.SpotifyWebAPI.Model.Image;
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.Buzz;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Core.SpotifyBrowse;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    /// Each route handler is registered in the constructor, and every enrichment step uses the
    /// injected managers held in the fields below.
    /// </summary>
    public class PlaylistCurationModule : BaseModule
    {
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly MoodagentApi _moodagentApi;
        private readonly EditorialPlaylistViewModelHelper _editorialPlaylistViewModelHelper;
        private readonly SonyMusicManager _sonyMusicManager;
        private readonly BuzzAccountManager _buzzAccountManager;
        private readonly SpotifyBrowseManager _spotifyBrowseManager;
        private readonly SpotifyPlaylistHistoricTrackListManager _spotifyPlaylistHistoricTrackListManager;

        /// <summary>
        /// The `true` argument in each route registration marks the handler as async, receiving the
        /// route parameters and a cancellation token.
        /// </summary>
        public PlaylistCurationModule(IApplicationInstanceManager applicationInstanceManager, SpotifyWebApi spotifyWebApi, EditorialPlaylistManager editorialPlaylistManager, MoodagentApi moodagentApi, EditorialPlaylistViewModelHelper editorialPlaylistViewModelHelper, SonyMusicManager sonyMusicManager, BuzzAccountManager buzzAccountManager, SpotifyBrowseManager spotifyBrowseManager, SpotifyPlaylistHistoricTrackListManager spotifyPlaylistHistoricTrackListManager)
            : base(applicationInstanceManager)
        {
            _spotifyWebApi = spotifyWebApi;
            _editorialPlaylistManager = editorialPlaylistManager;
            _moodagentApi = moodagentApi;
            _editorialPlaylistViewModelHelper = editorialPlaylistViewModelHelper;
            _sonyMusicManager = sonyMusicManager;
            _buzzAccountManager = buzzAccountManager;
            _spotifyBrowseManager = spotifyBrowseManager;
            _spotifyPlaylistHistoricTrackListManager = spotifyPlaylistHistoricTrackListManager;

            Get["GetPlaylistCurationMoodagentPlaylistSuggestion", "/playlistCuration/Moodagent/PlaylistSuggestion", true] = async (parameters, cancellationToken) =>
            {
                // A missing query value casts to null, so both a missing and a blank trackUri end
                // in 400 before any outside call is made.
                string trackUri = (string) Request.Query.trackUri;
                if (String.IsNullOrWhiteSpace(trackUri))
                {
                    return HttpStatusCode.BadRequest;
                }

                int limit = (int?) Request.Query.limit ?? 100;
                int offset = (int?) Request.Query.offset ?? 0;
                string region = (string) Request.Query.region;
                // streamsRegion only changes the region used for stream counts (see the
                // `streamsRegion ?? region` below); track availability still uses region.
                string streamsRegion = (string) Request.Query.streamsRegion;

                var trackLink = new SpotifyLink(trackUri);
                // The track is fetched and awaited while building the view model, before
                // recommendations are requested. An unknown track therefore throws a 400 from
                // GetTrackViewModelAsync, and the recommendation service is never called.
                var viewModel = new MoodagentPlaylistRecommendationViewModel()
                {
                    Items = new List<PlaylistCurationMoodagentAnalysis>(),
                    Pagination = new Pagination()
                    {
                        Limit = limit,
                        Offset = offset,
                        Total = 0
                    },
                    Track = await GetTrackViewModelAsync(trackLink, region)
                };

                var playlistResponse = await _moodagentApi.GetPlaylistsRecommendationsFromTrackAsync(
                    trackLink,
                    limit,
                    offset
                );

                // With no results, Items stays the empty list and Total stays 0, so the client
                // still gets the track and the echoed paging values.
                if (playlistResponse?.Results != null && playlistResponse.Results.Any())
                {
                    viewModel.Items = await BuildPlaylistRecommendationViewModelAsync(playlistResponse, viewModel.Track.Isrc, streamsRegion ?? region);
                    viewModel.Pagination.Total = playlistResponse.NumResults;
                }

                return Response.AsJson(viewModel);
            };

            
            // Mirror of the route above, recommending tracks for a playlist instead of playlists
            // for a track.
            Get["GetPlaylistCurationMoodagentTrackSuggestion", "/playlistCuration/Moodagent/TrackSuggestion", true] = async (parameters, cancellationToken) =>
            {
                string playlistUri = (string)Request.Query.playlistUri;
                if (string.IsNullOrWhiteSpace(playlistUri))
                {
                    return HttpStatusCode.BadRequest;
                }
                SpotifyLink playlistLink = new SpotifyLink(playlistUri);

                var limit = (int?)Request.Query.limit ?? 100;
                var offset = (int?)Request.Query.offset ?? 0;
                string region = (string)Request.Query.region;

                // The playlist lookup is started but not awaited here, so it runs alongside the
                // recommendation build. Any exception it raises surfaces at the await below.
                var playlistViewModelTask = GetPlaylistCurationPlaylistItemViewModelAsync(playlistLink);

                var viewModel = await GetTrackRecommendationViewModelAsync(playlistLink, limit, offset, region);
                viewModel.Playlist = await playlistViewModelTask;

                return Response.AsJson(viewModel);
            };
        }

        /// <summary>
        /// Turns playlist recommendations into curation rows. Only recommended playlists that exist
        /// as editorial playlists survive the join. Every row also gets a flag saying whether the
        /// given ISRC was earlier listed on that playlist.
        /// </summary>
        private async Task<List<PlaylistCurationMoodagentAnalysis>> BuildPlaylistRecommendationViewModelAsync(PlaylistRecommendationResponse playlistResponse, string isrc, string region)
        {
            var playlistUris = playlistResponse.Results.Select(p => p.SpotifyURI).ToList();

            // All four lookups take the same URI list and are started together before the first
            // await, so they run concurrently.
            var editorialPlaylistsTask = _editorialPlaylistManager.GetEditorialPlaylistsAsync(playlistUris);
            var playlistAttributesTask = _editorialPlaylistManager.GetPlaylistAttributesAsync(playlistUris);
            var browsePlaylistsTask = _spotifyBrowseManager.GetSpotifyBrowsePlaylistsSummaryAsync(DateTime.Today, playlistUris);
            var previousPlaylistUrisTask = _spotifyPlaylistHistoricTrackListManager.GetAllPreviousPlaylistUrisAsync(isrc, playlistUris);

            // One Spotify link can have several editorial playlist rows, one per application.
            // Grouping keeps all of them per link so BuildPlaylistViewModel can list every
            // application id as a market.
            var allPlaylistDic = (await editorialPlaylistsTask)
                .GroupBy(k => k.SpotifyLink)
                .ToDictionary(k => k.Key, v => v.ToList());
            
            var playlistAttributes = await playlistAttributesTask;

            var browsePlaylists = await browsePlaylistsTask;
            // A playlist can appear in several browse categories or markets, so each URI maps to a
            // list of placements.
            var browseLookup = browsePlaylists.GroupBy(k => k.PlaylistUri).ToDictionary(k => k.Key, v => v.ToList());

            // The inner join drops recommendations with no editorial match and keeps the
            // recommendation order. Example: results A, B, C with editorial rows only for A and C
            // yield two rows, A then C.
            var joinedPlaylists = playlistResponse.Results.Join(allPlaylistDic, item => item.SpotifyURI, pair => pair.Key.Uri, (item, pair) => new{Playlist = pair, Moodagent = item}).ToList();
            var previousPlaylistUris = await previousPlaylistUrisTask;
            var buzzCategories = _buzzAccountManager.GetBuzzCategories().ToDictionary(k => k.ID, v => v.Name);

            // Missing attributes give null Followers, and missing browse data gives a null Browse
            // rather than an empty list.
            var viewModels = joinedPlaylists.Select(p => new PlaylistCurationMoodagentAnalysis
            {
                Playlist = BuildPlaylistViewModel(p.Playlist.Value, playlistAttributes.GetValueOrDefault(p.Playlist.Key.Uri), buzzCategories, previousPlaylistUris.Contains(p.Playlist.Key.Uri)),
                Browse = BuildBrowsePlaylistViewModel(browseLookup.GetValueOrDefault(p.Playlist.Key.Uri)),
                Moodagent = p.Moodagent
            }).ToList();

            // Stream counts are written into the same playlist view model instances held by
            // viewModels, so the returned list sees them. Cast throws if a view model does not
            // implement IStreamSummaryViewModel.
            await _editorialPlaylistViewModelHelper.FillStreamsAsync(viewModels.Select(p => p.Playlist).Cast<IStreamSummaryViewModel>().ToList(), region);

            return viewModels;
        }

        /// <summary>
        /// One browse-category placement of a playlist in one market, copied straight from a
        /// SpotifyBrowseCategoryStatItem.
        /// </summary>
        public class SpotifyBrowseViewModel
        {
            public string Region { get; set; }
            public string CategoryName { get; set; }
            public string CategoryId { get; set; }
            public int Position { get; set; }
            public int PeakPosition { get; set; }
        }

        /// <summary>
        /// A null input returns null, not an empty list, so clients must treat a missing Browse as
        /// "no placements".
        /// </summary>
        private List<SpotifyBrowseViewModel> BuildBrowsePlaylistViewModel(List<SpotifyBrowseCategoryStatItem> browseCategoryStatItems)
        {
            return browseCategoryStatItems?.Select(b => new SpotifyBrowseViewModel
            {
                CategoryId = b.CategoryId,
                CategoryName = b.CategoryName,
                Region = b.Market,
                Position = b.Position,
                PeakPosition = b.PeakPosition
            }).ToList();
        }

        private async Task<PlaylistCurationTrackItemViewModel> GetTrackViewModelAsync(SpotifyLink trackLink, string region)
        {
            var trackIds = new List<string> { trackLink.ExtractTrackID() };
            var track = (await _spotifyWebApi.GetAllTracksAsync(trackIds))
                .FirstOrDefault();

            if (track == null)
            {
                throw new NancyStatusException(HttpStatusCode.BadRequest, "Could not find track");
            }

            var fullAlbum = (await _spotifyWebApi.GetAllAlbumInfoAsync(track.album.id.AsEnumerable()))
                .FirstOrDefault();

            var trackViewModel = BuildTrackItemViewModel(track, region, fullAlbum);

            return trackViewModel;
        }

        /// <summary>
        /// Builds a page of track recommendations for a playlist. Tracks and albums are looked up
        /// in the given region, and each row is flagged by whether its album UPC is known to
        /// `_sonyMusicManager`.
        /// </summary>
        private async Task<MoodagentTrackRecommendationViewModel> GetTrackRecommendationViewModelAsync(
            SpotifyLink playlistLink,
            int limit,
            int offset,
            string region)
        {
            var trackRecommendationResponse = await _moodagentApi.GetTrackRecommendationsFromPlaylistAsync(
                playlistLink,
                limit,
                offset
            );

            // An empty or missing result set returns an empty page with Total 0 and skips all
            // Spotify lookups.
            if (trackRecommendationResponse?.Results == null || !trackRecommendationResponse.Results.Any())
            {
                return new MoodagentTrackRecommendationViewModel()
                {
                    Items = new List<PlaylistCurationTrackMoodagentAnalysis>(),
                    Pagination = new Pagination()
                    {
                        Limit = limit,
                        Offset = offset,
                        Total = 0
                    }
                };
            }

            // Distinct avoids fetching the same track twice when the service repeats an id.
            var trackIds = trackRecommendationResponse.Results.Select(t => t.TrackID).Distinct().ToList();
            var allTracks = await _spotifyWebApi.GetAllTracksAsync(trackIds, region);

            // Tracks the Spotify lookup could not return come back as nulls and are removed here;
            // the join below then drops their recommendations.
            allTracks = allTracks.FilterNull().ToList();

            var albumsIds = allTracks.Select(t => t.album.id).Distinct();
            var albums = await _spotifyWebApi.GetAllAlbumInfoAsync(albumsIds, region);
            var albumDic = albums
                .ToDictionary(k => k.id, 
                    v => v);

            var albumUpcsMapping = albums.Select(a => new { upc = a.external_ids.upc, albumId = a.id });
            // Null UPCs are removed so only real codes are sent to IsSonyAlbumAsync.
            var albumUpcs = albumUpcsMapping.Select(u => u.upc).FilterNull().Distinct().ToList();
            var sonyUpcs = await _sonyMusicManager.IsSonyAlbumAsync(albumUpcs, market: region);

            // When a market is given, Spotify may relink a track and return a different id, with
            // linked_from holding the requested one. Joining on `linked_from?.id ?? id` matches
            // the id the recommendation used. Example: requested X returned as Y with linked_from
            // X still joins on X.
            var viewModels = trackRecommendationResponse.Results.Join(
                    allTracks, 
                    item => item.TrackID, 
                    track => track.linked_from?.id ?? track.id,
                    (item, track) => new PlaylistCurationTrackMoodagentAnalysis
                {
                    Moodagent = item,
                    Track = BuildTrackItemViewModel(track, region, albumDic?.GetValueOrDefault(track?.album.id))
                })
                .ToList();

            // Tracks whose album has no UPC keep the default IsSony value instead of being marked
            // false.
            foreach (var viewModel in viewModels)
            {
                if (viewModel.Track.AlbumUpc != null)
                {
                    viewModel.Track.IsSony = sonyUpcs.Contains(viewModel.Track.AlbumUpc);    
                }
            }

            var paginatedContent = new MoodagentTrackRecommendationViewModel()
                {
                    Items = viewModels.ToList(),
                    Pagination = new Pagination()
                    {
                        Limit = limit,
                        Offset = offset,
                        Total = trackRecommendationResponse.NumResults
                    }
                };

            return paginatedContent;
        }

        /// <summary>
        /// Pure mapping from a Spotify track and optional full album to the curation track row; it
        /// calls no services.
        /// </summary>
        private static PlaylistCurationTrackItemViewModel BuildTrackItemViewModel(SpotifyWebAPI.Model.Track track, string region, FullAlbumItem fullAlbum)
        {
            var trackViewModel = new PlaylistCurationTrackItemViewModel
            {
                Name = track.name,
                Artists = track.artists.Select(ta => ta.name).ToList(),
                AlbumImageUrl = track.album?.images?.OrderByDescending(i => i?.width).FirstOrDefault()?.url,
                Popularity = track.popularity,
                SpotifyUri = track.uri,
                Isrc = track.external_ids?.isrc,
                Regions = GetAvailableRegions(region, track),
                PreviewUrl = track.preview_url,
                Duration = track.duration_ms / 1000,
                Explicit = track.@explicit,
                Copyright = fullAlbum?.copyrights,
                AlbumName = track.album?.name,
                AlbumUri = track.album?.uri,
                AlbumUpc = fullAlbum?.external_ids?.upc
            };
            return trackViewModel;
        }

        /// <summary>
        /// Without a region, returns the track's full available_markets list. With a region, the
        /// list is that region in upper case if the track is playable, or empty otherwise. Example:
        /// region "se" and is_playable true give ["SE"]; a null is_playable counts as not playable.
        /// </summary>
        private static List<string> GetAvailableRegions(string region, SpotifyWebAPI.Model.Track track)
        {
            if (string.IsNullOrWhiteSpace(region)) return track.available_markets;
            return (track.is_playable ?? false) ? new List<string>() { region.ToUpperInvariant() } : new List<string>();
        }
        
        /// <summary>
        /// Builds the header view model for the requested playlist. Only the first editorial row is
        /// used, so Markets holds at most one application id here.
        /// </summary>
        private async Task<PlaylistCurationPlaylistItemViewModel> GetPlaylistCurationPlaylistItemViewModelAsync(SpotifyLink playlistLink)
        {
            var playlistUris = new List<string>{playlistLink.Uri};

            var requestPlaylist = (await _editorialPlaylistManager.GetEditorialPlaylistsAsync(playlistUris)).FirstOrDefault();

            var requestPlaylistAttributes = await _editorialPlaylistManager.GetPlaylistAttributesAsync(playlistUris);
                
            var buzzCategories = _buzzAccountManager.GetBuzzCategories();
            var buzzCategoriesDic = buzzCategories.ToDictionary(k => k.ID, v => v.Name);
            var singlePlaylistList = new List<Contracts.Entities.EditorialPlaylist>(){requestPlaylist};
            // TrackPreviouslyAdded is left null on this path because no seed track is involved.
            var playlistViewModel = this.BuildPlaylistViewModel(singlePlaylistList, requestPlaylistAttributes.Values.FirstOrDefault(), buzzCategoriesDic);
            
            return playlistViewModel;
        }

        /// <summary>
        /// playlists must be non-empty, since First throws otherwise. Shared fields come from the
        /// first row, while Markets collects the distinct application ids across all rows.
        /// </summary>
        private PlaylistCurationPlaylistItemViewModel BuildPlaylistViewModel(List<Contracts.Entities.EditorialPlaylist> playlists,
            Contracts.Entities.EditorialPlaylistAttributes attributes, Dictionary<int, string> buzzCategories, bool? trackPreviouslyAdded = null)
        {
            var firstPlaylist = playlists.First();
            // The buzz category name is null when the playlist has no category id or the id is not
            // in the lookup.
            string buzzCategoryName = firstPlaylist.BuzzCategoryId != null && buzzCategories.ContainsKey(firstPlaylist.BuzzCategoryId.Value) ? buzzCategories[firstPlaylist.BuzzCategoryId.Value] : null;

            return new PlaylistCurationPlaylistItemViewModel
            {
                Id = firstPlaylist.ID,
                Name = firstPlaylist.Name,
                CountryCode = firstPlaylist.CountryCode,
                Markets = playlists.Select(p=>p.ApplicationID).Distinct(),
                BuzzCategoryId = firstPlaylist.BuzzCategoryId,
                BuzzCategoryName = buzzCategoryName,
                Followers = attributes?.Followers,
                SpotifyImageFileName = firstPlaylist.SpotifyImageFileName,
                SpotifyLink = firstPlaylist.SpotifyLinkUri,
                TrackPreviouslyAdded = trackPreviouslyAdded
            };
        }
    }
}
