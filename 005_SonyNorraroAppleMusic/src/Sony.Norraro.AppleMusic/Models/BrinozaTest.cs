/*
 * Classes that receive a chart response. ChartResponse wraps ChartResults, which holds one list
 * per media kind: albums, songs, playlists and music videos. Each chart in a list carries its own
 * page of data items plus href and next. Each data item pairs identifying fields with an
 * attributes object, reusing PlayParams and EditorialNotes from the song models. The classes hold
 * no logic, so every rule comes from how JSON keys and values map onto these property names and
 * types.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sony.Norraro.AppleMusic.Models
{
    public class ChartAlbumAttributes
    {
        public string artistName { get; set; }
        public Artwork artwork { get; set; }
        public string copyright { get; set; }
        public EditorialNotes editorialNotes { get; set; }
        public List<string> genreNames { get; set; }
        /// <summary>
        /// A bool whose key is absent in the JSON stays false, so false cannot tell a missing key
        /// from a sent false.
        /// </summary>
        public bool isComplete { get; set; }
        public bool isSingle { get; set; }
        public string name { get; set; }
        public PlayParams playParams { get; set; }
        /// <summary>
        /// Kept as the raw JSON string; no date parsing or culture rules are applied here.
        /// </summary>
        public string releaseDate { get; set; }
        public int trackCount { get; set; }
        public string url { get; set; }
    }

    public class ChartPlaylistAttributes
    {
        public Artwork artwork { get; set; }
        public bool isChart { get; set; }
        public string url { get; set; }
        public string lastModifiedDate { get; set; }
        public string name { get; set; }
        public string playlistType { get; set; }
        public string curatorName { get; set; }
        public PlayParams playParams { get; set; }
        public EditorialNotes description { get; set; }
    }

    public class ChartAlbumData
    {
        public ChartAlbumAttributes attributes { get; set; }
        public string href { get; set; }
        public long id { get; set; }
        public string type { get; set; }
    }

    public class ChartAlbum
    {
        public string chart { get; set; }

        public List<ChartAlbumData> data { get; set; }
        public string href { get; set; }
        public string name { get; set; }
        /// <summary>
        /// next is left null when the JSON omits the key, so null here means no further page link
        /// was sent.
        /// </summary>
        public string next { get; set; }
    }

    public class ChartPlaylist
    {
        public string name { get; set; }
        public string chart { get; set; }
        public string href { get; set; }
        public string next { get; set; }
        public List<ChartPlaylistData> data { get; set; }
    }

    public class ChartPlaylistData
    {
        /// <summary>
        /// Unlike the long ids of the other chart items, this id is a string, so non-numeric
        /// playlist ids deserialize without error.
        /// </summary>
        public string id { get; set; }
        public string type { get; set; }
        public ChartPlaylistAttributes attributes { get; set; }
        public string href { get; set; }
    }


    public class SongPlayParams
    {
        public string id { get; set; }
        public string kind { get; set; }
    }

    public class ChartSongAttributes
    {
        public string artistName { get; set; }
        public Artwork artwork { get; set; }
        public int discNumber { get; set; }
        /// <summary>
        /// Held in an int, so the longest duration it can hold is 2,147,483,647 ms, about 24.8
        /// days; a larger JSON number fails conversion.
        /// </summary>
        public int durationInMillis { get; set; }
        public List<string> genreNames { get; set; }
        public string name { get; set; }
        public SongPlayParams playParams { get; set; }
        public string releaseDate { get; set; }
        public int trackNumber { get; set; }
        public string url { get; set; }
    }

    public class ChartSong
    {
        public string chart { get; set; }
        public List<ChartSongData> data { get; set; }
        public string href { get; set; }
        public string name { get; set; }
        public string next { get; set; }
    }

    public class ChartMusicVideo
    {
        public string name { get; set; }
        public string chart { get; set; }
        public string href { get; set; }
        public string next { get; set; }
        public List<ChartMusicVideoData> data { get; set; }
    }

    public class ChartMusicVideoData
    {
        public long id { get; set; }
        public string type { get; set; }
        public string href { get; set; }
        public ChartMusicVideoAttributes attributes { get; set; }
    }

    public class ChartMusicVideoAttributes
    {
        public string url { get; set; }
        public string name { get; set; }
        public List<string> genreNames { get; set; }
        public string artistName { get; set; }
        public string releaseDate { get; set; }
        public Artwork artwork { get; set; }
        public PlayParams playParams { get; set; }
        public string contentRating { get; set; }
        public int durationInMillis { get; set; }
    }


    public class ChartSongData
    {
        public ChartSongAttributes attributes { get; set; }
        public string href { get; set; }
        public long id { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// Each list stays null when its key is missing from the results object, so callers must check
    /// each media kind before use.
    /// </summary>
    public class ChartResults
    {
        public List<ChartAlbum> albums { get; set; }
        public List<ChartSong> songs { get; set; }
        public List<ChartPlaylist> playlists { get; set; }

        /// <summary>
        /// The JSON key contains a hyphen, which a C# identifier cannot, so this attribute binds
        /// music-videos to musicVideos; without it the list would stay null.
        /// </summary>
        [JsonProperty(PropertyName = "music-videos")]
        public List<ChartMusicVideo> musicVideos { get; set; }
    }

    public class ChartResponse
    {
        public ChartResults results { get; set; }
    }
}
