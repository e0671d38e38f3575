/*
 * Holds a page of full video records, each with its snippet, statistics and upload status, plus a
 * token for the next page.
 */
using System.Collections.Generic;

namespace Sony.Norraro.YouTube.Api
{
    public class VideoListResponse
    {
        public string nextPageToken { get; set; }
        public List<FullVideoItem> items { get; set; }
    }

    public class FullVideoItem
    {
        public string id { get; set; }
        public Snippet snippet { get; set; }
        public VideoStatistics statistics { get; set; }
        public VideoStatus status { get; set; }
    }

    public class VideoStatistics
    {
        /// <summary>
        /// The counts are nullable, so statistics missing from the reply stay null and do not
        /// become zero.
        /// </summary>
        public long? viewCount { get; set; }
        public long? likeCount { get; set; }
        public long? dislikeCount { get; set; }
        public long? favoriteCount { get; set; }
        public long? commentCount { get; set; }
    }

    public class VideoStatus
    {
        public string uploadStatus { get; set; }
    }
}
