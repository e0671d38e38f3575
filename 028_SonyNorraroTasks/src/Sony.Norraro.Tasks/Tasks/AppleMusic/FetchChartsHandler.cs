/*
 * Pairs one fetched chart result with its storefront and an optional genre id, where null marks
 * the storefront's overall chart.
 */
using NLog;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Models;

namespace Sony.Norraro.Tasks.Tasks.AppleMusic
{
    internal class ChartDataGroup
    {
        public string            Storefront { get; set; }
        public long?             GenreId    { get; set; }
        public FullChartViewModel ChartData  { get; set; }
    }
}
