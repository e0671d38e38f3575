/*
 * Maps a trimmed licensor string to a defined SpotifyAnalyticsAccount member, or null otherwise.
 */
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.Utility
{
    public class MappingUtility
    {
        public SpotifyAnalyticsAccount? SpotifyAnalyticsAccountFromString(string licensor)
        {
            return licensor?.Trim().ToEnumOrDefault<SpotifyAnalyticsAccount>();
        }
    }
}
