/*
 * Maps a row of tblYouTubeChannel, keyed by the channel's own string id, which is not
 * auto-incremented.
 */
using PetaPoco;

namespace Sony.Norraro.YouTube.Channels
{
    [TableName("tblYouTubeChannel")]
    [PrimaryKey("Id", AutoIncrement = false)]
    public class YouTubeChannel
    {
        public string Id { get; set; }

        public string Title { get; set; }
    }
}
