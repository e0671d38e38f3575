/*
 * Json.NET reply models for top tags: the Toptags wrapper holds a Tag list giving each tag's name,
 * count and url.
 */
using System.Collections.Generic;


namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class Tag
    {
        public int Count { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class Toptags
    {
        public List<Tag> Tag { get; set; }
    }

    public class TopTagsResponse
    {
        public Toptags Toptags { get; set; }
    }
}
