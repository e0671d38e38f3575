/*
 * Classes that deserialization fills from a playlist response. PlaylistResponse holds PlaylistData
 * items, and Relationships links an item to its curator and its tracks, each held as a list of
 * data items plus an href. TrackData carries TrackAttributes such as ISRC, composer and duration.
 * PaginatedTracks pairs a list of those tracks with the link to the next page.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sony.Norraro.AppleMusic.Models
{
    public class PlaylistPlayParams
    {
        public string id { get; set; }
        public string kind { get; set; }
    }

    public class PlaylistAttributes
    {
        public PlaylistArtwork artwork { get; set; }
        public string curatorName { get; set; }
        public string lastModifiedDate { get; set; }
        public string name { get; set; }
        public PlaylistPlayParams playParams { get; set; }
        public string playlistType { get; set; }
        public string url { get; set; }
    }

    public class CuratorData
    {
        public string href { get; set; }

        /// <summary>
        /// Nullable, so a JSON null id deserializes to null instead of failing as a plain long
        /// would; an absent id also stays null.
        /// </summary>
        public long? id { get; set; }

        public string type { get; set; }
    }

    public class Curator
    {
        public List<CuratorData> data { get; set; }

        public string href { get; set; }
    }

    public class TrackPlayParams
    {
        public string id { get; set; }
        public string kind { get; set; }
    }

    public class TrackAttributes
    {
        public string artistName { get; set; }
        public TrackArtwork artwork { get; set; }
        public int discNumber { get; set; }
        /// <summary>
        /// Milliseconds as an int: for example 215000 is 3 min 35 s; values above int.MaxValue fail
        /// conversion.
        /// </summary>
        public int durationInMillis { get; set; }
        public List<string> genreNames { get; set; }
        public string name { get; set; }
        public string isrc { get; set; }
        public TrackPlayParams playParams { get; set; }
        public string releaseDate { get; set; }
        public int trackNumber { get; set; }
        public string url { get; set; }
        public string composerName { get; set; }
    }

    public class TrackData
    {
        public TrackAttributes attributes { get; set; }
        public string href { get; set; }
        public long id { get; set; }
        public string type { get; set; }
    }

    public class Tracks
    {
        public List<TrackData> data { get; set; }
        public string href { get; set; }
    }

    public class Relationships
    {
        public Curator curator { get; set; }
        public Tracks tracks { get; set; }
    }

    public class PlaylistResponse
    {
        public List<PlaylistData> data { get; set; }
    }

    public class PaginatedTracks
    {
        /// <summary>
        /// PascalCase, unlike the other models: Newtonsoft.Json matches next and data
        /// case-insensitively when reading, but writes them as Next and Data.
        /// </summary>
        public string Next { get; set; }
        public List<TrackData> Data { get; set; }
    }
}
