/*
 * Models a library top-artists response. The artists property wraps a list of LibraryArtist
 * together with paging Attr, which is read from the "@attr" key. Playcount and tagcount are
 * strings, so callers must parse them before counting or sorting. Images use the shared Image
 * list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class LibraryArtist
    {
        public string name { get; set; }
        public string playcount { get; set; }
        public string tagcount { get; set; }
        public string mbid { get; set; }
        public string url { get; set; }
        public string streamable { get; set; }
        public List<Image> image { get; set; }
    }

    public class LibraryArtistArtistsWrapper
    {
        public List<LibraryArtist> artist { get; set; }

        [JsonProperty(PropertyName = "@attr")]
        public Attr Attr { get; set; }
    }

    public class LibraryTopArtistResponse
    {
        public LibraryArtistArtistsWrapper artists { get; set; }
    }
}
