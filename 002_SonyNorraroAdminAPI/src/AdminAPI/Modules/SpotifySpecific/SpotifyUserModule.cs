/*
 * Serves the Spotify user lookup. The route validates the user URI, extracts the username and
 * loads the profile from the Spotify Web API. It then combines that profile with the linked Buzz
 * account and with playlist stream and follower summaries for the username, returning one JSON
 * view model. Validation failures return 400, and an unknown user returns 404 before any Buzz or
 * playlist lookup runs. The view model types at the end define the response shape that the Swagger
 * metadata documents.
 */
using System;
using System.Linq;
using Nancy;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Image = Sony.Norraro.SpotifyWebAPI.Model.Image;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public class SpotifyUserModule : BaseModule
    {
        /// <summary>
        /// Kept as a field because BuildBuzzOwner reads it after construction; the route lambda
        /// also uses it.
        /// </summary>
        private readonly BuzzAccountManager _buzzAccountManager;

        public SpotifyUserModule(IApplicationInstanceManager applicationInstanceManager,
            SpotifyWebApi spotifyWebApi, BuzzAccountManager buzzAccountManager,
            SpotifyPlaylistManager spotifyPlaylistManager, BuzzOwnerViewModelHelper buzzOwnerViewModelHelper)
            : base(applicationInstanceManager)
        {
            _buzzAccountManager = buzzAccountManager;

            Get["GetSpotifyUserInfo", "/SpotifyUser/", true] = async (parameters, cx) =>
            {
                string userUri = Request.Query.userUri;
                if (string.IsNullOrWhiteSpace(userUri)) return HttpStatusCode.BadRequest;
                var username = new SpotifyLink(userUri, false).ExtractSpotifyUserName();
                // A non-empty URI can still yield no username, so both checks are needed, and
                // either one gives 400.
                if (string.IsNullOrWhiteSpace(username)) return HttpStatusCode.BadRequest;

                var user = await spotifyWebApi.GetUserAsync(username);
                // Checked before the Buzz and playlist calls, so an unknown user costs only one
                // remote lookup.
                if (user == null) return HttpStatusCode.NotFound;

                var buzzUser = await _buzzAccountManager.GetBuzzUserAsync(username, ServiceType.Spotify);
                // Both summaries are requested with the first two arguments null, leaving the
                // username as the only filter.
                var usernamePlaylistSummary = await spotifyPlaylistManager.GetPlaylistStreamSummaryAsync(null, null, username);
                var usernameFollowerSummary = await spotifyPlaylistManager.GetPlaylistFollowerSummaryAsync(null, null, username);

                // Missing profile data falls back field by field: the display name falls back to
                // the username, and Followers and ImageUrl stay null when the API omits them.
                // Every summary figure becomes 0 when its summary is null; for example, a null
                // follower summary gives TotalFollowers 0.
                var viewModel = new SpotifyUserViewModel
                {
                    DisplayName = user.display_name ?? username,
                    Followers = user.followers?.total,
                    ImageUrl = user.images?.FirstOrDefault()?.url,
                    Owner = buzzOwnerViewModelHelper.BuildBuzzOwner(buzzUser),
                    PlaylistSummary = new SpotifyPlaylistSummaryViewModel
                    {
                        TotalFollowers = usernameFollowerSummary?.Followers ?? 0,
                        TotalListenersLatest = usernamePlaylistSummary?.TotalListenersLatest ?? 0,
                        TotalListeners7day = usernamePlaylistSummary?.TotalListeners7day ?? 0,
                        TotalListeners28day = usernamePlaylistSummary?.TotalListeners28day ?? 0,
                        TotalStreamsLatest = usernamePlaylistSummary?.TotalStreamsLatest ?? 0,
                        TotalStreams7day = usernamePlaylistSummary?.TotalStreams7day ?? 0,
                        TotalStreams28day = usernamePlaylistSummary?.TotalStreams28day ?? 0,
                    }
                };

                return Response.AsJson(viewModel);
            };
        }

        /// <summary>
        /// Returns null for a null Buzz user. Otherwise AccountName falls back to Username, and
        /// CategoryName stays null when no loaded category has a matching ID.
        /// </summary>
        private BuzzOwnerViewModel BuildBuzzOwner(BuzzUser buzzUser)
        {
            if (buzzUser == null) return null;
            // The categories are reloaded on every call.
            var categories = _buzzAccountManager.GetBuzzCategories();
            return new BuzzOwnerViewModel
            {
                AccountId = buzzUser.Username,
                AccountName = buzzUser.DisplayName ?? buzzUser.Username,
                CategoryId = buzzUser.BuzzCategoryId,
                CategoryName = categories.FirstOrDefault(p => p.ID == buzzUser.BuzzCategoryId)?.Name
            };
        }
    }
    
    public class SpotifyUserViewModel
    {
        public string DisplayName { get; set; }
        public int? Followers { get; set; }
        public string ImageUrl { get; set; }
        public BuzzOwnerViewModel Owner { get; set; }
        public SpotifyPlaylistSummaryViewModel PlaylistSummary { get; set; }
    }

    /// <summary>
    /// Unlike the user's Followers, these counts are non-nullable, so an absent summary shows as 0
    /// rather than null.
    /// </summary>
    public class SpotifyPlaylistSummaryViewModel
    {
        public long TotalStreams28day { get; set; }
        public long TotalStreams7day { get; set; }
        public long TotalListeners28day { get; set; }
        public long TotalListeners7day { get; set; }
        public long TotalStreamsLatest { get; set; }
        public long TotalListenersLatest { get; set; }
        public long TotalFollowers { get; set; }
    }
}
