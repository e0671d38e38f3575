/*
 * Serves a Nancy GET endpoint that returns one page of the most playlisted tracks as JSON. Query
 * parameters choose the release type, time period, country, buzz category and region. The handler
 * fetches the toplist and flags each entry as Sony or not. To do that it resolves each entry's
 * Spotify track and album and checks the album UPCs through the Sony music manager. The list is
 * then paginated, and the items on the page are enriched with Spotify album and preview data found
 * by ISRC.
 */
namespace Sony.Norraro.AdminAPI.Modules.MostPlaylistedTracks
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web;
    using Contracts.Definitions;
    using Core.TopLists;
    using Norraro.Contracts.Abstractions;
    using Norraro.Contracts.Entities;
    using Norraro.Playlists.Spotify;
    using Norraro.SpotifyWebAPI.Model;
    using Norraro.Utility;
    using Norraro.Utility.Extensions;
    using Norraro.Utility.Logging;
    using global::Nancy;
    using ViewModels;
    using SpotifyLink = Contracts.Entities.SpotifyLink;

    public class MostPlaylistedTracksModule : BaseModule
    {
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly SpotifyWebAPI.SpotifyWebApi _spotifyWebApi;

        public MostPlaylistedTracksModule(IApplicationInstanceManager applicationInstanceManager,
            TopListManager topListManager,
            SpotifyPlaylistManager spotifyPlaylistManager,
            SpotifyWebAPI.SpotifyWebApi spotifyWebApi,
            SpotifyTrackManager spotifyTrackManager,
            ISonyMusicManager sonyMusicManager,
            ILogger logger) : base(applicationInstanceManager, logger)
        {
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _spotifyWebApi = spotifyWebApi;

            // The handler runs inside LogActionWrapper with the extracted request data, so each
            // call is logged under the given action name.
            Get["MostPlaylistedTrack", "/MostPlaylistedTrack", true] = async (parameters, cx) =>
            {
                var viewModel = await LogActionWrapper.Execute(async () =>
                    await MostPlaylistedTrack(topListManager,
                        _spotifyWebApi,
                        spotifyTrackManager,
                        sonyMusicManager,
                        Request),
                    Logger,
                    "/MostPlaylistedTrack -> MostPlaylistedTrack",
                    ExtractRequestData(Request));

                return Response.AsJson(viewModel);
            };
        }

        private async Task<MostPlaylistedTracksViewModel> MostPlaylistedTrack(
            TopListManager topListManager,
            SpotifyWebAPI.SpotifyWebApi spotifyWebApi,
            SpotifyTrackManager spotifyTrackManager,
            ISonyMusicManager sonyMusicManager,
            Request request)
        {
            // A missing or unrecognised trackReleaseType falls back to All. A missing or
            // unparsable limit or offset falls back to 250 or 0.
            var trackReleaseType = ((string) Request.Query.trackReleaseType).ToEnumOrDefault<TrackReleaseType>() ?? TrackReleaseType.All;
            var topListType = GetTopListTypeFromRequest(request);
            var countryCode = (string) request.Query.countryCode;
            // buzzCategoryId stays nullable and is passed unchanged to the toplist query and to
            // the echoed filter.
            int? buzzCategoryId = (int?) request.Query.buzzCategoryId;
            var limit = ((string) request.Query.limit).ToIntOrFallback(250);
            var offset = ((string) request.Query.offset).ToIntOrFallback(0);
            var region = (string)request.Query.region;

            var toplist = await topListManager.GetToplistAsync(trackReleaseType, countryCode, topListType, buzzCategoryId);
            // OfType<string>() drops entries whose URI yields no track ID, so this list can be
            // shorter than the toplist.
            var spotifyTrackIds = toplist.Select(x => new SpotifyLink(x.TrackUri).ExtractTrackID()).OfType<string>().ToList();
            var spotifyTracks = await spotifyWebApi.GetAllTracksAsync(spotifyTrackIds);
            var spotifyAlbumIds = spotifyTracks.Select(x => x.album.id);
            var spotifyAlbums = await spotifyWebApi.GetAllAlbumInfoAsync(spotifyAlbumIds);

            // The result is used as a collection of UPCs and is deduplicated before the per-track
            // checks.
            var isSonyAlbum = await sonyMusicManager.IsSonyAlbumAsync(spotifyAlbums.Select(x => x.external_ids.upc).ToList(), MusicService.Spotify, region);
            var sonyAlbumUpcs = isSonyAlbum.Distinct().ToList();
            // Flags are set on the whole toplist before pagination, so every entry carries IsSony,
            // not only the returned page.
            foreach (var track in toplist)
            {
                track.IsSony = spotifyTrackManager.IsSonyByUrlAndUpc(spotifyTracks, spotifyAlbums, sonyAlbumUpcs, track.TrackUri);
            }

            var paginatedContent = toplist.Paginate(limit, offset);
            
            var viewModel = new MostPlaylistedTracksViewModel(paginatedContent)
            {
                Filter = new MostPlaylistedTracksFilter
                {
                    TrackReleaseType = trackReleaseType,
                    TopListType = topListType,
                    BuzzCategoryId = buzzCategoryId,                    
                    CountryCode = countryCode
                }
            };

            // Enrichment is skipped when the page is empty, so no lookups run with empty ID lists.
            if (viewModel.Items.Any())
                await FillViewModelAsync(viewModel);

            return viewModel;
        }

        /// <summary>
        /// Maps timePeriod "3", "7", "30" and "90" to the matching windows by exact string
        /// comparison. Empty or missing values, and any other value such as "14" or " 7", give
        /// Today.
        /// </summary>
        private TopListType GetTopListTypeFromRequest(Request request)
        {
            var timePeriodAsString = (string) request.Query.timePeriod;

            if (string.IsNullOrWhiteSpace(timePeriodAsString))
                return TopListType.Today;

            if (timePeriodAsString.Equals("3"))
                return TopListType.Last3Days;

            if (timePeriodAsString.Equals("7"))
                return TopListType.Last7Days;

            if (timePeriodAsString.Equals("30"))
                return TopListType.Last30Days;
                    
            if (timePeriodAsString.Equals("90"))
                return TopListType.Last90Days;

            return TopListType.Today;
        }

        /// <summary>
        /// Enriches in three steps: ISRC to Spotify track ID through the playlist manager, track ID
        /// to full track through the web API, then copy onto each item.
        /// </summary>
        private async Task FillViewModelAsync(MostPlaylistedTracksViewModel viewModel)
        {
            var isrcs = viewModel.Items.Select(t => t.ISRC).ToList();
            var isrcTrackIdMapping = await _spotifyPlaylistManager.GetTrackIdFromISRCAsync(isrcs);
            var spotifyTracks = await _spotifyWebApi.GetAllTracksAsync(isrcTrackIdMapping.Values.ToList());
            // Null tracks and tracks without an id are dropped, and ToDictionary throws if two
            // fetched tracks share an id.
            var spotifyTracksDic = spotifyTracks.Where(t => t?.id != null).ToDictionary(k => k.id, v => v);
            // ToDictionary throws if two page items share an ISRC, because each ISRC becomes a
            // key.
            var trackIsrcSpotifyTrackMapping =
                isrcs.ToDictionary(k => k, v => GetSpotifyTrack(spotifyTracksDic, isrcTrackIdMapping, v));

            foreach (var item in viewModel.Items)
            {
                // ArtistName is set for every item, even one without a Spotify match. For example,
                // artists A and B give "A, B".
                item.ArtistName = string.Join(", ", item.Artists.Select(p => p.Name));

                var spotifyTrack = trackIsrcSpotifyTrackMapping.GetValueOrDefault(item.ISRC);
                // Items with no resolved track keep their existing album and preview values.
                if (spotifyTrack != null)
                {
                    item.AlbumUri = spotifyTrack.album?.uri;
                    item.AlbumImageUrl = spotifyTrack.album?.images?.FirstOrDefault()?.url;
                    item.PreviewUrl = spotifyTrack.preview_url;
                }
            }
        }

        /// <summary>
        /// Returns null when the ISRC has no mapped Spotify ID or when that ID has no fetched
        /// track.
        /// </summary>
        private static SpotifyWebAPI.Model.Track GetSpotifyTrack(
            Dictionary<string, SpotifyWebAPI.Model.Track> spotifyTracksDic,
            Dictionary<string, string> isrcTrackIdMapping, string isrc)
        {
            var spotifyId = isrcTrackIdMapping.GetValueOrDefault(isrc);
            return spotifyId != null ? spotifyTracksDic.GetValueOrDefault(spotifyId) : null;
        }
    }
}
