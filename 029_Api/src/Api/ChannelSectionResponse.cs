/*
 * Holds channel sections, each with a snippet and the ids of its playlists; this list has no page
 * token.
 */
using System.Collections.Generic;

namespace Sony.Norraro.YouTube.Api
{
    public class ChannelSectionResponse
    {
        public List<ChannelSection> items { get; set; }
    }

    public class ChannelSection
    {
        public string id { get; set; }
        public Snippet snippet { get; set; }
        public ChannelSectionContentDetails contentDetails { get; set; }
    }

    public class ChannelSectionContentDetails
    {
        public List<string> playlists { get; set; }
    }
}
