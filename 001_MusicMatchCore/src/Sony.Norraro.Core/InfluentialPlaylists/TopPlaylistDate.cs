/*
 * Year and month that identify one imported monthly chart.
 */
namespace Sony.Norraro.Core.InfluentialPlaylists
{
    public class TopPlaylistDate
    {
        public int Year { get; set; }
        public int Month { get; set; }
    }
}
