/*
 * Serves GET /TrackPlaylistAdds, which lists per-track playlist counts and subscriber totals for a
 * Spotify artist or album URI. On a cache miss it fetches the summary rows from
 * SpotifyTrackAddManager and turns each into a stub holding only TrackId and ISRC. It then swaps
 * each stub for a full mapped track when a stored local track matches. Album requests that give a
 * region also get an IsSony flag. The whole list is cached for five minutes, and limit and offset
 * are applied only when the response is built, so every page of a query reads from the same cached
 * list.
 */
namespace Sony.Norraro.AdminAPI.Modules.TrackPlaylistAdds
{
    using System.Linq;

    using Nancy;
    using Nancy.ModelBinding;

    using Sony.Norraro.AdminAPI.Modules.TrackPlaylistAdds.ViewModels;
    using Sony.Norraro.AdminAPI.ViewModels.Spotify.Analytics;
    using Sony.Norraro.AdminAPI.Utility;
    using Sony.Norraro.Contracts.Abstractions;
    using Sony.Norraro.Contracts.Definitions;
    using Sony.Norraro.Contracts.Entities;
    using Sony.Norraro.DistributedCaching;
    using Sony.Norraro.Playlists.Spotify;
    using System.Collections.Generic;
    using Sony.Norraro.Utility.Extensions;
    using Sony.Norraro.Playlists.Spotify.Model;
    using Sony.Norraro.Utility;
    using Sony.Norraro.Utility.Logging;
    using System.Linq.Expressions;
    using System;

    public class TrackPlaylistAddsModule : BaseModule
    {
        public TrackPlaylistAddsModule(
            IApplicationInstanceManager applicationInstanceManager, 
            SpotifyTrackManager spotifyTrackManager,
            ISonyMusicManager sonyMusicManager,
            DistributedCacheHandler distributedCacheHandler,
            SpotifyTrackAddManager spotifyTrackAddManager)
            : base(applicationInstanceManager: applicationInstanceManager)
        {
            // The final true registers the handler as async.
            this.Get["TrackPlaylistAdds", "/TrackPlaylistAdds", true] = async (parameters, cx) =>
            {
                string uri = Request.Query.uri;
                // A missing or blank uri returns 400 before any cache or service call.
                if (string.IsNullOrWhiteSpace(uri)) return HttpStatusCode.BadRequest;
                string region = Request.Query.region;
                // limit and offset fall back to 1000 and 0 when not given.
                int limit = ((string)Request.Query.limit).ToIntOrFallback(1000);
                int offset = ((string)Request.Query.offset).ToIntOrFallback(0);
                // The key leaves out limit and offset so all pages share one entry. For example,
                // uri spotify:artist:abc with region SE gives
                // "TrackPlaylistAdds-1.0:spotify:artist:abc:SE". A missing region interpolates as
                // empty, so the key ends with ":".
                string cacheKey = $"TrackPlaylistAdds-1.0:{uri}:{region}";
                // The as cast yields null both on a cache miss and when the stored value has
                // another type, and either case triggers a rebuild.
                var trackViewModels = distributedCacheHandler.Get(cacheKey) as List<TrackPlaylistAddViewModel>;
                if (trackViewModels == null)
                {
                    var link = new SpotifyLink(uri);
                    if (link.IsArtist())
                    {
                        // Spotify
                        var trackAdds = await spotifyTrackAddManager.GetArtistTrackSummaryAsync(link, region);
                        trackViewModels = trackAdds.Select(this.BuildTrackAddViewModel).ToList();

                        // Duplicate and null ISRCs are dropped so each is looked up once.
                        var isrcs = trackViewModels.Select(t => t.SpotifyTrack.ISRC).Distinct().FilterNull().ToArray();
                        if (isrcs.Any())
                        {
                            var localTracks = await spotifyTrackManager.GetFullLocalTracksByIsrcAsync(isrcs);
                            // ToDictionary throws if two returned local tracks share an ISRC.
                            var localTracksDic = localTracks.ToDictionary(k => k.ISRC, v => v);
                            foreach (var trackPlaylistAdd in trackViewModels)
                            {
                                var isrc = trackPlaylistAdd.SpotifyTrack.ISRC;
                                var localTrack = localTracksDic.GetValueOrDefault(isrc);
                                if (localTrack != null)
                                {
                                    // Tracks with no local match keep the stub holding only
                                    // TrackId and ISRC. The artist branch never sets IsSony, so
                                    // that flag is left out of the JSON.
                                    trackPlaylistAdd.SpotifyTrack = BuildViewModel(localTrack);
                                }
                            }
                        }

                    }
                    else if (link.IsAlbum())
                    {
                        // Spotify
                        var trackAdds = await spotifyTrackAddManager.GetAlbumTrackSummaryAsync(link);
                        trackViewModels = trackAdds.Select(this.BuildTrackAddViewModel).ToList();

                        // Album tracks are matched by Spotify track ID rather than ISRC.
                        var trackIds = trackViewModels.Select(t => t.SpotifyTrack.TrackId).Distinct().FilterNull().ToList();
                        if (trackIds.Any())
                        {
                            var localTracks = await spotifyTrackManager.GetFullLocalTracksAsync(trackIds);

                            // One flag is decided for the whole album. It stays false when no
                            // region is given or when the UPC is missing.
                            var isSony = false;
                            if (!string.IsNullOrWhiteSpace(region))
                            {
                                // The first returned track's UPC stands for the entire album.
                                // First() throws if no local tracks came back.
                                var upc = localTracks.First().Album?.Upc;
                                if (upc != null)
                                {
                                    var sonyUpc = await sonyMusicManager.IsSonyAlbumAsync(new List<string> { upc }, null, region);
                                    // Any match returned for the UPC in that region counts as
                                    // true.
                                    isSony = sonyUpc.Any();
                                }
                            }

                            var localTracksDic = localTracks.ToDictionary(k => k.TrackId, v => v);
                            foreach (var trackPlaylistAdd in trackViewModels)
                            {
                                var trackId = trackPlaylistAdd.SpotifyTrack.TrackId;
                                var localTrack = localTracksDic.GetValueOrDefault(trackId);
                                if (localTrack != null)
                                {
                                    trackPlaylistAdd.SpotifyTrack = BuildViewModel(localTrack);
                                    // The flag is set on both the add and its nested track, but
                                    // only for matched tracks. Unmatched ones keep null and omit
                                    // it from the JSON.
                                    trackPlaylistAdd.IsSony = trackPlaylistAdd.SpotifyTrack.IsSony = isSony;
                                }
                            }
                        }
                    }

                    // Cached for five minutes from now, in local time.
                    distributedCacheHandler.Put(cacheKey, trackViewModels, DateTime.Now.AddMinutes(5));
                }

                // Pagination slices the full cached list, so changing limit or offset never
                // triggers a rebuild.
                var paginatedContent = trackViewModels.Paginate(limit, offset);
                return Response.AsJson(paginatedContent);
            };
        }
        
        /// <summary>
        /// Builds a stub holding only the counts, TrackId and ISRC. These IDs later select the
        /// local track used for enrichment.
        /// </summary>
        private TrackPlaylistAddViewModel BuildTrackAddViewModel(TrackPlaylistAdd trackPlaylistAdd)
        {
            return new TrackPlaylistAddViewModel()
                       {
                           Playlists = trackPlaylistAdd.Playlists,
                           TotalPlaylistSubscribers = trackPlaylistAdd.TotalPlaylistSubscribers,
                           SpotifyTrack = new LocalSpotifyTrackViewModel
                                              {
                                                  TrackId = trackPlaylistAdd.TrackId,
                                                  ISRC = trackPlaylistAdd.TrackIsrc
                                              }
                       };
        }

        private LocalSpotifyTrackViewModel BuildViewModel(LocalSpotifyTrack spotifyTrack)
        {
            // Relies on the static AutoMapper configuration holding a map from LocalSpotifyTrack
            // to LocalSpotifyTrackViewModel.
            return AutoMapper.Mapper.Map<LocalSpotifyTrackViewModel>(spotifyTrack);
        }
    }
}
