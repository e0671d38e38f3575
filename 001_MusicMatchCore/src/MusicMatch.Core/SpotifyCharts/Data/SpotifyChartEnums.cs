/*
 * Spotify chart kinds and time windows; Regional and Daily are the defaults.
 */
namespace Sony.Norraro.Core.SpotifyCharts.Data
{
    public enum SpotifyChartsListType { Regional, Viral }
    public enum SpotifyChartsTimeWindow { Daily, Weekly }
}
