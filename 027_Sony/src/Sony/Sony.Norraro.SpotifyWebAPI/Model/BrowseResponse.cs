/*
 * Models browse responses for featured playlists and for categories, plus a category entry with
 * its id, name, link and icon images.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    // https://developer.spotify.com/web-api/get-list-featured-playlists/
    public class BrowsePlaylistsResponse
    {
        public string message { get; set; }
        public BrowsePlaylists playlists { get; set; }
    }

    // https://developer.spotify.com/web-api/get-list-categorys/
    public class BrowseCategoriesResponse
    {
        public BrowseCategories categories { get; set; }
    }

    public class BrowseCategory
    {
        public string href { get; set; }
        /// <summary>
        /// Icons reuse the shared Image model, so each icon's height and width may be null.
        /// </summary>
        public List<Image> icons { get; set; }
        public string id { get; set; }
        public string name { get; set; }
    }
}
