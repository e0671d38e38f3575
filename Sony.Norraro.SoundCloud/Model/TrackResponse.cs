/*
 * Id and ISRC of a track returned by a track search.
 */
namespace Sony.Norraro.SoundCloud.Model
{
    public class TrackResponse
    {
        public long id { get; set; }
        public string isrc { get; set; }
    }
}
