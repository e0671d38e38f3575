/*
 * Holds paged lists of playlists and of browse categories, each with one page of items and a total
 * count.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class BrowsePlaylists
    {
        public List<SimplifiedPlaylist> items { get; set; }
        public int total { get; set; }
    }

    public class BrowseCategories
    {
        public List<BrowseCategory> items { get; set; }
        public int total { get; set; }
    }
}
