/*
 * Declares AggregatedPlaylistImport, an internal class with no members.
 */
namespace Sony.Norraro.SpotifyAnalytics
{
    class AggregatedPlaylistImport
    {
    }
}
