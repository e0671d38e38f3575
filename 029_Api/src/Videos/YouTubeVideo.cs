/*
 * Maps a row of tblYouTubeVideo keyed by the video id. The second constructor copies the id, title
 * and channel fields from an API video item, and leaves the text fields null when that item has no
 * snippet.
 */
using PetaPoco;
using Sony.Norraro.YouTube.Api;

namespace Sony.Norraro.YouTube.Videos
{
    [TableName("tblYouTubeVideo")]
    [PrimaryKey("Id", AutoIncrement = false)]
    public class YouTubeVideo
    {
        public YouTubeVideo()
        {
        }

        public YouTubeVideo(FullVideoItem video)
        {
            Id = video.id;
            Title = video.snippet?.title;
            ChannelId = video.snippet?.channelId;
            ChannelTitle = video.snippet?.channelTitle;
        }

        public string Id { get; set; }

        public string Title { get; set; }

        public string ChannelId { get; set; }

        public string ChannelTitle { get; set; }
    }
}
