/*
 * Artwork descriptors with size, image url, background color and four text colors, held as plain
 * settable properties.
 */
namespace Sony.Norraro.AppleMusic.Models
{
    public class Artwork
    {
        public int width { get; set; }
        public int height { get; set; }
        public string url { get; set; }
        public string bgColor { get; set; }
        public string textColor1 { get; set; }
        public string textColor2 { get; set; }
        public string textColor3 { get; set; }
        public string textColor4 { get; set; }
    }

    /// <summary>
    /// The four subclasses add no members; they give album, curator, playlist and track artwork
    /// their own types.
    /// </summary>
    public class AlbumArtwork : Artwork
    {
    }

    public class CuratorArtwork : Artwork
    {
    }

    public class PlaylistArtwork : Artwork
    {
    }

    public class TrackArtwork : Artwork
    {
    }
}
