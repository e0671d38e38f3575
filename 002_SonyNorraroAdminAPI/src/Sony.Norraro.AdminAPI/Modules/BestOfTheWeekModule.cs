/*
 * Serves Apple Music "best of the week" data to admin clients through three Nancy GET routes under
 * /newMusicFriday/appleMusic. The track route resolves a Friday, loads the cached playlist
 * references and each playlist's tracklist for that date, and merges the entries into one ranked,
 * paginated list keyed by ISRC. The other two routes return the Fridays that have data, as short
 * date strings, and each playlist's metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nancy;
using Sony.Norraro.AdminAPI.ViewModels.BestOfTheWeek;
using Sony.Norraro.AppleMusic.BestOfTheWeek;
using Sony.Norraro.AppleMusic.BestOfTheWeek.Caching.Models;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.NewMusicFriday;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class BestOfTheWeekModule : BaseModule
    {
        private readonly BestOfTheWeekFactory _botwFactory;
        private readonly BestOfTheWeekManager _botwManager;
        private readonly NewMusicFridayManager _nmfManager;

        public BestOfTheWeekModule(
            Contracts.Abstractions.IApplicationInstanceManager applicationInstanceManager,
            BestOfTheWeekFactory botwFactory,
            BestOfTheWeekManager botwManager,
            NewMusicFridayManager nmfManager) : base(applicationInstanceManager, null)
        {
            _botwFactory = botwFactory;
            _botwManager = botwManager;
            _nmfManager = nmfManager;

            Get["GetAppleMusicTracksForFriday", "/newMusicFriday/appleMusic/", true] = async (parameters, cx) =>
            {
                var date = DetermineDateToUse(Request);
                // Missing query values fall back to a page of 100 tracks starting at offset 0.
                var limit = (int?)Request.Query.limit ?? 100;
                var offset = (int?)Request.Query.offset ?? 0;

                PaginatedContent<BestOfTheWeekTrackViewModel> viewModel = await GetTrackListResponseAsync(date, limit, offset);

                return Response.AsJson(viewModel);
            };
            Get["GetAllAvailableAppleMusicNewMusicFridays", "/newMusicFriday/appleMusic/availableDates", true] = async (parameters, cx) =>
            {
                var allAvailableFridays = (await _botwManager.GetAvailableFridays()).Select(x => x.ToNeutralShortDateString());

                return Response.AsJson(allAvailableFridays);
            };
            Get["GetAppleMusicPlaylists", "/newMusicFriday/appleMusic/playlists", true] = async (parameters, cx) =>
            {
                var playlistData = await _botwFactory.GetPlaylistsData();
                // Storefront is lowercased here, but the track route passes it through unchanged
                // as CountryCode.
                var viewModel = playlistData.Select(x => new BestOfTheWeekPlaylistViewModel
                {
                    PlaylistId = x.PlaylistId,
                    Name = x.Name,
                    CountryCode = x.Storefront.ToLowerInvariant(),
                    FridayLastUpdatedDate = x.FridayLastUpdatedDate.ToNeutralShortDateString()
                });

                return Response.AsJson(viewModel);
            };
        }

        /// <summary>
        /// A missing or unparseable date query falls back to the Friday on or before the current
        /// UTC date. DateTime.TryParse reads the string using the current culture.
        /// </summary>
        private DateTime DetermineDateToUse(Nancy.Request request)
        {
            return DateTime.TryParse((string)request.Query.date, out var date) ? date : _nmfManager.GetPrecedingOrCurrentFriday(DateTime.UtcNow);
        }

        private async Task<PaginatedContent<BestOfTheWeekTrackViewModel>> GetTrackListResponseAsync(DateTime date, int limit, int offset)
        {
            IList<BestOfTheWeekPlaylistReference> playlistReferences = await _botwManager.GetPlaylistReferenceCacheItems();
            IDictionary<BestOfTheWeekPlaylistReference, List<BestOfTheWeekPlaylistTrackCacheModel>> playlistCollections = await _botwManager.GetTracklistsAsync(playlistReferences, date);
            // Grouping by ISRC merges appearances of the same recording across playlists and
            // storefronts into one view model.
            var trackViewModels = playlistCollections
                .SelectMany(p => p.Value)
                .GroupBy(p => p.Isrc)
                .Select(p =>
                {
                    // The first entry with a non-empty TrackId supplies the display fields. If no
                    // entry in the group has one, the name, id, artists and image are null, but
                    // ISRC and playlist placements are still returned.
                    var track = p.FirstOrDefault(x => !string.IsNullOrEmpty(x.TrackId));

                    // PlaylistIndex is zero-based, so Position is one-based and PlaylistIndex < 10
                    // counts positions 1 to 10.
                    return new BestOfTheWeekTrackViewModel
                    {
                        Isrc = p.Key,
                        TrackName = track?.TrackName,
                        TrackId = track?.TrackId,
                        Artists = track?.Artists,
                        Playlists = p.Select(pi => new BestOfTheWeekTrackPlaylistReference
                        {
                            PlaylistId = pi.PlaylistId,
                            Position = pi.PlaylistIndex + 1,
                            CountryCode = pi.Storefront
                        }).OrderBy(x => x.Position).ToList(),
                        AlbumImageUrl = track?.AlbumImageUrl,
                        TopTenFeatureCount = p.Count(pi => pi.PlaylistIndex < 10)
                    };
                })
                .ToList();

            // Tracks are ranked first by how many playlist entries they have, then by their
            // top-ten count. A track in 3 playlists outranks one in 2 even if the latter has more
            // top-ten spots. Pagination happens only after the full sort.
            return trackViewModels.OrderByDescending(x => x.Playlists.Count).ThenByDescending(x => x.TopTenFeatureCount).ToList().Paginate(limit, offset);
        }
    }
}
