/*
 * Nancy module that serves HTTP routes to list, read, create, update and delete buzz user accounts
 * and to return an account's follower history. The route lambdas registered in the constructor
 * call the injected BuzzAccountManager. Create and update first pass the entity through
 * VerifyAccountAsync, which looks the account up on Spotify (service 1) or Deezer (service 2) and
 * fills DisplayName, or turns any lookup failure into a 400. The history route reads optional
 * startDate/endDate query values, then joins per-day user follower counts with per-day playlist
 * subscriber counts into an export. Single-user and list responses go through
 * BuildBuzzUserViewModel.
 */
using AutoMapper;
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using Sony.Norraro.AdminAPI.Config;
using Sony.Norraro.AdminAPI.Filters;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.Applications;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Contracts.ViewModels;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.SpotifyUserFollowers;
using Sony.Norraro.DeezerAPI;
using Sony.Norraro.Playlists.Deezer;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.AdminAPI.Modules.Buzz
{
    public class BuzzUserAccountModule : BaseModule
    {
        #region Nested Types

        /// <summary>
        /// Request body bound by both the POST and PUT routes. Fields are nullable so the routes
        /// can tell a missing value from a default: Username and MusicServiceId are required,
        /// ImportPlaylists falls back to true, and CountryCode is lowercased before saving.
        /// </summary>
        public class BuzzUserPostObject
        {
            #region Public Properties

            public string Username { set; get; }
            public string CountryCode { get; set; }
            public int? MusicServiceId { set; get; }
            public int? BuzzCategoryId { get; set; }
            public bool? ImportPlaylists { get; set; }
            public List<string> Tags { get; set; }

            #endregion Public Properties
        }

        /// <summary>
        /// History response: the account itself, the date-filtered rows and the start/end bounds
        /// that were requested, which may be null.
        /// </summary>
        public class BuzzUserAccountHistoryExport : StatisticsExportViewModel<BuzzUserAccountHistoryExportValue>
        {
            #region Public Properties

            public BuzzUser BuzzUser { get; set; }

            #endregion Public Properties
        }

        /// <summary>
        /// One joined row per matching day: the account's own follower or fan count next to the
        /// subscriber total of its playlists for that day.
        /// </summary>
        public class BuzzUserAccountHistoryExportValue : StatisticValue
        {
            #region Public Properties

            public int Subscribers { get; set; }
            public long PlaylistSubscribers { get; set; }

            #endregion Public Properties
        }

        /// <summary>
        /// Response shape filled by AutoMapper from BuzzUser, with ImageUrl set separately by
        /// BuildBuzzUserViewModel.
        /// </summary>
        public class BuzzUserViewModel
        {
            #region Public Properties

            public int ID { get; set; }
            public string Username { get; set; }
            public string DisplayName { get; set; }
            public int? BuzzCategoryId { get; set; }
            public int MusicServiceId { get; set; }
            public string CountryCode { get; set; }
            public bool ImportPlaylists { get; set; }
            public int? Subscribers { get; set; }
            public long? PlaylistSubscribers { get; set; }
            public string ImageUrl { get; set; }
            public bool Error { get; set; }
            public List<string> Tags { get; set; }
            public List<BuzzGroup> BuzzGroups { get; set; }

            #endregion Public Properties
        }

        #endregion Nested Types

        #region Public Constructors

        /// <summary>
        /// Registers every route; buzzAccountManager is captured by the route lambdas rather than
        /// stored, while the other services go into fields for the private helpers.
        /// </summary>
        public BuzzUserAccountModule(
            ApplicationInstanceManager applicationInstanceManager,
            BuzzAccountManager buzzAccountManager,
            SpotifyWebApi spotifyWebApi,
            DeezerApi deezerApi,
            SpotifyUserFollowersManager spotifyUserFollowersManager,
            EditorialPlaylistStatsManager editorialPlaylistStatsManager,
            DeezerFanLogManager deezerFanLogManager) : base(applicationInstanceManager, null)
        {
            _spotifyWebApi = spotifyWebApi;
            _deezerApi = deezerApi;

            _spotifyUserFollowersManager = spotifyUserFollowersManager;
            _editorialPlaylistStatsManager = editorialPlaylistStatsManager;
            _deezerFanLogManager = deezerFanLogManager;

            // This route and the named one below return the same category list under two paths.
            Get["/New/BuzzUsers/Categories"] = parameters =>
            {
                var buzzGroups = buzzAccountManager.GetBuzzCategories();
                return Response.AsJson(buzzGroups);
            };

            Get["BuzzUserAccountListCategories", "/BuzzUserAccount/Categories"] = parameters =>
            {
                var buzzGroups = buzzAccountManager.GetBuzzCategories();
                return Response.AsJson(buzzGroups);
            };

            Get["BuzzUserAccountGetUsers", "/BuzzUserAccount/users", true] = async (parameters, cx) =>
            {
                // Query values are read dynamically; an absent musicServiceId stays null and is
                // passed to the manager as is.
                int? musicServiceId = ((dynamic)Request.Query).musicServiceId;
                string buzzCategoryId = ((dynamic)Request.Query).buzzCategoryId;
                // Paging defaults to a limit of 100 and an offset of 0 when the query omits them.
                int limit = (int?)((dynamic)Request.Query).limit ?? 100;
                int offset = (int?)((dynamic)Request.Query).offset ?? 0;
                List<BuzzUser> buzzUsers = new List<BuzzUser>();

                // The literal value "null", in any letter case, selects uncategorized users; that
                // result is returned directly, without the view-model mapping and paging applied
                // further down.
                if (buzzCategoryId != null && buzzCategoryId.Equals("null", StringComparison.InvariantCultureIgnoreCase))
                {
                    return Response.AsJson(await buzzAccountManager.GetUncategorizedBuzzUsersAsync(musicServiceId));
                }

                List<int> buzzGroupIds = new List<int>();

                if (buzzCategoryId != null)
                {
                    // Comma-separated ids with empty entries dropped, so "3,,7" gives [3, 7]; a
                    // non-numeric entry makes int.Parse throw.
                    buzzGroupIds = buzzCategoryId.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(id => int.Parse(id)).ToList();
                }

                if (buzzGroupIds.Any())
                {
                    // One manager query per group id, with the results appended in the order the
                    // ids were given.
                    foreach (var groupId in buzzGroupIds)
                    {
                        buzzUsers.AddRange(await buzzAccountManager.GetBuzzUsersAsync(groupId, musicServiceId));
                    }
                }
                else
                {
                    // With no category filter, null is passed as the group id.
                    buzzUsers.AddRange(await buzzAccountManager.GetBuzzUsersAsync(null, musicServiceId));
                }

                // Paging runs in memory, after every matching user has been loaded and mapped.
                var contentViewModel = buzzUsers
                    .Select(BuildBuzzUserViewModel)
                    .ToList()
                    .Paginate(limit, offset);

                return Response.AsJson(contentViewModel);
            };

            Get["BuzzUserAccountGetUser", "/BuzzUserAccount/users/{userId}", true] = async (parameters, cx) =>
            {
                // The route segment is converted to a nullable int; when no value results, the
                // route answers 400.
                int? buzzUserId = parameters.userId;
                if (!buzzUserId.HasValue)
                {
                    return HttpStatusCode.BadRequest;
                }

                BuzzUser buzzUser = await buzzAccountManager.GetBuzzUserAsync(buzzUserId.Value);

                if (buzzUser == null)
                {
                    return HttpStatusCode.NotFound;
                }

                var buzzUserViewModel = BuildBuzzUserViewModel(buzzUser);

                return Response.AsJson(buzzUserViewModel);
            };

            Get["BuzzUserAccountGetUserHistory", "/BuzzUserAccount/users/{userId}/history", true] = async (parameters, cx) =>
            {
                int? buzzUserId = parameters.userId;
                if (!buzzUserId.HasValue)
                {
                    return HttpStatusCode.BadRequest;
                }

                BuzzUser buzzUser = await buzzAccountManager.GetBuzzUserAsync(buzzUserId.Value);
                if (buzzUser == null)
                {
                    return HttpStatusCode.NotFound;
                }

                // Missing or unparsable dates come back as null, leaving that end of the range
                // open.
                ParseDates(out DateTime? startDate, out DateTime? endDate);

                // Service 1 builds the Spotify export and service 2 the Deezer export; any other
                // service id gets the plain account view model instead of history.
                if (buzzUser.MusicServiceId == 1)
                {
                    BuzzUserAccountHistoryExport spotifyExport = await GetSpotifyBuzzUserAccountHistoryExport(buzzUser, startDate, endDate);
                    return Response.AsJson(spotifyExport);
                }
                else if (buzzUser.MusicServiceId == 2)
                {
                    BuzzUserAccountHistoryExport deezerExport = await GetDeezerBuzzUserAccountHistoryExport(buzzUser, startDate, endDate);
                    return Response.AsJson(deezerExport);
                }

                var buzzUserViewModel = BuildBuzzUserViewModel(buzzUser);

                return Response.AsJson(buzzUserViewModel);
            };

            Post["BuzzUserAccountAddUser", "/BuzzUserAccount/users", true] = async (parameters, cx) =>
            {
                var buzzUserPostObject = this.Bind<BuzzUserPostObject>();

                if (buzzUserPostObject == null || string.IsNullOrWhiteSpace(buzzUserPostObject.Username))
                {
                    return HttpStatusCode.BadRequest;
                }

                if (!buzzUserPostObject.MusicServiceId.HasValue)
                {
                    return HttpStatusCode.BadRequest;
                }

                // The same username may not be registered twice for the same service; a match
                // answers 409.
                var existingBuzzUser = await buzzAccountManager.GetBuzzUserAsync(buzzUserPostObject.Username, buzzUserPostObject.MusicServiceId.Value);

                if (existingBuzzUser != null)
                {
                    return HttpStatusCode.Conflict;
                }

                // ImportPlaylists defaults to true when omitted; CountryCode is stored lowercased.
                var buzzUser = new BuzzUser
                {
                    Username = buzzUserPostObject.Username,
                    BuzzCategoryId = buzzUserPostObject.BuzzCategoryId,
                    CountryCode = buzzUserPostObject.CountryCode?.ToLowerInvariant(),
                    MusicServiceId = buzzUserPostObject.MusicServiceId.Value,
                    ImportPlaylists = buzzUserPostObject.ImportPlaylists ?? true,
                    Tags = buzzUserPostObject.Tags
                };

                // Verification runs before saving, so an account the service cannot resolve ends
                // in a 400 and nothing is stored; on success it also fills DisplayName.
                buzzUser = await VerifyAccountAsync(buzzUser);

                buzzUser = await buzzAccountManager.AddBuzzUserAsync(buzzUser);

                var buzzUserViewModel = BuildBuzzUserViewModel(buzzUser);

                return Response.AsJson(buzzUserViewModel);
            };

            Put["BuzzUserAccountUpdateUser", "/BuzzUserAccount/users/{userId}", true] = async (parameters, cx) =>
            {
                var buzzUserPostObject = this.Bind<BuzzUserPostObject>();

                if (buzzUserPostObject == null || string.IsNullOrWhiteSpace(buzzUserPostObject.Username))
                {
                    return HttpStatusCode.BadRequest;
                }

                int? buzzUserId = parameters.userId;

                if (!buzzUserId.HasValue)
                {
                    return HttpStatusCode.BadRequest;
                }

                BuzzUser existingBuzzUser = await buzzAccountManager.GetBuzzUserAsync(buzzUserId.Value);

                if (existingBuzzUser == null)
                {
                    return HttpStatusCode.NotFound;
                }

                if (!buzzUserPostObject.MusicServiceId.HasValue)
                {
                    return HttpStatusCode.BadRequest;
                }

                // The duplicate check runs only when the username changes; the lookup uses the
                // service id from the body.
                if (existingBuzzUser.Username != buzzUserPostObject.Username)
                {
                    BuzzUser existingBuzzUserCheck = await buzzAccountManager.GetBuzzUserAsync(buzzUserPostObject.Username, buzzUserPostObject.MusicServiceId.Value);

                    if (existingBuzzUserCheck != null)
                    {
                        return HttpStatusCode.Conflict;
                    }
                }

                // Every field is overwritten from the body, so omitted Tags or BuzzCategoryId
                // become null and an omitted ImportPlaylists resets to true.
                existingBuzzUser.Username = buzzUserPostObject.Username;
                existingBuzzUser.BuzzCategoryId = buzzUserPostObject.BuzzCategoryId;
                existingBuzzUser.CountryCode = buzzUserPostObject.CountryCode?.ToLowerInvariant();
                existingBuzzUser.MusicServiceId = buzzUserPostObject.MusicServiceId.Value;
                existingBuzzUser.ImportPlaylists = buzzUserPostObject.ImportPlaylists ?? true;
                existingBuzzUser.Tags = buzzUserPostObject.Tags;

                // Verification runs again so DisplayName reflects the current username and
                // service.
                existingBuzzUser = await VerifyAccountAsync(existingBuzzUser);

                var updatedBuzzUser = await buzzAccountManager.UpdateBuzzUserAsync(existingBuzzUser);

                var buzzUserViewModel = BuildBuzzUserViewModel(updatedBuzzUser);

                return Response.AsJson(buzzUserViewModel);
            };

            Delete["BuzzUserAccountDeleteUser", "/BuzzUserAccount/users/{userId}", true] = async (parameters, cx) =>
            {
                int? buzzUserId = parameters.userId;

                if (!buzzUserId.HasValue)
                {
                    return HttpStatusCode.BadRequest;
                }

                var existingBuzzUser = await buzzAccountManager.GetBuzzUserAsync(buzzUserId.Value);
                if (existingBuzzUser == null)
                {
                    return HttpStatusCode.NotFound;
                }

                await buzzAccountManager.DeleteBuzzUserAsync(existingBuzzUser);

                // Answers 202 Accepted with no body once the manager has deleted the account.
                return HttpStatusCode.Accepted;
            };
        }

        #endregion Public Constructors

        #region Private Fields

        /// <summary>
        /// Held in fields because the private helpers below use them outside the constructor.
        /// </summary>
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly DeezerApi _deezerApi;
        private readonly SpotifyUserFollowersManager _spotifyUserFollowersManager;
        private readonly EditorialPlaylistStatsManager _editorialPlaylistStatsManager;
        private readonly DeezerFanLogManager _deezerFanLogManager;

        #endregion Private Fields

        #region Private Methods

        /// <summary>
        /// Maps the entity with AutoMapper, then replaces ImageUrl with the absolute URL resolved
        /// from the stored image value.
        /// </summary>
        private BuzzUserViewModel BuildBuzzUserViewModel(BuzzUser buzzUser)
        {
            BuzzUserViewModel viewModel = Mapper.Map<BuzzUserViewModel>(buzzUser);
            viewModel.ImageUrl = ImageUrlUtility.GetAbsoluteImageUrl(buzzUser.Image);
            return viewModel;
        }

        private async Task<BuzzUserAccountHistoryExport> GetDeezerBuzzUserAccountHistoryExport(BuzzUser buzzUser, DateTime? startDate, DateTime? endDate)
        {
            // The stored Deezer username must be the numeric user id; otherwise int.Parse throws.
            var deezerUserId = int.Parse(buzzUser.Username);

            List<DeezerFanStat> playlistStats = await _deezerFanLogManager.GetDeezerPlaylistFansStatsForUserAsync(deezerUserId);
            // Sums fans across all of the account's playlists per Date value, e.g. two playlists
            // with 10 and 5 fans on the same date give 15. Grouping uses the full DateTime, so
            // entries on one day with different times form separate sums.
            var summedPlaylistStats = playlistStats.GroupBy(g => g.Date).Select(d => new
            {
                Date = d.Key,
                PlaylistSubscribers = d.Sum(di => di.Fans)
            });

            List<DeezerFanStat> userFans = await _deezerFanLogManager.GetDeezerUserFansStatsAsync(deezerUserId);

            // Inner join on the calendar day: a day present in only one of the two sources
            // produces no row. Timestamp and Subscribers come from the user fan entry.
            List<BuzzUserAccountHistoryExportValue> items = userFans.Join(summedPlaylistStats,
                    userStat => userStat.Date.Date,
                    playlistStat => playlistStat.Date.Date,
                    (userStat, playlistStat) => new BuzzUserAccountHistoryExportValue
                    {
                        Timestamp = userStat.Date,
                        Subscribers = userStat.Fans,
                        PlaylistSubscribers = playlistStat.PlaylistSubscribers
                    }
                ).ToList();

            // The requested range is applied only after the join, since the Deezer queries above
            // take no dates.
            items = items.FilterByDate(startDate, endDate).ToList();

            BuzzUserAccountHistoryExport exportViewModel = new BuzzUserAccountHistoryExport
            {
                BuzzUser = buzzUser,
                Items = items,
                Filtering = new DateFiltering { StartDate = startDate, EndDate = endDate }
            };

            return exportViewModel;
        }

        private async Task<BuzzUserAccountHistoryExport> GetSpotifyBuzzUserAccountHistoryExport(BuzzUser buzzUser, DateTime? startDate, DateTime? endDate)
        {
            // The stored username is parsed as a Spotify user link, and the bare user name is
            // extracted for the lookups.
            string username = SpotifyLink.ParseUserLink(buzzUser.Username).ExtractSpotifyUserName();

            // Follower data is fetched already limited to the range, while playlist stats are
            // fetched in full and narrowed by the join and the later filter.
            var userFollowers = await _spotifyUserFollowersManager.GetFollowerDataAsync(username, startDate, endDate);
            var playlistStats = await _editorialPlaylistStatsManager.GetCombinedPlaylistStatsAsync(username);

            // Inner join on the calendar day; unlike the Deezer export, Timestamp comes from the
            // playlist side here.
            var items = userFollowers.Join(playlistStats,
                    stat => stat.Date.Date,
                    pair => pair.Date.Date,
                    (stat, pairs) => new BuzzUserAccountHistoryExportValue
                    {
                        Timestamp = pairs.Timestamp,
                        Subscribers = stat.Followers,
                        PlaylistSubscribers = pairs.Subscribers
                    }
                ).ToList();

            items = items.FilterByDate(startDate, endDate).ToList();

            var exportViewModel = new BuzzUserAccountHistoryExport
            {
                BuzzUser = buzzUser,
                Filtering = new DateFiltering { StartDate = startDate, EndDate = endDate },
                Items = items
            };

            return exportViewModel;
        }

        /// <summary>
        /// Reads startDate and endDate from the query string with DateTime.TryParse; a missing or
        /// unparsable value sets that output to null.
        /// </summary>
        private void ParseDates(out DateTime? startDate, out DateTime? endDate)
        {
            if (DateTime.TryParse((string)Request.Query.startDate, out DateTime dateTimeValue))
            {
                startDate = dateTimeValue;
            }
            else
            {
                startDate = null;
            }

            if (DateTime.TryParse((string)Request.Query.endDate, out dateTimeValue))
            {
                endDate = dateTimeValue;
            }
            else
            {
                endDate = null;
            }
        }

        /// <summary>
        /// Only services 1 and 2 are checked; any other service id returns the entity unchanged
        /// without a lookup. On success DisplayName is filled from the remote profile.
        /// </summary>
        private async Task<BuzzUser> VerifyAccountAsync(BuzzUser buzzUser)
        {
            if (buzzUser.MusicServiceId == 1)
            {
                try
                {
                    var user = await _spotifyWebApi.GetUserAsync(buzzUser.Username);

                    buzzUser.DisplayName = user.display_name;
                }
                catch (Exception)
                {
                    // Any failure of the Spotify lookup, whatever its cause, is reported to the
                    // client as a 400 with the same message.
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "Invalid user for service");
                }
            }
            else if (buzzUser.MusicServiceId == 2)
            {
                try
                {
                    // Parsing happens inside the try, so a non-numeric Deezer username also ends
                    // as the 400 below instead of an unhandled error.
                    var deezerUserId = int.Parse(buzzUser.Username);

                    var response = await _deezerApi.GetUserAsync(deezerUserId);

                    buzzUser.DisplayName = response.name;
                }
                catch (Exception)
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "Invalid user for service");
                }
            }

            return buzzUser;
        }

        #endregion Private Methods
    }
}
