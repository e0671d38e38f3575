/*
 * Reads and replaces an application's releases, ordered by intIndex, and stamps the
 * SpotifyReleases last-modified date after each replacement.
 */
using System.Collections.Generic;
using System.Linq;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.LastModified;

namespace Sony.Norraro.Core.Releases
{
    public class ReleasesManager
    {
        private readonly LastModifiedManager _lastModifiedManager;

        public ReleasesManager(LastModifiedManager lastModifiedManager)
        {
            _lastModifiedManager = lastModifiedManager;
        }

        public IEnumerable<Release> GetReleases(Application app, ReleaseType? releaseType)
        {
            var releases = PetaPocoRepository.ReadOnlyInstance.Fetch<Release>("WHERE intApplicationId = @0 ORDER BY intIndex", app.ID);
            // The release-type filter runs in memory after all of the app's releases are fetched;
            // a null type returns every release.
            return releaseType.HasValue ? releases.Where(r => r.ReleaseType == releaseType.Value) : releases;
        }

        public void SetReleases(List<Release> releases, Application app)
        {
            // Replacement is delete-all then insert-each, with every release re-tagged to app.ID,
            // so an empty list clears the app.
            PetaPocoRepository.Instance.Delete<Release>("WHERE intApplicationId = @0", app.ID);
            foreach (var release in releases)
            {
                release.ApplicationID = app.ID;
                PetaPocoRepository.Instance.Insert(release);
            }

            _lastModifiedManager.SetLastModifyDate(app.ID, EntityType.SpotifyReleases);
        }
    }
}
