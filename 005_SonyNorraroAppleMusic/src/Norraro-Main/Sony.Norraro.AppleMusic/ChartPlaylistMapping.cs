/*
 * Plain data holder pairing a playlist id with display and tracklist storefronts.
 */
namespace Sony.Norraro.AppleMusic
{
    public class ChartPlaylistMapping
    {
        public string DisplayStorefront { get; set; }
        public string PlaylistId { get; set; }
        public string TracklistStorefront  { get; set; }
    }
}
