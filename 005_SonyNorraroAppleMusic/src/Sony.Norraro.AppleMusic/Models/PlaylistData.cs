/*
 * Carries one playlist resource: its id, type and href, its attributes and its relationships, all
 * as plain settable properties.
 */
namespace Sony.Norraro.AppleMusic.Models
{
    public class PlaylistData
    {
        public PlaylistAttributes attributes { get; set; }
        public string href { get; set; }
        public string id { get; set; }
        public Relationships relationships { get; set; }
        public string type { get; set; }
    }
}
