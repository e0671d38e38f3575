/*
 * Serves admin HTTP routes that report whether albums, given by UPC, are Sony releases, and that
 * list, set and remove Sony-ownership overrides for tracks by ISRC. Each route reads path and
 * query values, checks them, then hands off to the injected SonyMusicManager, which holds the
 * data; the module keeps no state of its own. Comma-separated query lists are split and blank
 * entries dropped before any manager call. The album route maps each requested UPC through
 * BuildIsSonyAlbumViewModel, so the response has one entry per UPC in request order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Sony.Norraro.AdminAPI.Config;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Core.SonyMusic;
using Sony.Norraro.Utility.Extensions;
using SonyMusicManager = Sony.Norraro.Core.SonyMusic.SonyMusicManager;

namespace Sony.Norraro.AdminAPI.Modules.SonyTracks
{
	public class SonyTracksModule : BaseModule
	{
		public SonyTracksModule(SonyMusicManager sonyMusicManager, ApplicationInstanceManager applicationInstanceManager) : base(applicationInstanceManager, null)
		{

            #region Get Sony Released Albums
            Get["IsAlbumSony", "/sonyAlbums/IsSony", true] = async (parameters, ct) =>
            {
                // market is optional; when it is blank the region query value is used instead, and
                // whichever is found is passed to the manager and echoed in every result.
                string market = Request.Query.market;

                if (string.IsNullOrWhiteSpace(market))
                {
                    market = Request.Query.region;
                }

                string upcString = Request.Query.upc;

                if (string.IsNullOrWhiteSpace(upcString))
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "Missing upc");
                }

                // For example "a,,b" yields ["a","b"]; duplicates are kept, so a repeated UPC
                // produces repeated entries in the response.
                List<string> upcs = upcString.Split(',').Select(upc => upc).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();

                if (!upcs.Any())
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "Missing or invalid upc");
                }

                Dictionary<string, SpotifyAnalyticsAccount> sonyAlbumUpcs = await sonyMusicManager.GetSonyAlbumAsync(upcs, MusicService.Spotify, market);

                // Iterates the requested list rather than the returned dictionary, so UPCs the
                // manager did not return still get an entry.
                List<IsSonyAlbumViewModel> viewModels = upcs.Select(upc => BuildIsSonyAlbumViewModel(upc, sonyAlbumUpcs, market)).ToList();

                return Response.AsJson(viewModels, HttpStatusCode.OK);
            };
            #endregion


			Get["GetISRCOverrides", "/sonyTracks/IsrcOverrides/", true] = async (parameters, ct) =>
			{
				var overrides = await sonyMusicManager.GetIsSonyOverridesAsync();

				return Response.AsJson(overrides, HttpStatusCode.OK);
			};

			Post["SetISRCoverride", "/sonyTracks/IsrcOverrides/{isrc}/", true] = async (parameters, ct) =>
			 {
				 string isrc = parameters.isrc;
				 string countryCodeString = Request.Query.countryCodes;
				 bool? setGlobal = Request.Query.setGlobal;
				 bool isSony = Request.Query.isSony;

				 // Any present setGlobal value, even false, satisfies this check; with
				 // setGlobal=false and no country codes the request changes nothing yet still
				 // returns Accepted.
				 if (!setGlobal.HasValue && string.IsNullOrWhiteSpace(countryCodeString))
				 {
					 if (string.IsNullOrWhiteSpace(countryCodeString))
					 {
						 throw new NancyStatusException(HttpStatusCode.BadRequest, "Missing country code parameter");
					 }
				 }

				 if (!string.IsNullOrWhiteSpace(countryCodeString))
				 {
					 // Per-country overrides are written before the global one; a value made only
					 // of commas yields no codes and this call is skipped.
					 List<string> countryCodes = countryCodeString.Split(',').Select(cc => cc).Where(cc => !string.IsNullOrWhiteSpace(cc)).ToList();
					 if (countryCodes.Any())
					 {
						 await sonyMusicManager.SetIsSonyOverrideIsrcAsync(isrc, isSony, countryCodes);
					 }
				 }

				 if (setGlobal.HasValue && setGlobal.Value)
				 {
					 await sonyMusicManager.SetGlobalIsSonyOverrideIsrcAsync(isrc, isSony);
				 }

				 return HttpStatusCode.Accepted;
			 };

			Delete["RemoveISRCoverride", "/sonyTracks/IsrcOverrides/{isrc}/", true] = async (parameters, ct) =>
			{
				string isrc = parameters.isrc;
				string countryCodeString = Request.Query.countryCodes;

				bool? removeAll = Request.Query.removeAll;

				// removeAll short-circuits the rest, so countryCodes and removeGlobal are ignored
				// when it is true.
				if (removeAll.HasValue && removeAll.Value)
				{
					await sonyMusicManager.RemoveAllIsSonyOverridesForIsrcAsync(isrc);
					return HttpStatusCode.Accepted;
				}

				bool? removeGlobal = Request.Query.removeGlobal;

				// Same rule as the POST route: either countryCodes or an explicit removeGlobal
				// value must be given.
				if (!removeGlobal.HasValue && string.IsNullOrWhiteSpace(countryCodeString))
				{
					if (string.IsNullOrWhiteSpace(countryCodeString))
					{
						throw new NancyStatusException(HttpStatusCode.BadRequest, "countryCode or removeGlobal parameter is required.");
					}
				}

				if (!string.IsNullOrWhiteSpace(countryCodeString))
				{
					List<string> countryCodes = countryCodeString.Split(',').Select(cc => cc).Where(cc => !string.IsNullOrWhiteSpace(cc)).ToList();
					if (countryCodes.Any())
					{
						await sonyMusicManager.RemoveIsSonyOverrideAsync(isrc, countryCodes);
					}
				}

				if (removeGlobal.HasValue && removeGlobal.Value)
				{
					await sonyMusicManager.RemoveGlobalIsSonyOverrideAsync(isrc);
				}

				return HttpStatusCode.Accepted;
			};
		}

        #region Get Sony Released Albums
        public class IsSonyAlbumViewModel
        {
            public string Upc { get; set; }
            public bool IsSony { get; set; }
            public string Market { get; set; }

            public SpotifyAnalyticsAccount? SonyRelease { get; set; }
        }

        /// <summary>
        /// IsSony is true only when the looked-up value equals CurrentSony; any other value is
        /// still reported in SonyRelease. For example, UPC X mapped to CurrentSony gives Upc X,
        /// IsSony true and SonyRelease CurrentSony.
        /// </summary>
        private static IsSonyAlbumViewModel BuildIsSonyAlbumViewModel(string upc, Dictionary<string, SpotifyAnalyticsAccount> sonyAlbumUpcs, string market)
        {
            SpotifyAnalyticsAccount? sonyRelease = sonyAlbumUpcs.GetValueOrNull(upc);

            return new IsSonyAlbumViewModel
            {
                Upc = upc,
                IsSony = sonyRelease == SpotifyAnalyticsAccount.CurrentSony,
                Market = market,
                SonyRelease = sonyRelease
            };
        }

        #endregion


    }
}
