/*
 * Maps one day of counters for a video in tblYouTubeVideoStatistics, keyed by video id and date;
 * each counter is nullable, so a missing figure is stored as NULL.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.YouTube.Videos
{
    [TableName("tblYouTubeVideoStatistics")]
    [PrimaryKey("VideoId,Date", AutoIncrement = false)]
    public class YouTubeVideoStatistics
    {
        public string VideoId { get; set; }

        public DateTime Date { get; set; }

        public long? Views { get; set; }

        public long? Likes { get; set; }

        public long? Dislikes { get; set; }

        public long? Comments { get; set; }

        public long? Favorites { get; set; }
    }
}
