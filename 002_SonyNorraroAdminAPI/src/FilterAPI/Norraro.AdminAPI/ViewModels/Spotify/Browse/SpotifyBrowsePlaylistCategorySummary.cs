/*
 * A playlist's current Position and PeakPosition within one browse category, named and identified.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.Spotify.Browse
{
    public class SpotifyBrowsePlaylistCategorySummary
    {
        public string CategoryName { get; set; }
        public string CategoryId { get; set; }

        public int Position { get; set; }
        public int PeakPosition { get; set; }
    }
}
