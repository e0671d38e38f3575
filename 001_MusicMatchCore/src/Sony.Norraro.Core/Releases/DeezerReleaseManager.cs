/*
 * Stores an application's Deezer release list by replacing it wholesale. Reads are ordered by
 * intID, and every replace stamps the DeezerReleases last-modified date afterwards.
 */
using System.Collections.Generic;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.LastModified;

namespace Sony.Norraro.Core.Releases
{
    public class DeezerReleaseManager
    {
        private readonly LastModifiedManager _lastModifiedManager;

        public DeezerReleaseManager(LastModifiedManager lastModifiedManager)
        {
            _lastModifiedManager = lastModifiedManager;
        }

        public List<DeezerRelease> GetReleases(Application app)
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<DeezerRelease>("WHERE intApplicationId = @0 ORDER BY intID", app.ID);
        }

        public void SetReleases(Application app, List<DeezerRelease> releases)
        {
            // Every existing row for the app is deleted first, so an empty list leaves the app
            // with no releases.
            PetaPocoRepository.Instance.Delete<DeezerRelease>("WHERE intApplicationId = @0", app.ID);
            foreach (var release in releases)
            {
                // Each release is tied to this app before insertion, whatever ApplicationID it
                // carried.
                release.ApplicationID = app.ID;
                PetaPocoRepository.Instance.Insert(release);
            }

            _lastModifiedManager.SetLastModifyDate(app.ID, EntityType.DeezerReleases);
        }
    }
}
