/*
 * Holds one region of a UPC together with its release type and music service.
 */
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.Tasks.Tasks.SonyReleases
{
    public class SonyUpcRegion
    {
        public string Region { get; set; }
        public SpotifyAnalyticsAccount ReleaseType { get; set; }
        public MusicService MusicService { get; set; }
    }
}
