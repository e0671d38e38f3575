/*
 * Bundles one chart download for saving: its market, list type, time window and date, a cache key,
 * the CSV chart rows and a list of API track records.
 */
using System;
using System.Collections.Generic;
using Sony.Norraro.Core.SpotifyCharts.Data;

namespace Sony.Norraro.Core.SpotifyCharts.Api
{
    public class ChartDataSaveInformation
    {
        public string ListType
        {
            get;
            set;
        }

        public string Market
        {
            get;
            set;
        }

        public string TimeWindow
        {
            get;
            set;
        }

        public DateTime Date
        {
            get; 
            set;
        }

        public string CacheKey 
        {
            get;
            set;
        }

        public List<ChartItemCsv> ChartItems
        {
            get; 
            set;
        }

        public List<ChartTrack> TrackMappings { get; set; }

        /// <summary>
        /// List type and time window appear both as strings and as enums, and nothing here keeps
        /// the two forms in step.
        /// </summary>
        public SpotifyChartsTimeWindow ChartsTimeWindow { get; set; }

        public SpotifyChartsListType ChartsListType { get; set; }
    }
}
