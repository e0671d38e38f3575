/*
 * Holds a page of playlist items; each item's snippet adds a playlist id, a nullable position and
 * the resource it points to.
 */
using System.Collections.Generic;

namespace Sony.Norraro.YouTube.Api
{
    public class playlistItemListResponse
    {
        public string nextPageToken { get; set; }
        public List<PlaylistItem> items { get; set; }
    }

    public class PlaylistItem
    {
        public string id { get; set; }
        public PlaylistItemSnippet snippet { get; set; }
    }

    public class PlaylistItemSnippet : Snippet
    {
        public string playlistId { get; set; }
        /// <summary>
        /// This is nullable so that an unset position is left out of the bodies that
        /// AuthenticatedYoutubeApi sends.
        /// </summary>
        public int? position { get; set; }
        public Id resourceId { get; set; }
    }
}
