/*
 * Pairs a country code with a playlist count, nothing more.
 */
namespace Sony.Norraro.AppleMusic.Data
{
    public class PlaylistCountryOverview
    {
        public string CountryCode { get; set; }
        public int PlaylistCount { get; set; }
    }
}
