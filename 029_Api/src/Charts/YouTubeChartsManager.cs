/*
 * Reads chart playlists and charts through the read-only repository and writes new charts through
 * the writable one. To add entries it inserts the chart header first, so the Id generated for that
 * header can be stamped on every entry before the entries are bulk inserted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PetaPoco.Business;

namespace Sony.Norraro.YouTube.Charts
{
    public class YouTubeChartsManager
    {
        public List<YouTubeChartPlaylist> GetChartPlaylists()
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<YouTubeChartPlaylist>();
        }

        public List<YouTubeChart> GetCharts(DateTime date)
        {
            // Passes only the date part, to match the truncated Date that AddChartEntriesAsync
            // stores.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<YouTubeChart>("WHERE Date = @0", date.Date);
        }

        public async Task AddChartEntriesAsync(string countryCode, DateTime date, YouTubeChartType chartType, List<YouTubeChartEntry> chartEntries)
        {
            var chart = new YouTubeChart { CountryCode = countryCode, Date = date.Date, ChartType = chartType };
            PetaPocoRepository.Instance.Insert(chart);
            chartEntries.ForEach(entry => entry.ChartId = chart.Id);
            await PetaPocoRepository.Instance.BulkInsertAsync(chartEntries);
        }
    }
}
