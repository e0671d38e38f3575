/*
 * Holds snippet fields shared by YouTube resources, and Id, which names a resource by kind and
 * video id.
 */
namespace Sony.Norraro.YouTube.Api
{
    public class Snippet
    {
        public string publishedAt { get; set; }
        public string channelId { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string channelTitle { get; set; }
    }

    public class Id
    {
        public string kind { get; set; }
        public string videoId { get; set; }
    }
}
