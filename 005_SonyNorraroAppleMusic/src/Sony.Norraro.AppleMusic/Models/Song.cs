/*
 * Classes that deserialization fills from a song lookup. MultipleSongsResponse holds SongData
 * items, each with SongAttributes and SongRelationships that list related albums and artists.
 * EditorialNotes and PlayParams, declared here, are reused by the chart models. Full album details
 * come through AlbumData and AlbumAttributes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sony.Norraro.AppleMusic.Models
{
    public class EditorialNotes
    {
        /// <summary>
        /// The @ prefix is needed because short is a C# keyword; the serialized name stays short.
        /// </summary>
        public string @short { get; set; }
        public string standard { get; set; }
    }

    public class PlayParams
    {
        public string id { get; set; }
        public string kind { get; set; }
    }

    public class SongAttributes
    {
        public string artistName { get; set; }
        public Artwork artwork { get; set; }
        public string composerName { get; set; }
        public int discNumber { get; set; }
        /// <summary>
        /// Duration in ms as an int: 200000 means 3 min 20 s; values past int.MaxValue fail
        /// conversion.
        /// </summary>
        public int durationInMillis { get; set; }
        public List<string> genreNames { get; set; }
        public string name { get; set; }
        public PlayParams playParams { get; set; }
        public string releaseDate { get; set; }
        public int trackNumber { get; set; }
        public string isrc { get; set; }
        public string url { get; set; }
    }

    public class AlbumData
    {
        public string href { get; set; }
        public long id { get; set; }
        public string type { get; set; }
        public AlbumAttributes attributes { get; set; }
    }

    public class Albums
    {
        public List<AlbumData> data { get; set; }
        public string href { get; set; }
    }

    public class AlbumPlayParams
    {
        public string id { get; set; }
        public string kind { get; set; }
    }

    public class AlbumAttributes
    {
        public AlbumArtwork artwork { get; set; }
        public string artistName { get; set; }
        /// <summary>
        /// isSingle, isComplete and isMasteredForItunes read false when their keys are absent, the
        /// same as when the JSON sends false.
        /// </summary>
        public bool isSingle { get; set; }
        public string url { get; set; }
        public bool isComplete { get; set; }
        public List<string> genreNames { get; set; }
        public int trackCount { get; set; }
        public bool isMasteredForItunes { get; set; }
        public string releaseDate { get; set; }
        public string name { get; set; }
        public string recordLabel { get; set; }
        public string copyright { get; set; }
        public AlbumPlayParams playParams { get; set; }
    }

    public class ArtistRelationData
    {
        public string href { get; set; }
        /// <summary>
        /// A long id: numeric JSON ids, or numeric strings, convert; other text fails
        /// deserialization.
        /// </summary>
        public long id { get; set; }
        public string type { get; set; }
    }

    public class Artists
    {
        public List<ArtistRelationData> data { get; set; }
        public string href { get; set; }
    }

    public class SongRelationships
    {
        public Albums albums { get; set; }
        public Artists artists { get; set; }
    }

    public class SongData
    {
        public SongAttributes attributes { get; set; }
        public string href { get; set; }
        public long id { get; set; }
        /// <summary>
        /// Null when the response carries no relationships object, so album and artist lookups need
        /// a null check.
        /// </summary>
        public SongRelationships relationships { get; set; }
        public string type { get; set; }
    }

    public class MultipleSongsResponse
    {
        public List<SongData> data { get; set; }
    }
}
