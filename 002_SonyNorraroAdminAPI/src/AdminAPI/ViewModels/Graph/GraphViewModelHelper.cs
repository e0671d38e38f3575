/*
 * Turns dated integer counts into day-over-day changes.
 */
using System.Collections.Generic;
using System.Linq;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.AdminAPI.ViewModels.Graph
{
    public static class GraphViewModelHelper
    {
        public static IEnumerable<GraphEntry<int>> BuildDailyChange(this List<GraphEntry<int>> stats)
        {
            var result = stats.OrderBy(e=>e.Date).SelectWithPrevious((previous, current) =>
            {
                // Matches only when current sits at midnight one day after previous's day; e.g.
                // 100 then 130 the next day gives 30, while a gap gives null, removed below.
                if (previous.Date.Date == current.Date.AddDays(-1))
                    return new GraphEntry<int>() {Date = current.Date, Value = current.Value - previous.Value};
                return null;
            });

            return result.Where(s => s != null);
        }
    }
}
