/*
 * Reads Apple Music chart entries for one chart type and name, turns them into per-track summaries
 * for each storefront, and bulk-saves those summaries. GetAllChartPositionsPerTrackAsync returns
 * one best position per chart snapshot and ISRC. BuildTrackChartSummariesAsync groups these rows
 * by storefront and ISRC and keeps only storefronts found in the current-chart map. From each
 * group it derives the entry, peak, latest, current and previous positions.
 * SaveTrackChartSummariesAsync writes the summaries with a bulk loader that replaces conflicting
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.Database;

namespace Sony.Norraro.Tasks.Tasks.AppleMusic.Aggregation
{
    public class ChartsAggregation
    {
        public Task<List<ChartPosition>> GetAllPlaylistChartPositionsPerTrackAsync()
        {
            return GetAllChartPositionsPerTrackAsync(ChartType.WeeklyTop20, "track_chart_playlist");
        }

        public async Task<List<ChartPosition>> GetAllChartPositionsPerTrackAsync(ChartType chartType, string chartName)
        {
            // Only overall charts count, meaning rows with no genre. Each song id is reduced to
            // one ISRC with MAX. When several song ids in one chart share an ISRC, MIN(Position)
            // keeps the best spot among them.
            const string sql = @"SELECT c.Storefront, s.Isrc, c.Date, c.Timestamp, MIN(e.Position) AS Position FROM tblAppleMusicChart AS c
                INNER JOIN tblAppleMusicChartSongEntry AS e ON e.ChartId = c.Id
                INNER JOIN (SELECT Id, MAX(ISRC) AS Isrc FROM tblAppleMusicSong WHERE ISRC IS NOT NULL GROUP BY Id) AS s ON s.Id = e.SongId
                WHERE c.ChartType = @chartType AND c.ChartName = @chartName AND c.GenreId IS NULL
                GROUP BY c.Id, c.Storefront, s.Isrc, c.Date, c.Timestamp";
            var positions = new List<ChartPosition>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@chartType", chartType);
                cmd.Parameters.AddWithValue("@chartName", chartName);
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        positions.Add(new ChartPosition
                        {
                            Storefront = reader.GetString("Storefront"),
                            ISRC = reader.GetString("Isrc"),
                            Date = reader.GetDateTime("Date"),
                            TimeStamp = reader.GetDateTime("Timestamp"),
                            Position = reader.GetInt32("Position")
                        });
                    }
                }
            }

            return positions;
        }

        public Task<List<AppleMusicTrackChartSummary>> BuildTrackChartSummariesAsync(List<ChartPosition> positions, Dictionary<string, AvailableSongChartOverview> currentCharts)
        {
            // Storefronts are filtered with the map's own key comparison, then grouped
            // case-insensitively by storefront and ISRC. So rows for "US" and "us" fall into one
            // group. The map lookup uses the first row's original storefront, which already passed
            // the filter, so the lookup cannot miss.
            return Task.Run(() => positions
                .Where(p => currentCharts.ContainsKey(p.Storefront))
                .GroupBy(p => new { Storefront = p.Storefront.ToLowerInvariant(), Isrc = p.ISRC.ToUpperInvariant() })
                .Select(track => BuildTrackChartSummary(track.Key.Isrc, track.ToList(), currentCharts[track.First().Storefront]))
                .ToList());
        }

        public async Task SaveTrackChartSummariesAsync(IEnumerable<AppleMusicTrackChartSummary> trackChartSummaries)
        {
            await PetaPocoRepository.Instance.ImportBulkFileLoaderAsync(trackChartSummaries, MySqlBulkLoaderConflictOption.Replace);
        }

        private static AppleMusicTrackChartSummary BuildTrackChartSummary(string isrc, List<ChartPosition> positions, AvailableSongChartOverview currentChart)
        {
            // Sorting by date and then timestamp makes entry the earliest snapshot and latest the
            // newest. For rows (d1,5),(d2,3),(d3,3),(d4,8), entry is d1 at 5, the peak is 3 with
            // PeakDate d2 and PeakLatestDate d3, and latest is d4 at 8.
            var byDate = positions.OrderBy(p => p.Date).ThenBy(p => p.TimeStamp).ToList();
            var entry = byDate.First();
            var latest = byDate.Last();
            var peakPosition = positions.Min(p => p.Position);
            var peaks = byDate.Where(p => p.Position == peakPosition).ToList();

            return new AppleMusicTrackChartSummary
            {
                Storefront = currentChart.Storefront,
                Isrc = isrc,
                EntryDate = entry.Date,
                EntryPosition = entry.Position,
                PeakDate = peaks.First().Date,
                PeakPosition = peakPosition,
                PeakLatestDate = peaks.Last().Date,
                LatestDate = latest.Date,
                LatestPosition = latest.Position,
                CurrentPosition = PositionAt(positions, currentChart.LatestDate),
                PreviousPosition = currentChart.PreviousDate.HasValue ? PositionAt(positions, currentChart.PreviousDate.Value) : null,
                LatestUpdateDate = currentChart.LatestDate,
                LatestUpdateTimestamp = currentChart.LatestTimestamp
            };
        }

        private static int? PositionAt(IEnumerable<ChartPosition> positions, DateTime date)
        {
            // Matches on the calendar day only. When several snapshots fall on that day, it
            // returns the lowest position; when none do, Min on the nullable values gives null.
            return positions.Where(p => p.Date == date.Date).Select(p => (int?)p.Position).Min();
        }
    }
}
