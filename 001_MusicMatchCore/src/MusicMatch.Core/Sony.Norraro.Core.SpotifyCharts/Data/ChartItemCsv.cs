/*
 * Holds one chart row as flat fields: position, track link, track and artist name, stream count
 * and a separate track id.
 */
namespace Sony.Norraro.Core.SpotifyCharts.Data
{
    public class ChartItemCsv
    {
        public int Position { get; set; }
        public string TrackUrl { get; set; }
        public string TrackName { get; set; }
        public string ArtistName { get; set; }
        public int NumberOfStreams { get; set; }

        public string TrackId { get; set; }
    }
}
