/*
 * Exposes HTTP routes to list, create, read, update and delete blacklisted artists under
 * /{countryCode}/blacklist. Each handler hands work to BlacklistManager and scopes it to
 * CurrentApplication, which the base module provides through the ApplicationInstanceManager.
 * Routes with an id first parse it, fetch the record and check that it belongs to the current
 * application before acting. Bad ids, missing records and records of other applications all answer
 * 400.
 */
namespace Sony.Norraro.AdminAPI.Modules
{
	using Nancy;
	using Nancy.ModelBinding;
	using Sony.Norraro.Applications;
	using Sony.Norraro.Contracts.Entities;
	using Sony.Norraro.Core.Blacklists;

	/// <summary>
	/// Admin module for accessing blacklist information.
	/// </summary>
	public class BlacklistModule : BaseModule
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BlacklistModule"/> class.
		/// </summary>
		/// <param name="blacklistManager">The blacklist handling.</param>
		/// <param name="applicationInstanceManager">Manages the application instance to be sure the object passed is properly populated. This also makes sure that we have a real
		/// app when hitting the endpoints.</param>
		public BlacklistModule(BlacklistManager blacklistManager, ApplicationInstanceManager applicationInstanceManager) : base(applicationInstanceManager)
		{
			// Routes that use countryCode
			this.Get["GetBlacklist", "/{countryCode}/blacklist"] = parameters =>
			{
				// The manager is asked only for the current application's list, so other
				// applications' entries never reach this response.
				var list =
					blacklistManager
						.GetBlacklistedArtists(this.CurrentApplication);

				return this.Response.AsJson(list);
			};

			this.Post["AddBlackListedArtist", "/{countryCode}/blacklist"] = parameters =>
			{
				// The "id" argument keeps Nancy from binding the ID property, so a client cannot
				// choose the stored record's ID.
				var blacklistedArtist = this.Bind<BlacklistedArtist>("id");

				if (blacklistedArtist == null)
				{
					return HttpStatusCode.BadRequest;
				}

				// ApplicationID is set on the server, tying the new record to the calling
				// application whatever the body says.
				blacklistedArtist.ApplicationID = this.CurrentApplication.ID;
				// The entity returned by the manager replaces the bound one, so the response shows
				// what was stored.
				blacklistedArtist = blacklistManager.SaveBlacklistedArtists(blacklistedArtist);

				return this.Response.AsJson(blacklistedArtist);
			};

			this.Get["GetSingleBlacklistedArtist", "/{countryCode}/blacklist/{id}"] = parameters =>
			{
				// A non-numeric id such as "abc" fails TryParse and yields 400 before any lookup.
				var isInt = int.TryParse((string)parameters.id, out var playlistID);
				if (!isInt)
				{
					return HttpStatusCode.BadRequest;
				}

				var blacklistedArtist = blacklistManager.GetBlacklistedArtist(playlistID);

				// A record owned by another application gets the same 400 as a missing one, so its
				// existence is not revealed.
				if (blacklistedArtist == null || blacklistedArtist.ApplicationID != this.CurrentApplication.ID)
					return HttpStatusCode.BadRequest;

				return this.Response.AsJson(blacklistedArtist);
			};

			this.Put["UpdateBlacklistedArtist", "/{countryCode}/blacklist/{id}"] = parameters =>
			{
				var isInt = int.TryParse((string)parameters.id, out var artistID);
				if (!isInt)
				{
					return HttpStatusCode.BadRequest;
				}

				var artistExists = blacklistManager.GetBlacklistedArtist(artistID);
				if (artistExists == null || artistExists.ApplicationID != this.CurrentApplication.ID)
					return HttpStatusCode.BadRequest;

				var blacklistedArtist = this.Bind<BlacklistedArtist>();
				// ID and ApplicationID are overwritten after binding, so the body cannot redirect
				// the save to another record or application.
				blacklistedArtist.ID = artistExists.ID;
				blacklistedArtist.ApplicationID = this.CurrentApplication.ID;
				blacklistedArtist = blacklistManager.SaveBlacklistedArtists(blacklistedArtist);

				return this.Response.AsJson(blacklistedArtist);
			};

			this.Delete["DeleteBlacklistedArtist", "/{countryCode}/blacklist/{id}"] = parameters =>
			{
				var isInt = int.TryParse((string)parameters.id, out var artistID);
				if (!isInt)
				{
					return HttpStatusCode.BadRequest;
				}

				var blacklistedArtist = blacklistManager.GetBlacklistedArtist(artistID);

				if (blacklistedArtist == null || blacklistedArtist.ApplicationID != this.CurrentApplication.ID)
					return HttpStatusCode.BadRequest;

				// The entity passed here has already passed the ownership check above.
				blacklistManager.DeleteBlacklistedArtists(blacklistedArtist);

				return HttpStatusCode.NoContent;
			};
		}
	}
}
