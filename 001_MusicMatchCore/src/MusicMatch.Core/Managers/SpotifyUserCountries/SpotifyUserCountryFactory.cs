/*
 * Persists SpotifyUserCountry rows through the PetaPoco repository singleton and lower-cases each
 * country code before it is inserted or updated.
 */
using PetaPoco.Business;

namespace Sony.Norraro.Core.SpotifyUserCountries
{
    using System.Collections.Generic;
    using Sony.Norraro.Contracts.Entities;

    public class SpotifyUserCountryFactory
    {
        public List<SpotifyUserCountry> GetSpotifyCountryUsers()
        {
            return PetaPocoRepository.Instance.Fetch<SpotifyUserCountry>();
        }

        public SpotifyUserCountry AddSpotifyCountryUser(SpotifyUserCountry user)
        {
            // Lower-casing with invariant rules keeps stored codes uniform whatever the server
            // culture is; a null CountryCode throws before anything is written.
            user.CountryCode = user.CountryCode.ToLowerInvariant();
            int id = PetaPocoRepository.Instance.Insert(user);
            // The key returned by Insert is written back onto the passed object, which is then
            // returned.
            user.ID = id;
            return user;
        }

        public SpotifyUserCountry UpdateSpotifyCountryUser(SpotifyUserCountry user)
        {
            user.CountryCode = user.CountryCode.ToLowerInvariant();
            PetaPocoRepository.Instance.Update(user);
            return user;
        }

        internal void DeleteSpotifyCountryUser(SpotifyUserCountry user)
        {
            PetaPocoRepository.Instance.Delete(user);
        }
    }
}
