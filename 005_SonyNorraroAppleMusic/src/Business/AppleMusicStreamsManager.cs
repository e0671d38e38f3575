/*
 * Reads Apple Music stream data from MySQL through PetaPoco, raw MySqlCommand and Dapper, and
 * builds per-container stream summaries. The main calculation loads up to 56 days of container
 * streams ending at a given latest date. It makes one "global" summary per container plus one per
 * country, and returns them all in a single flat list. Other methods read precomputed rows from
 * tblAppleMusicContainerStreamSummary, either global ones or grouped by country code. Every read
 * uses a read-only connection or repository instance, and the class keeps no state of its own.
 */
using System;
using System.Threading.Tasks;
using PetaPoco.Business;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using Sony.Norraro.Database;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.AppleMusic.Data.Streams;
using Sony.Norraro.AppleMusic.Data.Internal;
using Sony.Norraro.AppleMusic.Streams;
using Dapper;
using System.Text;
using Sony.Norraro.Utility;
using MoreLinq;

namespace Sony.Norraro.AppleMusic
{
    public class AppleMusicStreamsManager
    {
        /// <summary>
        /// Returns every row of the mapped table, with no filter or paging.
        /// </summary>
        public List<AppleMusicPlaylistStreams> GetPlaylistStreams()
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicPlaylistStreams>();
        }

        public List<AppleMusicStreamSummary> GetStorefrontStreams(DateTime startDate, DateTime endDate)
        {
            // BETWEEN is inclusive, so rows dated on startDate and on endDate are both returned.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicStreamSummary>("WHERE date BETWEEN @0 AND @1", startDate, endDate);
        }

        public async Task<List<AppleMusicMarketPlaylistCategoryStreamSummary>> GetMarketPlaylistStreamsAsync(DateTime startDate, DateTime endDate)
        {
            List<AppleMusicMarketPlaylistCategoryStreamSummary> summaries = new List<AppleMusicMarketPlaylistCategoryStreamSummary>();
            // Per date, storefront and curator category, this totals all streams and users. Only
            // rows whose storefront matches the country code of the BuzzUser linked to the
            // playlist's curator count as local. That user is matched by comparing its username
            // with the curator id cast to text. When no user matches, the category is null and the
            // IF comparison against a null country code is not true. Those streams then count
            // toward the totals but add 0 to the local figures.
            string sql =
                "SELECT s.date, s.storefront, b.CategoryId, SUM(s.totalStreams) as totalStreams, SUM(IF(s.storefront = b.countryCode, s.totalStreams, 0)) as localStreams, SUM(UniqueUsers) as totalUsers, SUM(IF(s.storefront = b.countryCode, s.UniqueUsers, 0)) as localUsers " +
                "FROM tblAppleMusicPlaylistStream AS s " +
                "INNER JOIN tblAppleMusicPlaylist AS p ON s.playlistId = p.id " +
                "LEFT JOIN tblAppleMusicCurator AS c ON p.curatorId = c.id " +
                "LEFT JOIN BuzzUser AS b ON b.username = CAST(c.id as char(500)) AND b.MusicServiceId = @musicServiceId " +
                "WHERE s.date BETWEEN @startDate AND @endDate " +
                "GROUP BY s.date, s.storefront, b.CategoryID";

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                MySqlCommand cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@startDate", startDate);
                cmd.Parameters.AddWithValue("@endDate", endDate);
                // Limits the BuzzUser join to one fixed music service id.
                cmd.Parameters.AddWithValue("@musicServiceId", 6);

                // Each result row becomes one summary; a range with no rows yields an empty list.
                var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    AppleMusicMarketPlaylistCategoryStreamSummary summary = new AppleMusicMarketPlaylistCategoryStreamSummary()
                    {
                        Storefront = reader.GetString("storefront"),
                        Date = reader.GetDateTime("date"),
                        BuzzCategoryId = reader.GetIntOrDefault("categoryId"),
                        TotalStreams = reader.GetLong("totalStreams"),
                        LocalStreams = reader.GetLong("localStreams"),
                        TotalUniqueUsers = reader.GetLong("totalUsers"),
                        LocalUniqueUsers = reader.GetLong("localUsers")
                    };

                    summaries.Add(summary);
                }
            }

            return summaries;
        }

        public async Task<DateTime> GetLatestDayWithAggregatedStreamsDataAsync(AppleS3FileType fileType)
        {
            // Today is the fallback when no date is recorded for the file type.
            DateTime latestDate = DateTime.Today;
            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                MySqlCommand cmd = new MySqlCommand("SELECT Max(Date) FROM tblAppleMusicAnalyticsDate WHERE FileType = @fileType", conn);
                cmd.Parameters.AddWithValue("@fileType", (int)fileType);
                // MAX over no matching rows gives SQL NULL, which arrives as DBNull; the as cast
                // turns that into null, so the fallback stays.
                DateTime? result = await cmd.ExecuteScalarAsync() as DateTime?;
                if (result != null)
                {
                    latestDate = result.Value;
                }
            }

            return latestDate;
        }

        public async Task<List<AppleMusicContainerStreamSummary>> CalculateAppleMusicContainerStreamsSummariesAsync(IEnumerable<string> containerIds, DateTime latestDate)
        {
            List<AppleMusicContainerStreamSummary> summaryDetails = new List<AppleMusicContainerStreamSummary>();

            // The filter is strictly after latestDate minus 56 days, so for a latest date on day
            // 100 it keeps days 45 to 100, exactly 56 days. Rows for all requested containers come
            // back in one query and are grouped by container in memory. A container with no rows
            // in that window gets no summary at all.
            var streamsByContainerId = PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicContainerStream>("WHERE Date > @daysAgo56 AND ContainerId IN (@containerIds)", new
            {
                daysAgo56 = latestDate.Date.AddDays(-56),
                containerIds = containerIds
            }).GroupBy(s => s.ContainerId);

            foreach (var container in streamsByContainerId)
            {
                // The global summary uses every row of the container, whatever its country,
                // including rows with a blank country code.
                AppleMusicContainerStreamSummary globalSummary = BuildAppleMusicContainerStreamSummary(container.Key, "global", container.ToList(), latestDate);
                SetGlobalStreamDays(globalSummary, container.ToList(), latestDate);

                summaryDetails.Add(globalSummary);

                // Rows with a blank country code feed only the global summary. Each country
                // summary copies the global stream-day counts rather than counting its own days,
                // so a country streamed on 3 of the last 7 days still reports the global figure.
                var localSummaries = container.Where(c => !String.IsNullOrWhiteSpace(c.CountryCode)).GroupBy(c => c.CountryCode).Select(streamCountry =>
                {
                    return BuildLocalAppleContainerStreamSummary(container.Key, streamCountry.Key, streamCountry.ToList(), latestDate,
                        globalSummary.StreamDays56Days, globalSummary.StreamDays28Days, globalSummary.StreamDays14Days, globalSummary.StreamDays7Days);
                });

                // AddRange enumerates the lazy Select at once, while globalSummary still refers to
                // this container's summary.
                summaryDetails.AddRange(localSummaries);
            }

            // now we need to set StreamsLatest on all the global ones
            foreach (var summary in summaryDetails.Where(x => x.CountryCode == "global"))
            {
                string containerId = summary.ContainerId;
                // The builder set the global StreamsLatest from a single row of the latest date,
                // so it is replaced here by the sum of each country's latest-day streams. If a
                // container's latest rows are 40 streams in one country and 60 in another, the
                // global value becomes 100. A container with only blank-country rows ends at 0.
                summary.StreamsLatest = summaryDetails.Where(x => x.CountryCode != "global" && x.ContainerId == containerId).Sum(c => c.StreamsLatest);
            }

            return summaryDetails;
        }

        /// <summary>
        /// Sets the global stream days
        /// </summary>
        /// <param name="streamSummary">The global Apple Music container stream summary to set the days on</param>
        private void SetGlobalStreamDays(AppleMusicContainerStreamSummary streamSummary, List<AppleMusicContainerStream> containerStreams, DateTime latestDate)
        {
            // Get stream days for each time period (7, 14, 28, 56 days)

            streamSummary.StreamDays7Days = containerStreams.Where(c => c.Date > latestDate.Date.AddDays(-7)).DistinctBy(s => s.Date).Count();
            // Days are counted by distinct Date, so several country rows on one day count once.
            // The window matches the stream sums: for a latest date on day 100, the 14-day count
            // covers days 87 to 100.
            streamSummary.StreamDays14Days = containerStreams.Where(c => c.Date > latestDate.Date.AddDays(-14)).DistinctBy(s => s.Date).Count();
            streamSummary.StreamDays28Days = containerStreams.Where(c => c.Date > latestDate.Date.AddDays(-28)).DistinctBy(s => s.Date).Count();
            // There is no date filter here because the caller's query already limits the rows to
            // the 56-day window.
            streamSummary.StreamDays56Days = containerStreams.DistinctBy(s => s.Date).Count();
        }

        /// <summary>
        /// Takes a list of Apple Music container streams.  Builds an AppleMusicContainerStreamSummary out of them.
        /// </summary>
        /// <param name="containerStreams">List of all AppleMusicContainerStreams for a given container</param>
        /// <returns>An AppleMusicContainerStreamSummary</returns>
        private AppleMusicContainerStreamSummary BuildLocalAppleContainerStreamSummary(string containerId, string countryCode, List<AppleMusicContainerStream> containerStreams, DateTime latestDate, int days56, int days28, int days14, int days7)
        {
            // Stream totals come from this country's rows only, and the stream-day fields are then
            // overwritten with the global counts passed in.
            AppleMusicContainerStreamSummary streamSummary = BuildAppleMusicContainerStreamSummary(containerId, countryCode, containerStreams, latestDate);

            streamSummary.StreamDays56Days = days56;
            streamSummary.StreamDays28Days = days28;
            streamSummary.StreamDays14Days = days14;
            streamSummary.StreamDays7Days = days7;

            return streamSummary;
        }

        /// <summary>
        /// MoreLinq's MaxBy returns every row sharing the latest Date, and StreamsLatest takes the
        /// Streams of the first of them. Windowed sums keep rows dated after latestDate minus n
        /// days, so with latestDate on day 100 the 7-day sum covers days 94 to 100.
        /// containerStreams must be non-empty for First to succeed, which the grouping callers
        /// guarantee.
        /// </summary>
        private AppleMusicContainerStreamSummary BuildAppleMusicContainerStreamSummary(string containerId, string countryCode, List<AppleMusicContainerStream> containerStreams, DateTime latestDate)
        {
            AppleMusicContainerStreamSummary summary = new AppleMusicContainerStreamSummary()
            {
                ContainerId = containerId,
                CountryCode = countryCode,
                LatestDate = latestDate,
                StreamsLatest = containerStreams.MaxBy(c => c.Date).First().Streams,
                Streams7Days = containerStreams.Where(c => c.Date > latestDate.Date.AddDays(-7)).Sum(s => s.Streams),
                Streams14Days = containerStreams.Where(c => c.Date > latestDate.Date.AddDays(-14)).Sum(s => s.Streams),
                Streams28Days = containerStreams.Where(c => c.Date > latestDate.Date.AddDays(-28)).Sum(s => s.Streams),
                Streams56Days = containerStreams.Sum(s => s.Streams)
            };

            return summary;
        }

        public List<AppleMusicContainerStreamSummary> GetAppleMusicContainerStreamsSummaries(IEnumerable<string> containerIds, string countryCode)
        {
            var containerIdList = containerIds.ToList();
            // Returns early so that no query is built with an empty IN list.
            if (!containerIdList.Any())
            {
                return new List<AppleMusicContainerStreamSummary>();
            }

            return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicContainerStreamSummary>("WHERE ContainerId IN (@ContainerIds) AND CountryCode = @CountryCode", new
            {
                ContainerIds = containerIdList,
                CountryCode = countryCode
            });
        }

        public async Task<IEnumerable<AppleMusicContainerStreamSummary>> GetAppleMusicContainerStreamsSummariesGlobalAsync(IEnumerable<string> containerIds)
        {
            // An empty container list returns at once, without opening a connection.
            if (!containerIds.Any())
            {
                return Enumerable.Empty<AppleMusicContainerStreamSummary>();
            }

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                StringBuilder containerStreamsQuery = new StringBuilder();
                //Global query
                containerStreamsQuery.Append("SELECT ContainerId, CountryCode, Streams7Days, Streams14Days, Streams28Days, Streams56Days, StreamsLatest, StreamDays7Days, StreamDays14Days, StreamDays28Days, StreamDays56Days FROM tblAppleMusicContainerStreamSummary ");
                // Dapper expands @containerIds into one parameter per element, which is why no
                // parentheses surround it.
                containerStreamsQuery.Append("WHERE CountryCode = ('global') AND ContainerId IN @containerIds ORDER BY CountryCode, ContainerId;");

                string query = containerStreamsQuery.ToString();
                // Dapper's QueryAsync buffers all rows before returning, so the result is complete
                // before the connection is disposed.
                return await conn.QueryAsync<AppleMusicContainerStreamSummary>(query, new { containerIds }, null, default(int?), CommandType.Text);
            }
        }

        public async Task<IDictionary<string, AppleMusicContainerStreamSummary[]>> GetContainerStreamSummariesByCountryCodeAsync(IEnumerable<string> containerCountryCodes, IEnumerable<string> containerIds)
        {
            if (!containerIds.Any())
            {
                // An empty container list returns an empty dictionary without opening a
                // connection.
                return new Dictionary<string, AppleMusicContainerStreamSummary[]>();
            }

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {

                StringBuilder containerStreamsQuery = new StringBuilder();
                //Country code query
                containerStreamsQuery.Append("SELECT ContainerId, CountryCode, Streams7Days, Streams14Days, Streams28Days, Streams56Days, StreamsLatest, StreamDays7Days, StreamDays14Days, StreamDays28Days, StreamDays56Days FROM tblAppleMusicContainerStreamSummary ");
                containerStreamsQuery.Append("WHERE CountryCode IN @countryCodes AND ContainerId IN @containerIds ORDER BY CountryCode, ContainerId;");

                string query = containerStreamsQuery.ToString();
                // Each key is a country code that appears in the results, so requested countries
                // with no rows have no key. Each array keeps the ORDER BY sequence, sorted by
                // ContainerId.
                return (await conn.QueryAsync<AppleMusicContainerStreamSummary>(query, new { countryCodes = containerCountryCodes, containerIds }, null, default(int?), CommandType.Text))
                    .GroupBy(s => s.CountryCode).ToDictionary(s => s.Key, s => s.ToArray());
            }
        }
    }
}
