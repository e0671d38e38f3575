/*
 * Categories for static buzz sources, numbered 1 to 11. No member is 0, so
 * default(StaticBuzzCategory) matches no named value.
 */
namespace Sony.Norraro.Contracts.Definitions
{
    public enum StaticBuzzCategory
    {
        SonyMusic = 1,
        UniversalMusic = 2,
        WarnerMusic = 3,
        OtherLabels = 4,
        Spotify = 5,
        Othercompanies = 6,
        Tastemakers = 7,
        OtherUsers = 8,
        Artists = 9,
        Unknown = 10,
        AppleCurator = 11,
        /// <summary>
        /// The aliases reuse earlier values; for example, Editorial and SonyMusic are both 1.
        /// </summary>
        WorldwideNewMusic = SonyMusic,
        FilterSpotifyPlaylists = Spotify,
        Editorial = SonyMusic,
        NorraroSpotify = Spotify
    }
}
