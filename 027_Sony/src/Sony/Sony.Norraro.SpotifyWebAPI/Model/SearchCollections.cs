/*
 * Holds the result lists for track, artist, album and playlist searches; only the track list has a
 * total count.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class SearchTracksCollection
    {
        public List<Track> items { get; set; }
        public int total { get; set; }
    }

    public class SearchArtistCollection
    {
        public List<Artist> items { get; set; }
    }

    public class SearchAlbumCollection
    {
        public List<AlbumItem> items { get; set; }
    }

    public class SearchPlaylistCollection
    {
        public List<SimplifiedPlaylist> items { get; set; }
    }
}
