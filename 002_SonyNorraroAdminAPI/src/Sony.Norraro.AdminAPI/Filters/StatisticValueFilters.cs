/*
 * Adds a LINQ filter that keeps statistic values whose Date lies in an optional range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sony.Norraro.Contracts.ViewModels;

namespace Sony.Norraro.AdminAPI.Filters
{
    public static class StatisticValueFilters
    {
        public static IEnumerable<T> FilterByDate<T>(this IEnumerable<T> values, DateTime? startDate, DateTime? endDate) where T : StatisticValue
        {
            // A null bound leaves that side open; both ends are inclusive and are cut to midnight
            // before comparing.
            return values.Where(v => (startDate == null || v.Date >= startDate.Value.Date) && (endDate == null || v.Date <= endDate.Value.Date));
        }
    }
}
