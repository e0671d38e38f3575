/*
 * Holds a track with its album, artists, markets and ids. Names follow the snake_case JSON keys,
 * and @explicit escapes the C# keyword.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class Track
    {
        public Album album { get; set; }
        public List<Artist> artists { get; set; }
        public List<string> available_markets { get; set; }
        public int duration_ms { get; set; }
        public bool @explicit { get; set; }
        public ExternalIds external_ids { get; set; }
        public ExternalUrls external_urls { get; set; }
        public string id { get; set; }
        /// <summary>
        /// This is nullable so that a missing playability flag stays null and can be told apart
        /// from false.
        /// </summary>
        public bool? is_playable { get; set; }
        /// <summary>
        /// Refers to its own type, so a track can hold the track it was linked from.
        /// </summary>
        public Track linked_from { get; set; }
        public string name { get; set; }
        public int popularity { get; set; }
        public string preview_url { get; set; }
        public int track_number { get; set; }
        public string uri { get; set; }
    }
}
