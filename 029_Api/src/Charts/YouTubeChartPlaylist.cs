/*
 * Maps a row of tblYouTubeChartPlaylist, tying a playlist id (its own key) to a country and chart
 * type.
 */
using PetaPoco;

namespace Sony.Norraro.YouTube.Charts
{
    [TableName("tblYouTubeChartPlaylist")]
    [PrimaryKey("PlaylistId", AutoIncrement = false)]
    public class YouTubeChartPlaylist
    {
        public string PlaylistId { get; set; }

        public string CountryCode { get; set; }

        public YouTubeChartType ChartType { get; set; }
    }
}
