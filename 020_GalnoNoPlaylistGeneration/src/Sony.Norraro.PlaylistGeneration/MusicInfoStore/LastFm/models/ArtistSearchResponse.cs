/*
 * Json.NET models for Last.fm artist data, covering images, listener statistics, similar artists,
 * biography links and tag lists.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class Image
    {
        /// <summary>
        /// The reply names the image address "#text", which is not a legal C# identifier, so
        /// JsonProperty maps it onto Url.
        /// </summary>
        [JsonProperty(PropertyName = "#text")]
        public string Url { get; set; }
        public string Size { get; set; }
    }

    public class Stats
    {
        /// <summary>
        /// Nullable so that a count missing from the reply stays null rather than reading as 0.
        /// </summary>
        public int? Listeners { get; set; }
        public int? Playcount { get; set; }
    }

    public class Image2
    {
        public string Size { get; set; }
    }

    public class Artist2
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public List<Image2> Image { get; set; }
    }

    public class Similar
    {
        public List<Artist2> Artist { get; set; }
    }

    public class Link
    {
        public string Rel { get; set; }
        public string Href { get; set; }
    }

    public class Links
    {
        public Link Link { get; set; }
    }

    public class Bio
    {
        public Links Links { get; set; }
        public string Published { get; set; }
        public string Summary { get; set; }
        public string Content { get; set; }
    }

    public class TagList
    {
        public List<Tag> Tag { get; set; }
    }
}
