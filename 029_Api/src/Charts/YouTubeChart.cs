/*
 * Maps one chart header row in tblYouTubeChart: country, chart type and day, identified by a
 * database-generated Id.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.YouTube.Charts
{
    [TableName("tblYouTubeChart")]
    [PrimaryKey("Id", AutoIncrement = true)]
    public class YouTubeChart
    {
        public long Id { get; set; }

        public string CountryCode { get; set; }

        public YouTubeChartType ChartType { get; set; }

        public DateTime Date { get; set; }
    }
}
