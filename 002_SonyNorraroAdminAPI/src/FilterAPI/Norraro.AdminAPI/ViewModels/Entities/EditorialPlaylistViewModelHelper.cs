/*
 * Builds EditorialPlaylistViewModel objects from EditorialPlaylist entities and adds data from two
 * injected managers. The GetExtendedPlaylistInfoAsync overloads map each playlist and trim its
 * tags and artists. Unless told not to, they then fetch attributes for every playlist in one
 * batched call and copy the present values onto the matching view models. FillStreamsAsync works
 * on any IStreamSummaryViewModel list: it requests stream summaries once for the distinct playlist
 * IDs, sums them per playlist into global figures, and can also take one market's row as the local
 * figures.
 */
using AutoMapper;
using MoreLinq;
using Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.AdminAPI.ViewModels
{
    public class EditorialPlaylistViewModelHelper
    {
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly SpotifyAnalyticsManager _spotifyAnalyticsManager;

        public EditorialPlaylistViewModelHelper(EditorialPlaylistManager editorialPlaylistManager,
            SpotifyAnalyticsManager spotifyAnalyticsManager)
        {
            _editorialPlaylistManager = editorialPlaylistManager;
            _spotifyAnalyticsManager = spotifyAnalyticsManager;
        }

        /// <summary>
        /// Copies only the attribute values that are present, so absent ones keep the mapped
        /// values, and a null attributes object changes nothing. Changed is written as ISO 8601
        /// text using the round-trip "O" format. Returns the same instance it was given.
        /// </summary>
        private EditorialPlaylistViewModel SetPlaylistViewModelAttributes(EditorialPlaylistViewModel viewModel, EditorialPlaylistAttributes attributes)
        {
            if (attributes != null)
            {
                if (attributes.Followers.HasValue)
                    viewModel.Subscribers = (uint)attributes.Followers.Value;
                if (attributes.LastFollowers.HasValue)
                    viewModel.PreviousSubscribers = (uint)attributes.LastFollowers.Value;

                if (attributes.TrackDuration.HasValue)
                    viewModel.TrackDuration = (int)attributes.TrackDuration.Value;
                if (attributes.TrackCount.HasValue)
                    viewModel.TracksCount = (int)attributes.TrackCount.Value;
                if (attributes.TracksAddedThisWeek.HasValue)
                    viewModel.TracksAddedInWeek = (int)attributes.TracksAddedThisWeek.Value;
                if (attributes.TracksAddedToday.HasValue)
                    viewModel.TracksAddedToday = (int)attributes.TracksAddedToday.Value;
                if (attributes.Changed.HasValue)
                    viewModel.TracksLastAdded = attributes.Changed.Value.ToString("O");

                if (attributes.FollowerChange7.HasValue)
                    viewModel.FollowerChange7 = attributes.FollowerChange7;
                if (attributes.FollowerChange15.HasValue)
                    viewModel.FollowerChange15 = attributes.FollowerChange15;
                if (attributes.FollowerChange30.HasValue)
                    viewModel.FollowerChange30 = attributes.FollowerChange30;

                if (attributes.SonyPercentage.HasValue)
                    viewModel.SonyPercentage = attributes.SonyPercentage;

                if (attributes.Energy.HasValue)
                    viewModel.Energy = attributes.Energy;
                if (attributes.Hotness.HasValue)
                    viewModel.Hotness = attributes.Hotness;
                if (attributes.Tempo.HasValue)
                    viewModel.Tempo = attributes.Tempo;
            }

            return viewModel;
        }

        private EditorialPlaylistViewModel BuildPlaylistViewModel(EditorialPlaylist playlist)
        {
            // Uses the static AutoMapper Mapper, so a mapping for EditorialPlaylist must be
            // registered before this runs.
            var viewModel = Mapper.Map<EditorialPlaylistViewModel>(playlist);

            // Fill in tags
            if (playlist.Genres != null)
                viewModel.Tags = playlist.Genres
                    .Select(g => g.Genre)
                    .Take(3);

            // Keeps artists whose Match lies strictly within 0.1 of 1, so 0.95 passes and 0.85
            // fails, then takes the first five names. Like Tags, this is a deferred query that
            // reads the entity's collection each time it is enumerated.
            if (playlist.Artists != null)
                viewModel.Artists = playlist.Artists
                    .Where(a => Math.Abs(a.Match - 1) < 0.1)
                    .Select(a => a.Artist.Name)
                    .Take(5);

            return viewModel;
        }

        public async Task<EditorialPlaylistViewModel> GetExtendedPlaylistInfoAsync(EditorialPlaylist playlist)
        {
            // Sends the single playlist through the list overload with attributes loaded; First
            // takes its one result.
            var viewModels = await GetExtendedPlaylistInfoAsync(playlist.AsEnumerable().ToList());

            return viewModels.First();
        }

        /// <summary>
        /// Maps every playlist before any attribute call, then fills attributes in one batch only
        /// when loadAttributes is true. Empty input yields an empty list.
        /// </summary>
        public async Task<List<EditorialPlaylistViewModel>> GetExtendedPlaylistInfoAsync(IEnumerable<EditorialPlaylist> playlists, bool loadAttributes = true)
        {
            var viewModels = playlists
                .Select(p => BuildPlaylistViewModel(p))
                .ToList();

            if (loadAttributes)
            {
                await FillAttributeValuesAsync(viewModels);
            }

            return viewModels;
        }

        private async Task FillAttributeValuesAsync(List<EditorialPlaylistViewModel> viewModels)
        {
            // Empty input returns before the manager is called.
            if (!viewModels.Any())
                return;

            var playlistUris = GetPlaylistUris(viewModels);

            // One request covers every distinct link rather than one request per view model.
            var playlistAttributes = await _editorialPlaylistManager.GetPlaylistAttributesAsync(playlistUris.Select(p => p.Uri));

            var playlistAttributesDic = playlistAttributes.ToDictionary(k => k.Key, v => v.Value);

            foreach (var viewModel in viewModels)
            {
                // The lookup uses the view model's raw SpotifyLink string; a view model with no
                // match keeps its mapped values.
                var attributes = playlistAttributesDic.GetValueOrDefault(viewModel.SpotifyLink);

                if(attributes != null)
                {
                    SetPlaylistViewModelAttributes(viewModel, attributes);
                }
            }
        } 

        private List<SpotifyLink> GetPlaylistUris(List<EditorialPlaylistViewModel> viewModels)
        {
            // Distinct removes repeats as SpotifyLink equality defines them, so a playlist listed
            // twice is requested once.
            return viewModels
                .Select(p => new SpotifyLink(p.SpotifyLink, false))
                .Distinct()
                .ToList();
        }

        private List<string> GetPlaylistIds(List<IStreamSummaryViewModel> viewModels)
        {
            // Reduces each link to its playlist ID and removes duplicate IDs, so repeated
            // playlists cause one analytics lookup.
            return viewModels
                .Select(p => new SpotifyLink(p.SpotifyLink, false).ExtractPlaylistID())
                .Distinct()
                .ToList();
        }

        #region Stream Analytics

        /// <summary>
        /// Pass a country code to also fill the Local fields; null, empty or whitespace skips them.
        /// View models without analytics rows keep their values.
        /// </summary>
        public async Task FillStreamsAsync(List<IStreamSummaryViewModel> viewModels, string localStreamsCountryCode)
        {
            if (!viewModels.Any())
                return;

            var playlistIds = GetPlaylistIds(viewModels);

            var analyticsData = await _spotifyAnalyticsManager.GetPlaylistsStreamSummaryAsync(playlistIds);

            // One playlist can have rows for several markets, so all of them are grouped under its
            // ID.
            var analyticsDic = analyticsData
                .GroupBy(p => p.PlaylistId)
                .ToDictionary(k => k.Key, v => v);

            foreach (var viewModel in viewModels)
            {
                var playlistId = new SpotifyLink(viewModel.SpotifyLink, false).ExtractPlaylistID();
                var anlyticsDataForPlaylist = analyticsDic.GetValueOrDefault(playlistId);

                if(anlyticsDataForPlaylist != null)
                {
                    // Global figures sum all of the playlist's rows: Streams7days of 100 for US
                    // and 50 for GB give GlobalStreams7days 150.
                    viewModel.GlobalUsers28days = anlyticsDataForPlaylist.Sum(p => p.Listeners28days);
                    viewModel.GlobalUsers7days = anlyticsDataForPlaylist.Sum(p => p.Listeners7days);
                    viewModel.GlobalUsersLatest = anlyticsDataForPlaylist.Sum(p => p.ListenersLatest);

                    viewModel.GlobalStreams28days = anlyticsDataForPlaylist.Sum(p => p.Streams28days);
                    viewModel.GlobalStreams7days = anlyticsDataForPlaylist.Sum(p => p.Streams7days);
                    viewModel.GlobalStreamsLatest = anlyticsDataForPlaylist.Sum(p => p.StreamsLatest);

                    // Takes the newest date across all markets.
                    viewModel.LatestStreamsDate = anlyticsDataForPlaylist.Max(p => p.LatestDate);

                    // Set local stats if requested
                    if(!string.IsNullOrWhiteSpace(localStreamsCountryCode))
                    {
                        // Market must equal the code exactly, with case-sensitive string ==. The
                        // first matching row wins, and no match leaves the Local fields unchanged.
                        var localAnalytics = anlyticsDataForPlaylist.FirstOrDefault(p => p.Market == localStreamsCountryCode);

                        if(localAnalytics != null)
                        {
                            viewModel.LocalUsers28days = localAnalytics.Listeners28days;
                            viewModel.LocalUsers7days = localAnalytics.Listeners7days;
                            viewModel.LocalUsersLatest = localAnalytics.ListenersLatest;

                            viewModel.LocalStreams28days = localAnalytics.Streams28days;
                            viewModel.LocalStreams7days = localAnalytics.Streams7days;
                            viewModel.LocalStreamsLatest = localAnalytics.StreamsLatest;
                        }
                    }
                }
            }
        }

        #endregion
    }
}
