/*
 * Maps one ranked row of a stored chart in tblYouTubeChartEntry; the ChartId and Position pair is
 * the composite key, so each position occurs once per chart.
 */
using PetaPoco;

namespace Sony.Norraro.YouTube.Charts
{
    [TableName("tblYouTubeChartEntry")]
    [PrimaryKey("ChartId,Position", AutoIncrement = false)]
    public class YouTubeChartEntry
    {
        public long ChartId { get; set; }

        public int Position { get; set; }

        public string VideoId { get; set; }

        public string Title { get; set; }

        public string ChannelId { get; set; }

        public string ChannelTitle { get; set; }
    }
}
