/*
 * Track id, ISRC and title, sent inside a playlist update body.
 */
namespace Sony.Norraro.SoundCloud.Model
{
    public class Track
    {
        public long id { get; set; }
        public string isrc { get; set; }
        public string title { get; set; }
    }
}
