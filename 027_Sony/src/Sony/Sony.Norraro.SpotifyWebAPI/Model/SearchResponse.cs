/*
 * Wraps search results. Each single-type response holds one collection. SearchAllResponse holds
 * tracks, artists, albums and playlists side by side.
 */
namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class SearchTracksResponse
    {
        public SearchTracksCollection tracks { get; set; }
    }

    public class SearchArtistResponse
    {
        public SearchArtistCollection artists { get; set; }
    }

    public class SearchAllResponse
    {
        public SearchTracksCollection tracks { get; set; }
        public SearchArtistCollection artists { get; set; }
        public SearchAlbumCollection albums { get; set; }
        public SearchPlaylistCollection playlists { get; set; }
    }
}
