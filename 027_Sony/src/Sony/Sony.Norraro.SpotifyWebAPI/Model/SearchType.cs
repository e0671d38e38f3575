/*
 * String constants for the four search types, whose values are singular while the constant names
 * are plural.
 */
namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class SearchTypes
    {
        public const string Albums = "album";
        public const string Artists = "artist";
        public const string Playlists = "playlist";
        public const string Tracks = "track";
    }
}
