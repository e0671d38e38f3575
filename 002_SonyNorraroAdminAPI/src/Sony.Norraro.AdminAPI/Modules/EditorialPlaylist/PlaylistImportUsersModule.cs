/*
 * Provides list, create, read, update and delete routes for editorial playlist import users under
 * a country-code path, all scoped to CurrentApplication. Every route goes through the import
 * manager. The routes that take an id parse it, load the record, and return 400 if the record is
 * missing or belongs to another application, so no other application's record is ever returned,
 * changed or deleted. On create and update, ApplicationID is set from CurrentApplication before
 * saving, whatever the body sent.
 */
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.EditorialPlaylists;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
	public class PlaylistImportUsersModule : BaseModule
	{
		public PlaylistImportUsersModule(EditorialPlaylistImportManager editorialPlaylistImportManager, ApplicationInstanceManager applicationInstanceManager)
			: base(applicationInstanceManager, null)
		{
			Get["GetImportUsers", "/{countryCode}/playlists/importusers"] = parameters =>
			{
				var playlistImportUsers = editorialPlaylistImportManager.GetEditorialPlaylistImportUsers(CurrentApplication);
				return Response.AsJson(playlistImportUsers, HttpStatusCode.OK);
			};

			Post["AddImportUser", "/{countryCode}/playlists/importusers"] = parameters =>
			{
				var playlistImportUser = this.Bind<EditorialPlaylistImportUser>();

				// A null binding result gives 400, and no other check is made on the body here.
				if (playlistImportUser == null)
					return (HttpStatusCode)400;

				// This overwrites any client-supplied ApplicationID, so the new record is saved
				// under the caller's application.
				playlistImportUser.ApplicationID = CurrentApplication.ID;

				playlistImportUser = editorialPlaylistImportManager.SaveEditorialPlaylistImportUser(playlistImportUser);

				return Response.AsJson(playlistImportUser, HttpStatusCode.OK);
			};

			Get["GetSingleImportUser", "/{countryCode}/playlists/importusers/{id}"] = parameters =>
			{
				int playlistImportUserID;

				// A non-numeric id such as "abc" fails TryParse and returns 400 before any lookup
				// is made.
				if (!int.TryParse((string)parameters.id, out playlistImportUserID))
					return (HttpStatusCode)400;

				var playlistImportUser = editorialPlaylistImportManager.GetEditorialPlaylistImportUser(playlistImportUserID);

				// A record owned by another application gets the same 400 as a missing one, so the
				// two cases give identical responses.
				if (playlistImportUser == null || playlistImportUser.ApplicationID != CurrentApplication.ID)
					return (HttpStatusCode)400;

				return Response.AsJson(playlistImportUser, HttpStatusCode.OK);
			};

			Put["UpdateImportUser", "/{countryCode}/playlists/importusers/{id}"] = parameters =>
			{
				int playlistImportUserID;

				if (!int.TryParse((string)parameters.id, out playlistImportUserID))
					return (HttpStatusCode)400;

				EditorialPlaylistImportUser existingImportUser = editorialPlaylistImportManager.GetEditorialPlaylistImportUser(playlistImportUserID);

				if (existingImportUser == null || existingImportUser.ApplicationID != CurrentApplication.ID)
					return (HttpStatusCode)400;

				// The body is bound only after the ownership check passes. ID and ApplicationID
				// then replace whatever the body sent, so an update cannot move a record to
				// another application or write to a different id.
				EditorialPlaylistImportUser playlistImportUserWithUpdates = this.Bind<EditorialPlaylistImportUser>();

				playlistImportUserWithUpdates.ID = existingImportUser.ID;
				playlistImportUserWithUpdates.ApplicationID = CurrentApplication.ID;

				playlistImportUserWithUpdates = editorialPlaylistImportManager.SaveEditorialPlaylistImportUser(playlistImportUserWithUpdates);

				return Response.AsJson(playlistImportUserWithUpdates, HttpStatusCode.OK);
			};

			Delete["DeleteImportUser", "/{countryCode}/playlists/importusers/{id}"] = parameters =>
			{
				int playlistImportUserID;

				if (!int.TryParse((string)parameters.id, out playlistImportUserID))
					return (HttpStatusCode)400;

				var playlistImportUser = editorialPlaylistImportManager.GetEditorialPlaylistImportUser(playlistImportUserID);

				if (playlistImportUser == null || playlistImportUser.ApplicationID != CurrentApplication.ID)
					return (HttpStatusCode)400;

				editorialPlaylistImportManager.DeleteEditorialPlaylistImportUser(playlistImportUser);

				// A successful delete returns 204 No Content with no body.
				return (HttpStatusCode)204;
			};
		}
	}
}
