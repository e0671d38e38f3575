/*
 * Maps a row of tblYouTubeChannelStatistics, keyed by channel id and date together, so there is at
 * most one row per channel per date. Nullable counts store missing values as null.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.YouTube.Channels
{
    [TableName("tblYouTubeChannelStatistics")]
    [PrimaryKey("ChannelId,Date", AutoIncrement = false)]
    public class YouTubeChannelStatistics
    {
        public string ChannelId { get; set; }

        public DateTime Date { get; set; }

        public long? Views { get; set; }

        public long? Comments { get; set; }

        public long? Subscribers { get; set; }

        public bool HiddenSubscribers { get; set; }

        public long? Videos { get; set; }
    }
}
