/*
 * Describes the JSON shape of a playlist and its tracks, using the lower-case property names given
 * in the attributes. A playlist holds its tracks as a list of GenericTrack.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sony.Norraro.PlaylistSynchronization
{
    public class GenericPlaylist
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("tracks")]
        public List<GenericTrack> Tracks { get; set; }

        [JsonProperty("image")]
        public string Image { get; set; }
        [JsonProperty("user")]
        public string User { get; set; }
    }

    /// <summary>
    /// Identifies a track by its name and artists, its ISRC, its Spotify URI, and an optional
    /// numeric Deezer id.
    /// </summary>
    public class GenericTrack
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("artists")]
        public List<string> Artists { get; set; }
        [JsonProperty("isrc")]
        public string ISRC { get; set; }
        [JsonProperty("spotifyUri")]
        public string SpotifyUri { get; set; }

        /// <summary>
        /// Track id to allow direct lookup.
        /// </summary>
        [JsonProperty("deezerId")]
        public long? DeezerId { get; set; }
    }
}
