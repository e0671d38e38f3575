/*
 * Serves three GET routes under /{countryCode}/buzz that find Buzz import users and return their
 * Spotify playlists, either as JSON or as an Excel download. Each route resolves users through the
 * BuzzManager passed to the constructor. It then calls the single-user
 * GetBuzzPlaylistViewModelsAsync, which fetches that user's playlists from the Spotify playlist
 * manager and maps them to BuzzPlaylistViewModel. The list overload calls it once per user, in
 * order. The editorial playlist and stats helpers build a separate path, from a company's users to
 * EditorialPlaylistWithStats and BuzzPlaylistViewModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Nancy;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Playlists.Spotify;

namespace Sony.Norraro.AdminAPI.Modules.Buzz
{
    public class BuzzPlaylistModule : BaseModule
    {
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly EditorialPlaylistStatsManager _editorialPlaylistStatsManager;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;

        /// <summary>
        /// The BuzzManager is not kept in a field; the route lambdas capture the parameter instead.
        /// </summary>
        public BuzzPlaylistModule(BuzzManager buzzManager,
            EditorialPlaylistManager editorialPlaylistManager,
            EditorialPlaylistStatsManager editorialPlaylistStatsManager,
            ApplicationInstanceManager applicationInstanceManager,
            SpotifyPlaylistManager spotifyPlaylistManager
            ) : base(applicationInstanceManager)
        {
            _editorialPlaylistManager = editorialPlaylistManager;
            _editorialPlaylistStatsManager = editorialPlaylistStatsManager;
            _spotifyPlaylistManager = spotifyPlaylistManager;

            // The buzzId segment can be either a numeric id or a user name, and each form takes
            // its own lookup path.
            Get["GetBuzzPlaylists", @"/{countryCode}/buzz/users/{buzzId}/playlists", runAsync: true] = async (parameters, cx) =>
            {
                string buzzId = parameters.buzzId;
                if (string.IsNullOrWhiteSpace(buzzId))
                {
                    return HttpStatusCode.BadRequest;
                }

                // Any value that int.TryParse rejects is taken as a name: "42" goes on to the id
                // lookup, while "abc" or "4x" is looked up by name.
                if (!int.TryParse(buzzId, out var id))
                {
                    BuzzImportUser buzzUser = await buzzManager.GetBuzzImportUserByName(parameters.buzzId);
                    if (buzzUser == null)
                    {
                        return HttpStatusCode.NotFound;
                    }

                    var viewModels = await GetBuzzPlaylistViewModelsAsync(buzzUser);
                    // Playlists are sorted in ascending order, so the fewest subscribers come
                    // first, and ties are broken by name.
                    return Response.AsJson(viewModels.OrderBy(x => x.Subscribers).ThenBy(x => x.Name));
                }

                // The parsed id is turned back into a string, so " 42" reaches the manager as
                // "42". Only the first returned user is used, and a null list is handled by the
                // null-conditional operator.
                var buzzImportUsers = await buzzManager.GetBuzzImportUsersById(id.ToString());
                var buzzImportUser = buzzImportUsers?.FirstOrDefault();

                if (buzzImportUser == null)
                {
                    return HttpStatusCode.NotFound;
                }

                var playlistViewModels = await GetBuzzPlaylistViewModelsAsync(buzzImportUser);
                return Response.AsJson(playlistViewModels.OrderBy(x => x.Subscribers).ThenBy(x => x.Name));
            };

            Get["GetBulkBuzzUsersPlaylists", @"/{countryCode}/buzz/users/playlists", runAsync: true] = async (parameters, cx) =>
            {
                // The ids query value is passed to the manager exactly as received, without
                // splitting or parsing here.
                string buzzIds = Request.Query.ids;
                if (string.IsNullOrWhiteSpace(buzzIds))
                {
                    return HttpStatusCode.BadRequest;
                }

                var buzzImportUsers = await buzzManager.GetBuzzImportUsersById(buzzIds);
                // Only a null result gives 404; an empty user list produces an empty JSON array.
                if (buzzImportUsers == null)
                {
                    return HttpStatusCode.NotFound;
                }

                var playlistViewModels = await GetBuzzPlaylistViewModelsAsync(buzzImportUsers);
                return Response.AsJson(playlistViewModels);
            };

            Get["GetBuzzPlaylistForCompanyInMarketExcel", "/{countryCode}/buzz/companies/{companyId}/playlists/excel", runAsync: true] = async (parameters, cx) =>
            {
                string companyId = parameters.companyId;
                var currentApplication = CurrentApplication;

                // Filters every import user of the current application in memory; the first user's
                // CompanyName then names the export file.
                var companyUsers = GetBuzzImportUserByCompanyId(buzzManager, currentApplication, companyId);

                if (!companyUsers.Any())
                {
                    return HttpStatusCode.NotFound;
                }

                var buzzPlaylistViewModels = await GetBuzzPlaylistViewModelsAsync(companyUsers);
                var playlistViewModels = buzzPlaylistViewModels.Select(x => x.Playlists);
                var companyName = companyUsers.First().CompanyName;
                var filename = $"BuzzPlaylistExport-{currentApplication.Name}-{companyName}-{ExcelUtility.GetFilenameDatePart()}.xlsx";
                var allPlaylists = new List<BuzzPlaylistViewModel>();
                // Flattens each user's playlist list into one sheet, keeping the order of the
                // users.
                foreach (var playlists in playlistViewModels)
                {
                    allPlaylists.AddRange(playlists);
                }

                return ExcelUtility.BuildExcelResponse(allPlaylists, filename);
            };
        }

        /// <summary>
        /// The Select is lazy, so the mapping runs only when the result is enumerated, either by
        /// Response.AsJson or by the List copy in the overload below.
        /// </summary>
        private async Task<IEnumerable<BuzzPlaylistViewModel>> GetBuzzPlaylistViewModelsAsync(BuzzImportUser buzzImportUser)
        {
            var playlists = await _spotifyPlaylistManager.GetPlaylistsForUserAsync(buzzImportUser.SpotifyUserName, null);
            return playlists.Select(p =>
            {
                var viewModel = new BuzzPlaylistViewModel
                {
                    Id = p.PlaylistId,
                    SpotifyLink = p.PlaylistUri,
                    Name = p.Name,
                    Subscribers = p.Followers,
                    PreviousSubscribers = p.Followers1dayAgo,
                    FollowersChange30 = p.Followers28daysAgo - p.Followers,
                    FollowersChange15 = p.Followers14daysAgo - p.Followers,
                    FollowersChange7 = p.Followers7daysAgo - p.Followers,
                    ImageFileName = p.Image
                };
                return viewModel;
            });
        }

        private async Task<List<BuzzUsersPlaylistViewModel>> GetBuzzPlaylistViewModelsAsync(List<BuzzImportUser> buzzImportUsers)
        {
            var playlistViewModels = new List<BuzzUsersPlaylistViewModel>();
            
            // Users are awaited one after another, so there is one Spotify request per user and
            // the output order matches the input order.
            foreach (var user in buzzImportUsers)
            {
                playlistViewModels.Add(new BuzzUsersPlaylistViewModel
                {
                    UserId = user.ID.ToString(),
                    Playlists = new List<BuzzPlaylistViewModel>(await GetBuzzPlaylistViewModelsAsync(user))
                });
            }

            return playlistViewModels;
        }

        /// <summary>
        /// Gathers the editorial playlists of all the given users first, then asks the stats
        /// manager for their stats in a single call.
        /// </summary>
        private async Task<List<EditorialPlaylistWithStats>> GetPlaylistStats(List<BuzzImportUser> companyUsers)
        {
            var playlists = await GetEditorialPlaylistsAsync(companyUsers);
            var playlistStats = await _editorialPlaylistStatsManager.GetPlaylistStatsAsync(playlists);

            return playlistStats;
        }

        private async Task<List<Contracts.Entities.EditorialPlaylist>> GetEditorialPlaylistsAsync(List<BuzzImportUser> companyUsers)
        {
            var playlists = new List<Contracts.Entities.EditorialPlaylist>();
            foreach (var buzzImportUser in companyUsers)
            {
                // Each user's playlists are fetched with that user's own ApplicationID, not the
                // current application's.
                var userPlaylists = await _editorialPlaylistManager.GetEditorialPlaylistsAsync(buzzImportUser.SpotifyUserName, buzzImportUser.ApplicationID);
                playlists.AddRange(userPlaylists);
            }
            return playlists;
        }

        /// <summary>
        /// Unlike the Spotify mapping, the follower changes here are copied from the attributes as
        /// they are, and the id comes from the editorial playlist's ID.
        /// </summary>
        private BuzzPlaylistViewModel BuildBuzzPlaylistViewModel(Contracts.Entities.EditorialPlaylist playlist, EditorialPlaylistAttributes playlistAttribute)
        {
            return new BuzzPlaylistViewModel
            {
                Id = playlist.ID.ToString(),
                Name = playlist.Name,
                SpotifyLink = playlist.SpotifyLink.Uri,
                Subscribers = playlistAttribute.Followers,
                PreviousSubscribers = playlistAttribute.LastFollowers,
                ImageFileName = playlist.ImageFileName,
                FollowersChange7 = playlistAttribute.FollowerChange7,
                FollowersChange15 = playlistAttribute.FollowerChange15,
                FollowersChange30 = playlistAttribute.FollowerChange30
            };
        }

        private List<BuzzImportUser> GetBuzzImportUserByCompanyId(BuzzManager buzzManager, Application app, string companyId)
        {
            var users = buzzManager.GetBuzzImportUsers(app);
            // Each user is mapped through AutoMapper to read its CompanyId, which is then compared
            // case-insensitively under the current culture, so "ab12" matches "AB12".
            var buzzImportUser = users.Where(b => Mapper.Map<BuzzImportUserViewModel>(b).CompanyId.Equals(companyId, StringComparison.CurrentCultureIgnoreCase)).ToList();
            
            return buzzImportUser;
        }
    }
}
