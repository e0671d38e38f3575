/*
 * Carries the filter values for a most-playlisted listing: list type, release type, country code
 * and an optional buzz category.
 */
using Sony.Norraro.Core.TopLists;

namespace Sony.Norraro.AdminAPI.Modules.MostPlaylistedTracks.ViewModels
{
    public class MostPlaylistedTracksFilter
    {
        public TopListType TopListType { get; set; }

        public TrackReleaseType TrackReleaseType { get; set; }

        public string CountryCode { get; set; }

        public int? BuzzCategoryId { get; set; }
    }
}
