/*
 * Export payload holding statistic values of one StatisticValue type plus a date filter; Items
 * starts empty and Filtering starts null.
 */
using System.Collections.Generic;

namespace Sony.Norraro.Contracts.ViewModels
{
    public class StatisticsExportViewModel<T> where T : StatisticValue
    {
        public StatisticsExportViewModel()
        {
            Items = new List<T>();
        }

        public DateFiltering Filtering { get; set; }
        public List<T> Items { get; set; }
    }
}
