/*
 * Carries a chart's header fields. The data variant adds the chart entries, typed by the
 * IAppleMusicChartEntry interface, so any entry implementation can be returned.
 */
using System;
using System.Collections.Generic;
using Sony.Norraro.AppleMusic.Data;

namespace Sony.Norraro.AdminAPI.ViewModels.AppleMusic.Chart
{
    public class AppleMusicChartViewModel
    {
        public int Id { get; set; }
        public string Country { get; set; }
        public ChartType Charttype { get; set; }
        public string Chartname { get; set; }
        public DateTime Date { get; set; }
        public int? GenreId { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class AppleMusicChartDataViewModel : AppleMusicChartViewModel
    {
        public IEnumerable<IAppleMusicChartEntry> ChartPositions { get; set; }
    }
}
