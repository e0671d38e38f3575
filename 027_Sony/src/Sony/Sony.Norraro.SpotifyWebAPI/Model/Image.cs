/*
 * Describes an image by URL, with nullable height and width.
 */
namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class Image
    {
        public int? height { get; set; }
        public string url { get; set; }
        public int? width { get; set; }
    }
}
