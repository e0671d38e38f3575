/*
 * Plain property classes that JSON deserialization fills from an artist lookup:
 * MultipleArtistsResponse holds ArtistData items, each with its attributes and a relationships
 * object, and ArtistAlbums lists album references by id, type and href.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sony.Norraro.AppleMusic.Models
{
    public class ArtistAttributes
    {
        public string url { get; set; }
        public string name { get; set; }

        public List<string> genreNames { get; set; }
    }

    public class ArtistAlbum
    {
        public string id { get; set; }
        public string type { get; set; }
        public string href { get; set; }
    }

    public class ArtistAlbums
    {
        public List<ArtistAlbum> data { get; set; }
        public string href { get; set; }
    }

    public class ArtistRelationships
    {
        public ArtistAlbums albums { get; set; }
    }

    public class ArtistData
    {
        /// <summary>
        /// The id here is a long, so a non-numeric JSON id fails conversion, unlike the string id
        /// of ArtistAlbum.
        /// </summary>
        public long id { get; set; }
        public string type { get; set; }
        public string href { get; set; }
        public ArtistAttributes attributes { get; set; }
        public Relationships relationships { get; set; }
    }

    public class MultipleArtistsResponse
    {
        public List<ArtistData> data { get; set; }
    }
}
