/*
 * Holds optional search filters for tracks: a list of artists, a tag, and paired minimum and
 * maximum bounds for tempo, danceability, energy, hotness and duration. Because the bounds are
 * nullable, either end of a range can be left empty.
 */
namespace Sony.Norraro.PlaylistGeneration
{
    public class SearchTracksParameters
    {
        public string[] Artists { get; set; }
        public double? MinTempo { get; set; }
        public double? MaxTempo { get; set; }
        public double? MinDanceability { get; set; }
        public double? MaxDanceability { get; set; }
        public double? MinEnergy { get; set; }
        public double? MaxEnergy { get; set; }
        public double? MinHotness { get; set; }
        public double? MaxHotness { get; set; }
        public int? MaxDuration { get; set; }
        public int? MinDuration { get; set; }
        public string Tag { get; set; }
    }
}
