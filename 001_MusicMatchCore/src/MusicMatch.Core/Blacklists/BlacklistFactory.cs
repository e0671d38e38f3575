/*
 * Reads and writes BlacklistedArtist rows through the shared PetaPocoRepository instance,
 * filtering by application ID when an application is given.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using PetaPoco;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Core.Blacklists
{
    public class BlacklistFactory
    {
        internal IEnumerable<BlacklistedArtist> GetBlacklistedArtists(Application application)
        {
            // A null application means no filter, and every blacklisted artist across all
            // applications is returned. BlacklistManager depends on this for its "null" cache
            // entry.
            if (application != null)
            {
                return PetaPocoRepository.Instance.Fetch<BlacklistedArtist>("WHERE intApplicationId=@0", application.ID);
            }
            else
            {
                return PetaPocoRepository.Instance.Fetch<BlacklistedArtist>();
            }
        }

        internal BlacklistedArtist AddBlacklistedArtists(BlacklistedArtist artist)
        {
            // Insert returns the new key, which is written back so the caller's object carries its
            // database ID.
            var id = PetaPocoRepository.Instance.Insert(artist);
            artist.ID = id;

            return artist;
        }

        internal void DeleteBlacklistedArtists(BlacklistedArtist artist)
        {
            PetaPocoRepository.Instance.Delete<BlacklistedArtist>(artist);
        }

        internal BlacklistedArtist UpdateBlacklistedArtists(BlacklistedArtist artist)
        {
            PetaPocoRepository.Instance.Update(artist);

            return artist;
        }



    }
}
