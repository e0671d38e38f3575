/*
 * Lists the two kinds of top item, artists and tracks, numbered 0 and 1.
 */
namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public enum MyTopType
    {
        artists = 0,
        tracks = 1
    }
}
