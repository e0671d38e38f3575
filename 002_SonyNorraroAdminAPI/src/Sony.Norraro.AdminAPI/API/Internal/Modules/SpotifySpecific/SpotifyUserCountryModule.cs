using Sony.Norraro.Applications;
using Sony.Norraro.Core.SpotifyUserCountries;
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public class SpotifyUserCountryModule : BaseModule
    {
        public SpotifyUserCountryModule(SpotifyUserCountryManager spotifyUserCountryManager, ApplicationInstanceManager applicationInstanceManager) : base(applicationInstanceManager, null)
        {
            //// Get all mappings.
            Get["GetSpotifyUserCountries", "/SpotifyUserCountries"] = parameters =>
            {
                var result = spotifyUserCountryManager.GetSpotifyUsersCountry();
                return Response.AsJson(result);
            };

            //// Gets a mapping for a specified username.
            Get["GetSingleSpotifyUserCountryMapping", "/SpotifyUserCountries/{username}"] = parameters =>
            {
                string spotifyUserName = parameters.username;

                if (string.IsNullOrWhiteSpace(spotifyUserName))
                {
                    return HttpStatusCode.BadRequest;
                }

                var spotifyUserCountry = spotifyUserCountryManager.GetSpotifyUserCountry(spotifyUserName);

                if (spotifyUserCountry == null)
                {
                    return HttpStatusCode.NotFound;
                }

                return Response.AsJson(spotifyUserCountry);
            };

            //// Add a new spotify user country mapping.
            Post["AddSpotifyUserCountryMapping", "/SpotifyUserCountries/"] = parameters =>
            {
                var model = this.Bind<SpotifyUserCountry>("ID");

                if (string.IsNullOrWhiteSpace(model.SpotifyUserName))
                {
                    return HttpStatusCode.BadRequest;
                }

                // Since we only can modify or delete entries, not read by id descriptions etc. We need to add the id parameter.
                var existingEntry = spotifyUserCountryManager.GetSpotifyUserCountry(model.SpotifyUserName);
                if (existingEntry != null)
                {
                    model.ID = existingEntry.ID;
                }

                //// Force lower case for country code from presentation frameworks (like mobile or web).
                model.CountryCode = model.CountryCode.ToLowerInvariant();

                model = spotifyUserCountryManager.SaveSpotifyUsersCountry(model);

                return Response.AsJson(model);
            };

            //// Update an existing mapping.
            Put["UpdateSpotifyUserCountryMapping", "/SpotifyUserCountries/{username}"] = parameters =>
            {
                string spotifyUserName = parameters.username;

                if (string.IsNullOrWhiteSpace(spotifyUserName))
                {
                    return HttpStatusCode.BadRequest;
                }

                var model = this.Bind<SpotifyUserCountry>();

                // Since we only can modify or delete entries, not read by id descriptions etc. We need to add the id parameter.
                var existingEntry = spotifyUserCountryManager.GetSpotifyUserCountry(spotifyUserName);
                if (existingEntry != null)
                {
                    model.ID = existingEntry.ID;
                }

                model.SpotifyUserName = spotifyUserName;

                //// Force lower case for country code from presentation frameworks (like mobile or web).
                model.CountryCode = model.CountryCode.ToLowerInvariant();

                model = spotifyUserCountryManager.SaveSpotifyUsersCountry(model);

                return Response.AsJson(model);
            };


            //// Delete an existing mapping.
            Delete["DeleteSpotifyUserCountryMappingByUsername", "/SpotifyUserCountries/{username}"] = parameters =>
            {
                string spotifyUserName = parameters.username;

                if (string.IsNullOrWhiteSpace(spotifyUserName))
                {
                    return HttpStatusCode.BadRequest;
                }

                var spotifyUserCountry = spotifyUserCountryManager.GetSpotifyUserCountry(spotifyUserName);

                if (spotifyUserCountry == null)
                {
                    return HttpStatusCode.NotFound;
                }

                spotifyUserCountryManager.DeleteSpotifyUsersCountry(spotifyUserCountry);

                return HttpStatusCode.NoContent;
            };

            //// Delete an existing mapping.
            Delete["DeleteSpotifyUserCountryMapping", "/SpotifyUserCountries/"] = parameters =>
            {
                var model = this.Bind<SpotifyUserCountry>();

                if (string.IsNullOrWhiteSpace(model.SpotifyUserName))
                {
                    return HttpStatusCode.BadRequest;
                }

                var spotifyUserCountry = spotifyUserCountryManager.GetSpotifyUserCountry(model.SpotifyUserName);

                if (spotifyUserCountry == null)
                {
                    return HttpStatusCode.NotFound;
                }

                spotifyUserCountryManager.DeleteSpotifyUsersCountry(spotifyUserCountry);

                return HttpStatusCode.NoContent;
            };
        }
    }
}
