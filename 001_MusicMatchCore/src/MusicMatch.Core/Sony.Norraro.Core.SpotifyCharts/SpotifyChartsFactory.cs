/*
 * Reads and writes chart data in MySQL, using two tables: tblSpotifyAvailableCharts records which
 * (market, list type, time window, date) charts exist, and tblSpotifyCharts holds their ranked
 * rows, keyed in part by ISRC. Every query goes through ReadAsync, which opens a read-only
 * connection, lets the caller bind parameters and maps each row with a caller-supplied delegate.
 * AddChartParameters binds the shared @market, @listType and @timeWindow parameters, with enums
 * stored as integers. The only write, SetAvailableChartAsync, opens a read-write connection and
 * upserts an availability row. tblSpotifyCharts names the list-type and window columns
 * RegionalOrViral and DailyOrWeekly, while the availability table uses ListType and TimeWindow, so
 * joins map one to the other.
 */
using MySql.Data.MySqlClient;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.SpotifyCharts.Data;
using Sony.Norraro.Core.SpotifyCharts.Data.Internal;
using Sony.Norraro.Database;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Core.SpotifyCharts
{
    public class SpotifyChartsFactory
    {
        /// <summary>
        /// SQL fragment that expects the charts table aliased as c and the three parameters bound
        /// by AddChartParameters; GetChartAsync and GetSimplePositionAsync splice it into their
        /// WHERE clauses.
        /// </summary>
        private const string ChartMatch = "c.Market = @market AND c.RegionalOrViral = @listType AND c.DailyOrWeekly = @timeWindow";

        public async Task<List<AvailableChartOverview>> GetAvailableChartsOverviewAsync()
        {
            // Derived table l finds the newest Date for each (Market, ListType, TimeWindow), and
            // the join back to a fetches that row's Timestamp, giving one row per combination
            // unless several rows share the same newest date.
            const string sql =
                "SELECT a.Market, a.ListType, a.TimeWindow, a.Date, a.Timestamp FROM tblSpotifyAvailableCharts AS a" +
                " INNER JOIN (SELECT Market, ListType, TimeWindow, MAX(Date) AS Date FROM tblSpotifyAvailableCharts GROUP BY Market, ListType, TimeWindow) AS l" +
                " ON l.Market = a.Market AND l.ListType = a.ListType AND l.TimeWindow = a.TimeWindow AND l.Date = a.Date";

            // Passing null for the parameter binder is allowed, because ReadAsync invokes it with
            // ?. and binds nothing.
            return await ReadAsync(sql, null, reader => new AvailableChartOverview
            {
                Market = reader.GetString("Market"),
                ListType = (SpotifyChartsListType)reader.GetInt32("ListType"),
                TimeWindow = (SpotifyChartsTimeWindow)reader.GetInt32("TimeWindow"),
                LatestDate = reader.GetDateTime("Date"),
                LatestTimestamp = reader.GetDateTime("Timestamp")
            });
        }

        public async Task<Dictionary<string, List<AvailableChart>>> GetAvailableChartsAsync()
        {
            // Ordering by Market, then Date descending, is what makes each market's list come out
            // newest first after grouping.
            const string sql = "SELECT Market, ListType, TimeWindow, Date, Timestamp FROM tblSpotifyAvailableCharts ORDER BY Market, Date DESC";

            var charts = await ReadAsync(sql, null, reader => new
            {
                Market = reader.GetString("Market"),
                Chart = new AvailableChart
                {
                    ListType = (SpotifyChartsListType)reader.GetInt32("ListType"),
                    TimeWindow = (SpotifyChartsTimeWindow)reader.GetInt32("TimeWindow"),
                    Date = reader.GetDateTime("Date"),
                    AddedTimestamp = reader.GetDateTime("Timestamp")
                }
            });

            // GroupBy keeps source order inside each group, so the per-market lists stay newest
            // first; markets with no rows are simply absent, and an empty table gives an empty
            // dictionary.
            return charts.GroupBy(c => c.Market).ToDictionary(g => g.Key, g => g.Select(c => c.Chart).ToList());
        }

        public async Task<List<DateTime>> GetChartDatesAsync(string market, SpotifyChartsListType listType, SpotifyChartsTimeWindow timeWindow)
        {
            // Returns the dates newest first; a combination that was never recorded yields an
            // empty list, not an error.
            const string sql = "SELECT Date FROM tblSpotifyAvailableCharts WHERE Market = @market AND ListType = @listType AND TimeWindow = @timeWindow ORDER BY Date DESC";

            return await ReadAsync(sql, cmd => AddChartParameters(cmd, market, listType, timeWindow), reader => reader.GetDateTime("Date"));
        }

        public async Task SetAvailableChartAsync(string market, DateTime date, SpotifyChartsListType listType, SpotifyChartsTimeWindow timeWindow, int version)
        {
            // On a duplicate key the existing row keeps its key columns, and only Version and
            // Timestamp are overwritten with the new values.
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            using (var cmd = new MySqlCommand(
                "INSERT INTO tblSpotifyAvailableCharts (Market, Date, ListType, TimeWindow, Version, Timestamp) VALUES (@market, @date, @listType, @timeWindow, @version, @timestamp) " +
                "ON DUPLICATE KEY UPDATE Version = VALUES(Version), Timestamp = VALUES(Timestamp)", conn))
            {
                AddChartParameters(cmd, market, listType, timeWindow);
                // Only the calendar day is stored: a call with 14:30 on some day writes midnight
                // of that day, which matches the date.Date lookups in GetChartAsync.
                cmd.Parameters.AddWithValue("@date", date.Date);
                cmd.Parameters.AddWithValue("@version", version);
                // The timestamp is taken in UTC at the moment of the call, so re-registering a
                // chart refreshes it.
                cmd.Parameters.AddWithValue("@timestamp", DateTime.UtcNow);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        public async Task<SpotifyChart> GetChartAsync(string market, SpotifyChartsListType listType, SpotifyChartsTimeWindow timeWindow, DateTime date)
        {
            // Rows come back sorted by chart position, so ChartPositions is in rank order.
            const string sql = "SELECT c.Position, c.Link, c.Songname, c.Artistname, c.Streams, c.Isrc FROM tblSpotifyCharts AS c WHERE " + ChartMatch + " AND c.Date = @date ORDER BY c.Position";

            var positions = await ReadAsync(sql, cmd =>
            {
                AddChartParameters(cmd, market, listType, timeWindow);
                // Time of day is stripped so the parameter matches the day-only value written by
                // SetAvailableChartAsync.
                cmd.Parameters.AddWithValue("@date", date.Date);
            }, reader => new ChartPosition
            {
                Position = reader.GetInt32("Position"),
                TrackLink = SpotifyLink.FromTrackId(reader.GetString("Link")),
                TrackName = reader.GetString("Songname"),
                ArtistName = reader.GetString("Artistname"),
                NumberOfStreams = reader.GetIntOrFallback("Streams"),
                ISRC = reader.GetString("Isrc")
            });

            // A chart with no rows still returns a SpotifyChart, with an empty ChartPositions
            // list.
            return new SpotifyChart { Market = market, ChartType = listType, TimeWindow = timeWindow, ChartDate = date.Date, ChartPositions = positions };
        }

        public async Task<List<TrackPosition>> GetAllTrackPositionsAsync(string isrc)
        {
            // Returns every appearance of one track on any chart, oldest date first and then by
            // market; no filter on market or list type is applied.
            const string sql = "SELECT Market, RegionalOrViral, DailyOrWeekly, Date, Position, Link, Songname, Artistname, Streams FROM tblSpotifyCharts WHERE Isrc = @isrc ORDER BY Date, Market";

            return await ReadAsync(sql, cmd => cmd.Parameters.AddWithValue("@isrc", isrc), reader => new TrackPosition
            {
                Market = reader.GetString("Market"),
                ListType = (SpotifyChartsListType)reader.GetInt32("RegionalOrViral"),
                TimeWindow = (SpotifyChartsTimeWindow)reader.GetInt32("DailyOrWeekly"),
                Date = reader.GetDateTime("Date"),
                Position = reader.GetInt32("Position"),
                TrackUrl = reader.GetString("Link"),
                TrackName = reader.GetString("Songname"),
                ArtistName = reader.GetString("Artistname"),
                NumberOfStreams = reader.GetIntOrFallback("Streams")
            });
        }

        internal async Task<List<TrackSummaryCurrentAndPreviousPosition>> GetCurrentAndPreviousPositionAsync(string isrc)
        {
            // Subquery m takes each chart's newest available date; the LEFT JOIN to p with p.Date
            // < m.CurrentDate plus MAX gives the date just before it, or NULL if only one date
            // exists. c1 and c2 then look up the track on those two dates, MIN picks the best
            // position if several rows match, and the WHERE drops charts where the track is on
            // neither. Example: dates D1 < D2 < D3 and the track at 5 only on D2 give CurrentDate
            // D3, CurrentPosition NULL, PreviousDate D2, PreviousPosition 5.
            const string sql =
                "SELECT a.Market, a.ListType, a.TimeWindow, a.CurrentDate, MIN(c1.Position) AS CurrentPosition, a.PreviousDate, MIN(c2.Position) AS PreviousPosition FROM (" +
                " SELECT m.Market, m.ListType, m.TimeWindow, m.CurrentDate, MAX(p.Date) AS PreviousDate" +
                " FROM (SELECT Market, ListType, TimeWindow, MAX(Date) AS CurrentDate FROM tblSpotifyAvailableCharts GROUP BY Market, ListType, TimeWindow) AS m" +
                " LEFT JOIN tblSpotifyAvailableCharts AS p ON p.Market = m.Market AND p.ListType = m.ListType AND p.TimeWindow = m.TimeWindow AND p.Date < m.CurrentDate" +
                " GROUP BY m.Market, m.ListType, m.TimeWindow, m.CurrentDate) AS a" +
                " LEFT JOIN tblSpotifyCharts AS c1 ON c1.Market = a.Market AND c1.RegionalOrViral = a.ListType AND c1.DailyOrWeekly = a.TimeWindow AND c1.Date = a.CurrentDate AND c1.Isrc = @isrc" +
                " LEFT JOIN tblSpotifyCharts AS c2 ON c2.Market = a.Market AND c2.RegionalOrViral = a.ListType AND c2.DailyOrWeekly = a.TimeWindow AND c2.Date = a.PreviousDate AND c2.Isrc = @isrc" +
                " WHERE c1.Position IS NOT NULL OR c2.Position IS NOT NULL" +
                " GROUP BY a.Market, a.ListType, a.TimeWindow, a.CurrentDate, a.PreviousDate";

            // PreviousDate and both positions can be NULL in this query, which is why those
            // columns go through the OrDefault reader helpers.
            return await ReadAsync(sql, cmd => cmd.Parameters.AddWithValue("@isrc", isrc), reader => new TrackSummaryCurrentAndPreviousPosition
            {
                Market = reader.GetString("Market"),
                ListType = (SpotifyChartsListType)reader.GetInt32("ListType"),
                TimeWindow = (SpotifyChartsTimeWindow)reader.GetInt32("TimeWindow"),
                CurrentDate = reader.GetDateTimeOrDefault("CurrentDate"),
                CurrentPosition = reader.GetIntOrDefault("CurrentPosition"),
                PreviousDate = reader.GetDateTimeOrDefault("PreviousDate"),
                PreviousPosition = reader.GetIntOrDefault("PreviousPosition")
            });
        }

        internal async Task<List<TrackSummaryLatestAndEntryPosition>> GetEntryAndLatestPositionAsync(string isrc)
        {
            // Subquery e takes, for each chart the track appears on, its first and last dates; c1
            // and c2 fetch the positions on those dates, with MIN resolving duplicate rows.
            // Example: positions 40 on D1, 12 on D2 and 20 on D3 give MinDatePosition 40 and
            // MaxDatePosition 20.
            const string sql =
                "SELECT e.Market, e.RegionalOrViral, e.DailyOrWeekly, e.MinDate, MIN(c1.Position) AS MinDatePosition, e.MaxDate, MIN(c2.Position) AS MaxDatePosition FROM (" +
                " SELECT Market, RegionalOrViral, DailyOrWeekly, MIN(Date) AS MinDate, MAX(Date) AS MaxDate FROM tblSpotifyCharts WHERE Isrc = @isrc" +
                " GROUP BY Market, RegionalOrViral, DailyOrWeekly) AS e" +
                " INNER JOIN tblSpotifyCharts AS c1 ON c1.Market = e.Market AND c1.RegionalOrViral = e.RegionalOrViral AND c1.DailyOrWeekly = e.DailyOrWeekly AND c1.Date = e.MinDate AND c1.Isrc = @isrc" +
                " INNER JOIN tblSpotifyCharts AS c2 ON c2.Market = e.Market AND c2.RegionalOrViral = e.RegionalOrViral AND c2.DailyOrWeekly = e.DailyOrWeekly AND c2.Date = e.MaxDate AND c2.Isrc = @isrc" +
                " GROUP BY e.Market, e.RegionalOrViral, e.DailyOrWeekly, e.MinDate, e.MaxDate";

            // Both dates come from rows carrying this ISRC, so the inner joins always match and
            // plain GetInt32 and GetDateTime are used.
            return await ReadAsync(sql, cmd => cmd.Parameters.AddWithValue("@isrc", isrc), reader => new TrackSummaryLatestAndEntryPosition
            {
                Market = reader.GetString("Market"),
                ListType = (SpotifyChartsListType)reader.GetInt32("RegionalOrViral"),
                TimeWindow = (SpotifyChartsTimeWindow)reader.GetInt32("DailyOrWeekly"),
                EarliestDate = reader.GetDateTime("MinDate"),
                EarliestPosition = reader.GetInt32("MinDatePosition"),
                LatestDate = reader.GetDateTime("MaxDate"),
                LatestPosition = reader.GetInt32("MaxDatePosition")
            });
        }

        internal async Task<List<TrackSummaryPeakPosition>> GetPeakPositionsAsync(string isrc)
        {
            // The peak is the smallest position number per chart; joining back on that position
            // finds every date it was held, and MIN and MAX give the first and last. Example:
            // positions 9, 3, 7, 3 on D1 to D4 give PeakPosition 3, EarliestPeakDate D2 and
            // LatestPeakDate D4.
            const string sql =
                "SELECT p.Market, p.RegionalOrViral, p.DailyOrWeekly, p.PeakPosition, MAX(c.Date) AS LatestPeakDate, MIN(c.Date) AS EarliestPeakDate FROM (" +
                " SELECT Market, RegionalOrViral, DailyOrWeekly, MIN(Position) AS PeakPosition FROM tblSpotifyCharts WHERE Isrc = @isrc" +
                " GROUP BY Market, RegionalOrViral, DailyOrWeekly) AS p" +
                " INNER JOIN tblSpotifyCharts AS c ON c.Market = p.Market AND c.RegionalOrViral = p.RegionalOrViral AND c.DailyOrWeekly = p.DailyOrWeekly AND c.Position = p.PeakPosition AND c.Isrc = @isrc" +
                " GROUP BY p.Market, p.RegionalOrViral, p.DailyOrWeekly, p.PeakPosition";

            return await ReadAsync(sql, cmd => cmd.Parameters.AddWithValue("@isrc", isrc), reader => new TrackSummaryPeakPosition
            {
                Market = reader.GetString("Market"),
                ListType = (SpotifyChartsListType)reader.GetInt32("RegionalOrViral"),
                TimeWindow = (SpotifyChartsTimeWindow)reader.GetInt32("DailyOrWeekly"),
                PeakPosition = reader.GetInt32("PeakPosition"),
                LatestPeakDate = reader.GetDateTime("LatestPeakDate"),
                EarliestPeakDate = reader.GetDateTime("EarliestPeakDate")
            });
        }

        public Task<SimplePosition> GetEarliestTrackPositionAsync(string market, string isrc, SpotifyChartsListType listType, SpotifyChartsTimeWindow timeWindow)
        {
            // The condition only changes the ordering; LIMIT 1 in GetSimplePositionAsync keeps the
            // oldest row for this chart and track.
            return GetSimplePositionAsync(market, isrc, listType, timeWindow, "ORDER BY c.Date ASC");
        }

        public Task<SimplePosition> GetLatestTrackPositionAsync(string market, string isrc, SpotifyChartsListType listType, SpotifyChartsTimeWindow timeWindow)
        {
            return GetSimplePositionAsync(market, isrc, listType, timeWindow, "ORDER BY c.Date DESC");
        }

        public Task<SimplePosition> GetEarliestPeakPositionAsync(string market, string isrc, SpotifyChartsListType listType, SpotifyChartsTimeWindow timeWindow)
        {
            // Best position first, and among equal positions the earliest date, so this is the
            // first day the peak was reached.
            return GetSimplePositionAsync(market, isrc, listType, timeWindow, "ORDER BY c.Position ASC, c.Date ASC");
        }

        public Task<SimplePosition> GetLatestPeakPositionAsync(string market, string isrc, SpotifyChartsListType listType, SpotifyChartsTimeWindow timeWindow)
        {
            // Same peak ordering, but ties go to the newest date, so this is the last day the peak
            // was held.
            return GetSimplePositionAsync(market, isrc, listType, timeWindow, "ORDER BY c.Position ASC, c.Date DESC");
        }

        public Task<SimplePosition> GetCurrentTrackPosition(string market, string isrc, SpotifyChartsListType listType, SpotifyChartsTimeWindow timeWindow)
        {
            // Restricts rows to the newest date registered for this chart, reusing the @market,
            // @listType and @timeWindow parameters that AddChartParameters binds; if the track is
            // not on that chart, no row matches.
            return GetSimplePositionAsync(market, isrc, listType, timeWindow,
                "AND c.Date = (SELECT MAX(Date) FROM tblSpotifyAvailableCharts WHERE Market = @market AND ListType = @listType AND TimeWindow = @timeWindow) ORDER BY c.Position");
        }

        private async Task<SimplePosition> GetSimplePositionAsync(string market, string isrc, SpotifyChartsListType listType, SpotifyChartsTimeWindow timeWindow, string condition)
        {
            // The condition is appended verbatim after the ISRC filter and before LIMIT 1, so it
            // must start with AND or ORDER BY.
            var sql = "SELECT c.Position, c.Date FROM tblSpotifyCharts AS c WHERE " + ChartMatch + " AND c.Isrc = @isrc " + condition + " LIMIT 1";

            var positions = await ReadAsync(sql, cmd =>
            {
                AddChartParameters(cmd, market, listType, timeWindow);
                cmd.Parameters.AddWithValue("@isrc", isrc);
            }, reader => new SimplePosition { Position = reader.GetInt32("Position"), Date = reader.GetDateTime("Date") });

            // At most one row is read; when nothing matched, FirstOrDefault returns the type's
            // default value.
            return positions.FirstOrDefault();
        }

        private static void AddChartParameters(MySqlCommand cmd, string market, SpotifyChartsListType listType, SpotifyChartsTimeWindow timeWindow)
        {
            cmd.Parameters.AddWithValue("@market", market);
            // The enum values are cast to int so they compare against the integer columns.
            cmd.Parameters.AddWithValue("@listType", (int)listType);
            cmd.Parameters.AddWithValue("@timeWindow", (int)timeWindow);
        }

        private static async Task<List<T>> ReadAsync<T>(string sql, Action<MySqlCommand> addParameters, Func<DbDataReader, T> read)
        {
            var items = new List<T>();
            // Each call opens its own read-only connection, and the connection, command and reader
            // are all disposed before returning.
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            using (var cmd = new MySqlCommand(sql, conn))
            {
                // The null check allows queries without parameters.
                addParameters?.Invoke(cmd);
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Every row is mapped and buffered into the list, so callers get a fully
                        // materialized result after the connection is closed.
                        items.Add(read(reader));
                    }
                }
            }

            return items;
        }
    }
}
