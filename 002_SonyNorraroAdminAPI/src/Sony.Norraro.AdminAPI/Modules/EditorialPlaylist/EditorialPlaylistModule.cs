/*
 * Serves the admin HTTP routes for editorial playlists: a global list, a list grouped by country,
 * a list per market, CSV and Excel exports, and create, read, update and delete by id. The
 * constructor registers every route by assigning an async handler to Nancy's Get, Post, Put and
 * Delete indexers, each with a route name, a path and the async flag. Read handlers load entities
 * through the playlist manager and pass them to the view model helper for extra info before
 * serialising to JSON. Market routes and writes use CurrentApplication from the base module, and
 * both create and update go through the business logic's SavePlaylistAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using Nancy.Responses;

using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.AdminAPI.BusinessLogic;
using Sony.Norraro.AdminAPI.Utility;

using Sony.Norraro.Applications;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Contracts.Entities;

using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using MoreLinq;

using EditorialPlaylistEntity = Sony.Norraro.Contracts.Entities.EditorialPlaylist;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
    /// <summary>
    /// Holds no state of its own; each handler gets what it needs from the injected services
    /// captured by its closure.
    /// </summary>
    public class EditorialPlaylistModule : BaseModule
    {
        /// <summary>
        /// All routes are defined here, so the injected services live as long as the module
        /// instance.
        /// </summary>
        public EditorialPlaylistModule(
            EditorialPlaylistBusinessLogic editorialPlaylistBusinessLogic,
            EditorialPlaylistStatsManager editorialPlaylistStatsManager,
            EditorialPlaylistManager editorialPlaylistManager,
            ApplicationInstanceManager applicationInstanceManager,
            SpotifyWebApi spotifyWebApi,
            Playlists.Spotify.SpotifyPlaylistManager spotifyPlaylistManager,
            EditorialPlaylistViewModelHelper editorialPlaylistViewModelHelper
            ) : base(applicationInstanceManager)
        {

            Get["GetEditorialPlaylistByCountry", "/EditorialPlaylistByCountry", true] = async (parameters, cx) =>
            {
                bool getDetails;
                var queryKeys = Request.Query;

                // The query value is cast from Nancy's dynamic value to bool, and its negation is
                // passed to the manager below.
                getDetails = (bool)queryKeys.getDetails;

                // Passing null instead of CurrentApplication makes this query cover every
                // application, unlike the market route further down.
                List<EditorialPlaylistEntity> playlists = await editorialPlaylistManager.GetEditorialPlaylistsAsync(null, false, !getDetails);

                IEnumerable<EditorialPlaylistViewModel> playlistViewModels = await editorialPlaylistViewModelHelper.GetExtendedPlaylistInfoAsync(playlists, true);

                // DistinctBy keeps only the first view model for each SpotifyLink. Entries with a
                // blank CountryCode are dropped, and the rest are grouped by the lower-cased code,
                // so "SE" and "se" end up in one "se" list, with the groups sorted by key.
                Dictionary<string, List<EditorialPlaylistViewModel>> playlistByCountry = playlistViewModels
                    .DistinctBy(p => p.SpotifyLink)
                    .Where(p => !string.IsNullOrWhiteSpace(p.CountryCode))
                    .GroupBy(p => p.CountryCode.ToLowerInvariant())
                    .OrderBy(m => m.Key)
                    .ToDictionary(playlistCountry => playlistCountry.Key, playlistCountry => playlistCountry.ToList());

                return Response.AsJson(playlistByCountry);
            };

            // Same loading steps as the by-country route, but the flat list is returned without
            // deduplication or grouping.
            Get["GetAllEditorialPlaylists", "/EditorialPlaylist", true] = async (parameters, cx) =>
            {
                bool getDetails;
                var queryKeys = Request.Query;

                getDetails = (bool)queryKeys.getDetails;

                List<EditorialPlaylistEntity> editorialPlaylists = await editorialPlaylistManager.GetEditorialPlaylistsAsync(null, false, !getDetails);

                IEnumerable<EditorialPlaylistViewModel> editorialPlaylistViewModels = await editorialPlaylistViewModelHelper.GetExtendedPlaylistInfoAsync(editorialPlaylists, true);

                return Response.AsJson(editorialPlaylistViewModels.ToList(), Nancy.HttpStatusCode.OK);
            };

            Get["GetSpecifiedEditorialPlaylistsExcel", "/EditorialPlaylist/excel", true] = async (parameters, cx) =>
            {
                // playlistId is a comma-separated list of numeric ids, for example "3,7,12". An
                // empty or non-numeric entry makes int.Parse throw.
                string playlistIds = (string)Request.Query.playlistId;
                var selectedPlaylistIds = playlistIds.Split(',').Select(p => int.Parse(p));

                // The playlists are fetched one after another, and the handler blocks on each
                // task's Result before starting the next.
                var editorialPlaylists = selectedPlaylistIds.Select(p => editorialPlaylistManager.GetEditorialPlaylistAsync(p).Result).ToList();
                var stats = await editorialPlaylistStatsManager.GetPlaylistStatsAsync(editorialPlaylists);

                var csv = new StringBuilder();

                // The header row names the columns, with ';' as the delimiter; values below are
                // written as they are, without quoting.
                csv.AppendLine("Name;SpotifyUri;Subscribers;Active;Priority;");
                // There is one CSV row per stats entry, in the order the stats manager returns
                // them, and LatestSubscribers fills the Subscribers column.
                foreach (var stat in stats)
                {
                    var playlist = stat.Playlist;
                    var line = new string[]
                    {
                        playlist.Name,
                        playlist.SpotifyLink.Uri,
                        stat.LatestSubscribers.ToString(),
                        playlist.Active.ToString(),
                        playlist.Priority.ToString()
                    };

                    csv.AppendLine(string.Join(";", line));
                }

                // The date part comes from DateTime.Today formatted in the current culture's short
                // date pattern.
                string fileName = $"PlaylistExport-{"Selected-playlists"}-{DateTime.Today.ToShortDateString()}.csv";
                // The attachment disposition makes clients save the text as a .csv file instead of
                // showing it.
                var response = Response.AsText(csv.ToString(), "text/csv")
                                        .WithHeader("Content-disposition", $"attachment;filename=\"{fileName}\"");

                return response;
            };

            // The countryCode path segment is not read here; the playlists are filtered by
            // CurrentApplication from the base module.
            Get["GetEditorialPlaylistInMarket", "{countryCode}/EditorialPlaylist", true] = async (parameters, cx) =>
            {
                bool getDetails;
                var queryKeys = Request.Query;

                getDetails = (bool)queryKeys.getDetails;

                List<EditorialPlaylistEntity> editorialPlaylists =
                    await editorialPlaylistManager.GetEditorialPlaylistsAsync(CurrentApplication, false, !getDetails);

                var editorialPlaylistViewModels = await editorialPlaylistViewModelHelper.GetExtendedPlaylistInfoAsync(editorialPlaylists, true);

                return Response.AsJson(editorialPlaylistViewModels, Nancy.HttpStatusCode.OK);
            };

            // Uses the lightweight loader, then builds per-playlist attributes that ExcelUtility
            // turns into an .xlsx response.
            Get["GetEditorialPlaylistInMarketExcel", "{countryCode}/EditorialPlaylist/excel", true] = async (parameters, cx) =>
            {
                List<EditorialPlaylistEntity> editorialPlaylists =
                    await editorialPlaylistManager.GetLightweightEditorialPlaylistsAsync(CurrentApplication, false);

                var editorialPlaylistViewModel = await editorialPlaylistManager.GetPlaylistAttributesAsync(editorialPlaylists);

                // The file name joins the application name and ExcelUtility's date part, for
                // example PlaylistExport-<name>-<date>.xlsx.
                string originalFileName = "PlaylistExport-" + CurrentApplication.Name + "-" + ExcelUtility.GetFilenameDatePart() + ".xlsx";

                return ExcelUtility.BuildExcelResponse(editorialPlaylistViewModel, originalFileName);
           };

            Post["AddEditorialPlaylist", "{countryCode}/EditorialPlaylist", true] = async (parameters, token) =>
            {
                var viewModel = this.Bind<EditorialPlaylistViewModel>();

                // Returns 400 when there is no current application or binding produced no view
                // model.
                if (!(CurrentApplication != null && viewModel != null))
                {
                    return Nancy.HttpStatusCode.BadRequest;
                }

                // Rejects duplicates: if this application already has a playlist with the same
                // Spotify link, the request gets 400 and nothing is saved.
                SpotifyLink playlistLink = new SpotifyLink(viewModel.SpotifyLink);
                EditorialPlaylistEntity playlist = await editorialPlaylistManager.GetEditorialPlaylistAsync(CurrentApplication, playlistLink);

                if (playlist != null)
                {
                    return Nancy.HttpStatusCode.BadRequest;
                }

                PlaylistResponse playlistResponse = null;
                try
                {
                    // The playlist id is taken from the link, and the Spotify request asks only
                    // for the name, description and owner fields.
                    var spotifyPlaylistId = playlistLink.ExtractPlaylistID();
                    playlistResponse = await spotifyWebApi.GetPlaylistByIdAsync(spotifyPlaylistId, "name,description,owner");

                    if (playlistResponse != null)
                    {
                        // A display name sent by the caller is kept, but Name, SpotifyDescription
                        // and OwnerUsername are always overwritten from Spotify. If Spotify
                        // returns null, the bound values are saved unchanged.
                        if (String.IsNullOrWhiteSpace(viewModel.DisplayName))
                            viewModel.DisplayName = playlistResponse.name;
                        viewModel.Name = playlistResponse.name;
                        viewModel.SpotifyDescription = playlistResponse.description;
                        viewModel.OwnerUsername = playlistResponse.owner?.id;
                    }
                }
                catch (Exception)
                {
                    // Any failure while parsing the link or calling Spotify ends the request with
                    // 400 before anything is saved.
                    return Nancy.HttpStatusCode.BadRequest;
                }

                // A null id tells SavePlaylistAsync to create a new playlist; the update route
                // passes the route id instead.
                var editorialPlaylist = await editorialPlaylistBusinessLogic.SavePlaylistAsync(CurrentApplication, null, viewModel);

                var extendedEditorialplaylistView = await editorialPlaylistViewModelHelper.GetExtendedPlaylistInfoAsync(editorialPlaylist);

                // The saved entity is enriched the same way as the read routes and returned with
                // 201.
                return Response.AsJson(extendedEditorialplaylistView, Nancy.HttpStatusCode.Created);
            };

            Get["GetSingleEditorialPlaylist", "{countryCode}/EditorialPlaylist/{id}", true] = async (parameters, cx) =>
            {
                // A non-integer id is rejected with 400 before any lookup.
                if (!int.TryParse((string)parameters.id, out int id))
                {
                    return Nancy.HttpStatusCode.BadRequest;
                }

                var editorialPlaylist = await editorialPlaylistManager.GetEditorialPlaylistAsync(id);

                if (editorialPlaylist == null)
                {
                    return Nancy.HttpStatusCode.NotFound;
                }

                var editorialPlaylistView = await editorialPlaylistViewModelHelper.GetExtendedPlaylistInfoAsync(editorialPlaylist);

                return Response.AsJson(editorialPlaylistView, Nancy.HttpStatusCode.OK);
            };

            // Checks run in order: current application and bound body, then the id, then existence
            // (404), and only then the save.
            Put["UpdateEditorialPlaylist", "{countryCode}/EditorialPlaylist/{id}", true] = async (parameters, cx) =>
            {
                var updatedViewModel = this.Bind<EditorialPlaylistViewModel>();

                if (!(CurrentApplication != null && updatedViewModel != null))
                {
                    return Nancy.HttpStatusCode.BadRequest;
                }

                if (!int.TryParse((string)parameters.id, out int id))
                {
                    return Nancy.HttpStatusCode.BadRequest;
                }

                var editorialPlaylist = await editorialPlaylistManager.GetEditorialPlaylistAsync(id);

                if (editorialPlaylist == null) return Nancy.HttpStatusCode.NotFound;

                // The stored entity is used only for the existence check; the save gets the id and
                // the bound view model.
                var editorialPlaylistResponse = await editorialPlaylistBusinessLogic.SavePlaylistAsync(CurrentApplication, id, updatedViewModel);

                var extendedEditorialplaylistView = await editorialPlaylistViewModelHelper.GetExtendedPlaylistInfoAsync(editorialPlaylistResponse);

                // Replies with 201 Created, the same status as the create route.
                return Response.AsJson(extendedEditorialplaylistView, Nancy.HttpStatusCode.Created);
            };

            Delete["DeleteEditorialPlaylist", "{countryCode}/EditorialPlaylist/{id}", true] = async (parameters, cx) =>
            {
                // A malformed id gives 400, and an unknown id gives 404.
                if (!int.TryParse((string)parameters.id, out int id))
                {
                    return Nancy.HttpStatusCode.BadRequest;
                }

                var toDelete = await editorialPlaylistManager.GetEditorialPlaylistAsync(id);

                if (toDelete == null)
                {
                    return Nancy.HttpStatusCode.NotFound;
                }

                // The loaded entity is passed for deletion, and the reply is a bare 200 with no
                // body.
                await editorialPlaylistManager.DeleteEditorialPlaylistAsync(toDelete);

                return Nancy.HttpStatusCode.OK;
            };
        }
    }
}
