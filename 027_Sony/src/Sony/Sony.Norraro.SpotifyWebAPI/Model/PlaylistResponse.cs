/*
 * Holds a full playlist whose tracks come as a nested paging object, and a flat page of playlist
 * tracks with a total.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class PlaylistResponse
    {
        public string description { get; set; }
        public Followers followers { get; set; }
        public string id { get; set; }
        public List<Image> images { get; set; }
        public string name { get; set; }
        public UserResponse owner { get; set; }
        /// <summary>
        /// A JSON null for this non-nullable bool is skipped rather than failing, so the property
        /// stays false.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool @public { get; set; }
        public string snapshot_id { get; set; }
        /// <summary>
        /// Maps the lower-case tracks key onto the Pascal-case Tracks property.
        /// </summary>
        [JsonProperty("tracks")]
        public SpotifyPagingObject<PlaylistTrackItem> Tracks { get; set; }
        public string uri { get; set; }
    }

    public class PlaylistTracksResponse
    {
        public List<PlaylistTrackItem> items { get; set; }
        public int total { get; set; }
    }
}
