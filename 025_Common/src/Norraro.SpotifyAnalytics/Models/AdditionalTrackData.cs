/*
 * Links a track URI to its ISRC and UPC codes.
 */
namespace Sony.Norraro.SpotifyAnalytics.Models
{
    public class AdditionalTrackData
    {
        public string TrackUri { get; set; }
        public string ISRC { get; set; }
        public string UPC { get; set; }
    }
}
