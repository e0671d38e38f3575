/*
 * Holds a YouTube channel list page: nextPageToken points to the next page, and each channel
 * carries its snippet, its uploads playlist id and its statistics.
 */
using System.Collections.Generic;

namespace Sony.Norraro.YouTube.Api
{
    public class ChannelResponse
    {
        public string nextPageToken { get; set; }
        public List<ChannelItem> items { get; set; }
    }

    public class ChannelItem
    {
        public string id { get; set; }
        public Snippet snippet { get; set; }
        public ChannelContentDetails contentDetails { get; set; }
        public ChannelStatistics statistics { get; set; }
    }

    public class ChannelContentDetails
    {
        public RelatedPlaylists relatedPlaylists { get; set; }
    }

    public class RelatedPlaylists
    {
        public string uploads { get; set; }
    }

    public class ChannelStatistics
    {
        /// <summary>
        /// The counts are nullable, so a count missing from the reply stays null and does not
        /// become zero; hiddenSubscriberCount marks channels whose subscriber count is hidden.
        /// </summary>
        public long? viewCount { get; set; }
        public long? commentCount { get; set; }
        public long? subscriberCount { get; set; }
        public bool hiddenSubscriberCount { get; set; }
        public long? videoCount { get; set; }
    }
}
