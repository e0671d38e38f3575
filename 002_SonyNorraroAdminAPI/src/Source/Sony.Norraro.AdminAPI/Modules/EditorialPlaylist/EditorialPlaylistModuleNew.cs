/*
 * Nancy routes under /new/{countryCode}/editorialPlaylists list, create and delete editorial
 * playlists for the current application, and link or unlink each one to a Spotify or Deezer
 * playlist. To link, a route fetches the external playlist from its platform API, maps it to a
 * stored entity with BuildSpotifyPlaylist or BuildDeezerPlaylist, upserts that entity, then
 * records the link on the editorial playlist. Link and unlink routes re-read the editorial
 * playlist after the change and return it as JSON. The handlers never read the countryCode
 * segment; the application scope comes from CurrentApplication on BaseModule.
 */
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using Sony.Norraro.AdminAPI.BusinessLogic;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.DeezerAPI;
using Sony.Norraro.Playlists;
using Sony.Norraro.Playlists.Deezer;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyWebAPI;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
    /// <summary>
    /// All routes are registered in the constructor, and each handler closes over the injected
    /// managers and APIs kept in the fields below.
    /// </summary>
    public class EditorialPlaylistModuleNew : BaseModule
    {
        private readonly EditorialPlaylistStatsManager _editorialPlaylistStatsManager;
        private readonly EditorialPlaylistManagerNew _editorialPlaylistManager;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly DeezerApi _deezerApi;
        private readonly DeezerPlaylistManager _deezerPlaylistManager;

        public EditorialPlaylistModuleNew(EditorialPlaylistBusinessLogic editorialPlaylistBusinessLogic, EditorialPlaylistStatsManager editorialPlaylistStatsManager, EditorialPlaylistManagerNew editorialPlaylistManagerNew, ApplicationInstanceManager applicationInstanceManager, SpotifyWebApi spotifyWebApi, SpotifyPlaylistManager spotifyPlaylistManager, DeezerApi deezerApi, DeezerPlaylistManager deezerPlaylistManager)
            : base(applicationInstanceManager)
        {
            _editorialPlaylistStatsManager = editorialPlaylistStatsManager;
            _editorialPlaylistManager = editorialPlaylistManagerNew;
            _spotifyWebApi = spotifyWebApi;
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _deezerApi = deezerApi;
            _deezerPlaylistManager = deezerPlaylistManager;

            // Lists only the playlists of CurrentApplication; the country segment may be left out.
            Get["/new/{countryCode?}/EditorialPlaylists", true] = async (parameters, cx) =>
            {
                var playlists = await _editorialPlaylistManager.GetPlaylistsAsync(CurrentApplication);
                return Response.AsJson(playlists);
            };

            // Unlike the other routes, this one requires the country segment.
            Post["/new/{countryCode}/editorialPlaylists", true] = async (o, token) =>
            {
                // The request body is bound to the view model, but only DisplayName is copied to
                // the new entity.
                var addViewModel = this.Bind<EditorialPlaylistAddViewModel>();
                var editorialPlaylist = new EditorialPlaylistNew() { ApplicationID = CurrentApplication.ID, DisplayName = addViewModel.DisplayName };
                _editorialPlaylistManager.AddPlaylist(editorialPlaylist);

                // Returns the same object passed to AddPlaylist, so the response shows whatever
                // AddPlaylist set on it.
                return Response.AsJson(editorialPlaylist);
            };

            Delete["/new/{countryCode?}/editorialPlaylists/{id}", true] = async (parameters, token) =>
            {
                // The route value arrives as a dynamic and is converted to int by this assignment.
                int id = parameters.id;
                var playlist = await _editorialPlaylistManager.GetPlaylistAsync(id);
                // The lookup lets a missing id give 404 instead of a 204 for a delete that matched
                // nothing.
                if (playlist == null)
                    return HttpStatusCode.NotFound;

                _editorialPlaylistManager.DeletePlaylist(id);
                return HttpStatusCode.NoContent;
            };

            Delete["/new/{countryCode?}/editorialplaylists/{id}/spotifyPlaylist", true] = async (parameters, token) =>
            {
                int id = parameters.id;
                var playlist = await _editorialPlaylistManager.GetPlaylistAsync(id);
                if (playlist == null)
                    return HttpStatusCode.NotFound;

                _editorialPlaylistManager.DisconnectFromSpotifyPlaylist(playlist);
                // The playlist is read again so the response shows the state after the disconnect.
                return Response.AsJson(await _editorialPlaylistManager.GetPlaylistAsync(id));
            };

            Put["/new/{countryCode?}/editorialplaylists/{id}/spotifyPlaylist", true] = async (parameters, token) =>
            {
                int id = parameters.id;
                // The body carries the Spotify link, which is validated before any call to
                // Spotify.
                var spotifyAddViewModel = this.Bind<EditorialPlaylistAddSpotifyViewModel>();

                var playlist = await _editorialPlaylistManager.GetPlaylistAsync(id);
                var spotifyLink = new SpotifyLink(spotifyAddViewModel.SpotifyUri);
                // A link that does not point to a playlist is rejected with 400 and Spotify is
                // never queried.
                if (!spotifyLink.IsPlaylist())
                {
                    return HttpStatusCode.BadRequest;
                }

                var spotifyPlaylist = await _spotifyWebApi.GetPlaylistByIdAsync(spotifyLink.ExtractPlaylistID());
                // An unknown Spotify playlist is treated as a bad request, since the fault lies in
                // the submitted link.
                if (spotifyPlaylist == null)
                    return HttpStatusCode.BadRequest;

                // The Spotify playlist is upserted before the editorial playlist is linked to it,
                // so the link points to a stored record.
                var spotifyPlaylistToStore = BuildSpotifyPlaylist(spotifyPlaylist);
                _spotifyPlaylistManager.AddOrUpdateSpotifyPlaylist(spotifyPlaylistToStore);

                _editorialPlaylistManager.ConnectToSpotifyPlaylist(playlist, spotifyAddViewModel.SpotifyUri);
                return Response.AsJson(await _editorialPlaylistManager.GetPlaylistAsync(id));
            };

            Delete["/new/{countryCode?}/editorialplaylists/{id}/deezerPlaylist", true] = async (parameters, token) =>
            {
                int id = parameters.id;
                var playlist = await _editorialPlaylistManager.GetPlaylistAsync(id);
                if (playlist == null)
                    return HttpStatusCode.NotFound;

                _editorialPlaylistManager.DisconnectFromDeezerPlaylist(playlist);
                return Response.AsJson(await _editorialPlaylistManager.GetPlaylistAsync(id));
            };


            Put["/new/{countryCode?}/editorialplaylists/{id}/deezerPlaylist", true] = async (parameters, token) =>
            {
                int id = parameters.id;
                // Deezer takes a numeric id straight from the body, with no link parsing as for
                // Spotify.
                var deezerAddViewModel = this.Bind<EditorialPlaylistAddDeezerViewModel>();

                var playlist = await _editorialPlaylistManager.GetPlaylistAsync(id);

                var deezerPlaylist = await _deezerApi.GetPlaylistAsync(deezerAddViewModel.DeezerId);
                // An id that Deezer does not resolve returns 400, and nothing is stored or linked.
                if (deezerPlaylist == null)
                    return HttpStatusCode.BadRequest;

                var deezerPlaylistToStore = BuildDeezerPlaylist(deezerPlaylist);
                _deezerPlaylistManager.AddOrUpdateDeezerPlaylist(deezerPlaylistToStore);

                _editorialPlaylistManager.ConnectToDeezerPlaylist(playlist, deezerAddViewModel.DeezerId);
                return Response.AsJson(await _editorialPlaylistManager.GetPlaylistAsync(id));
            };
        }

        /// <summary>
        /// Reads creator and tracks.data from the response. TrackCount is the number of entries in
        /// tracks.data, so a response carrying 25 track items gives 25.
        /// </summary>
        private DeezerPlaylist BuildDeezerPlaylist(DeezerAPI.Model.PlaylistResponse deezerPlaylist)
        {
            return new DeezerPlaylist()
            {
                DeezerId = deezerPlaylist.id,
                Title = deezerPlaylist.title,
                CreatorId = deezerPlaylist.creator.id,
                CreatorName = deezerPlaylist.creator.name,
                Description = deezerPlaylist.description,
                Duration = deezerPlaylist.duration,
                Link = deezerPlaylist.link,
                Picture = deezerPlaylist.picture,
                Rating = deezerPlaylist.rating,
                TrackCount = deezerPlaylist.tracks.data.Count
            };
        }

        /// <summary>
        /// TrackCount is taken from Tracks.total, the count Spotify reports, not from counting
        /// returned items. User is the owner's id.
        /// </summary>
        private SpotifyPlaylist BuildSpotifyPlaylist(SpotifyWebAPI.Model.PlaylistResponse spotifyPlaylist)
        {
            return new SpotifyPlaylist()
            {
                PlaylistUri = spotifyPlaylist.uri,
                Name = spotifyPlaylist.name,
                Description = spotifyPlaylist.description,
                User = spotifyPlaylist.owner.id,
                TrackCount = spotifyPlaylist.Tracks.total
            };
        }
    }

    /// <summary>
    /// Body of the Spotify connect route.
    /// </summary>
    public class EditorialPlaylistAddSpotifyViewModel
    {
        public string SpotifyUri { get; set; }
    }

    /// <summary>
    /// Body of the Deezer connect route.
    /// </summary>
    public class EditorialPlaylistAddDeezerViewModel
    {
        public int DeezerId { get; set; }
    }

    /// <summary>
    /// Body of the create route.
    /// </summary>
    public class EditorialPlaylistAddViewModel
    {
        public string DisplayName { get; set; }
        public int? ThemeId { get; set; }
    }
}
