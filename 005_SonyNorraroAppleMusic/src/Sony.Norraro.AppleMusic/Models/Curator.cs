/*
 * Classes that deserialization fills from a curator lookup: CuratorResponse holds
 * CuratorResponseData entries, each with attributes and a relationships link to playlists.
 */
using System.Collections.Generic;

namespace Sony.Norraro.AppleMusic.Models
{
    public class CuratorEditorialNotes
    {
        /// <summary>
        /// short is a C# keyword, so the @ prefix lets the property keep the JSON name short.
        /// </summary>
        public string @short { get; set; }
        public string standard { get; set; }
    }

    public class CuratorAttributes
    {
        public CuratorArtwork artwork { get; set; }

        public CuratorEditorialNotes editorialNotes { get; set; }

        public string name { get; set; }

        public string url { get; set; }
    }

    public class Playlists
    {
        /// <summary>
        /// Typed as object, so Newtonsoft.Json leaves each playlist entry as an untyped JSON token
        /// rather than a model class.
        /// </summary>
        public List<object> data { get; set; }

        public string href { get; set; }

        public string next { get; set; }
    }

    public class CuratorRelationships
    {
        public Playlists playlists { get; set; }
    }

    public class CuratorResponseData
    {
        public CuratorAttributes attributes { get; set; }

        public string href { get; set; }

        public string id { get; set; }

        public CuratorRelationships relationships { get; set; }

        public string type { get; set; }
    }

    public class CuratorResponse
    {
        public List<CuratorResponseData> data { get; set; }
    }
}
