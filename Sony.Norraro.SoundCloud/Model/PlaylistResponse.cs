/*
 * Holds the numeric id read from a SoundCloud playlist response.
 */
namespace Sony.Norraro.SoundCloud.Model
{
    public class PlaylistResponse
    {
        public int id { get; set; }
    }
}
