/*
 * Plain settable filter values for chart queries; nullable members let a caller leave a criterion
 * unset.
 */
using System;

namespace Sony.Norraro.AppleMusic
{
    public class ChartsFilter
    {
        public string Storefront { get; set; }

        public int? GenreId { get; set; }

        public bool GenreIsNull { get; set; }

        public Data.ChartType? ChartType { get; set; }

        public string ChartName { get; set; }

        public DateTime? Date { get; set; }
    }
}
