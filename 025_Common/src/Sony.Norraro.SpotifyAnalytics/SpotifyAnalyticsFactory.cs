/*
 * Reads Spotify analytics stream summaries for playlists, markets and accounts from a read-only
 * MySQL database. Most methods pass only a WHERE clause to the shared PetaPoco read-only
 * repository, which builds the SELECT from the mapped summary type and returns every matching row
 * as a list. Parameters are bound by name from an anonymous object or by position. One method
 * instead opens its own read-only connection and computes per-market totals for 56, 28, 14 and 7
 * day windows ending at a given date. The class keeps no state, so its methods can be called in
 * any order.
 */
using MySql.Data.MySqlClient;
using PetaPoco;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Sony.Norraro.Database;

using PetaPocoRepository = PetaPoco.Business.PetaPocoRepository;

namespace Sony.Norraro.SpotifyAnalytics
{
    public class SpotifyAnalyticsFactory
    {
        /// <summary>
        /// Matches rows stored under either the legacy playlist URI or the plain playlist id, with
        /// both date bounds inclusive. A null accountId makes the account test true for every row,
        /// so all accounts are returned.
        /// </summary>
        public async Task<List<PlaylistStreamDataSummary>> GetPlaylistStreamDataAsync(string playlistId, string legacyPlaylistUri, int? accountId, DateTime startDate, DateTime endDate)
        {
            // The anonymous object's property names supply the @playlistUri, @playlistId,
            // @startDate, @endDate and @accountId values, so renaming a property breaks that
            // binding.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<PlaylistStreamDataSummary>(
                "WHERE (PlaylistUri=@playlistUri OR PlaylistUri = @playlistId) AND Date >= @startDate AND Date <= @endDate AND (@accountId IS NULL OR accountId=@accountId)",
                new
                {
                    playlistUri = legacyPlaylistUri,
                    playlistId,
                    startDate,
                    endDate,
                    accountId
                });
        }

        public async Task<List<PlaylistStreamsSummary>> GetPlaylistsStreamSummaryAsync(List<string> playlistIds)
        {
            // PetaPoco expands the list bound to @playlistIds into one placeholder per element,
            // giving a normal SQL IN list.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<PlaylistStreamsSummary>(
                "WHERE PlaylistId IN (@playlistIds)",
                new
                {
                    playlistIds
                });
        }

        public async Task<List<MarketPlaylistCategoryStreamSummary>> GetMarketStreamDataAsync(DateTime date, int buzzCategoryId)
        {
            // Positional binding: @0 is the date and @1 the category, so the day must match
            // exactly.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<MarketPlaylistCategoryStreamSummary>("WHERE Date = @0 AND buzzCategoryId=@1 ",
                date, buzzCategoryId);
        }
        
        public async Task<List<MarketPlaylistCategoryStreamSummary>> GetMarketStreamDataAsync(int spotifyAnalyticsAccountId, string market, DateTime startDate, 
            DateTime endDate, int buzzCategoryId)
        {
            // The placeholders are numbered by argument position, not by order in the text: @4 is
            // the account id, passed last. A null market makes the market test true, so every
            // market is returned.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<MarketPlaylistCategoryStreamSummary>("WHERE accountId = @4 AND (@0 IS NULL OR Market = @0) AND BuzzCategoryId = @1 AND Date >= @2 && Date <= @3",
                market, buzzCategoryId, startDate, endDate, spotifyAnalyticsAccountId);
        }

        public async Task<List<MarketPlaylistCategoryStreamSummary>> GetMarketStreamDataAsync( string market, DateTime startDate, 
            DateTime endDate, int buzzCategoryId)
        {
            // Same filter as the account overload but without any account condition, so rows from
            // all accounts are returned.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<MarketPlaylistCategoryStreamSummary>("WHERE (@0 IS NULL OR Market = @0) AND BuzzCategoryId = @1 AND Date >= @2 && Date <= @3",
                market, buzzCategoryId, startDate, endDate);
        }
        
        public List<StreamDataSummary> GetStreamSummary(int accountId, DateTime startDate, DateTime endDate)
        {
            // Both date bounds are inclusive; @0 is the account, @1 and @2 the range.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<StreamDataSummary>(new Sql("WHERE AccountId=@0 AND Date >= @1 && Date <= @2", accountId, startDate, endDate));
        }

        public List<StreamDataSummary> GetStreamSummary(DateTime startDate, DateTime endDate)
        {
            // Returns rows for every account within the inclusive date range.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<StreamDataSummary>(new Sql("WHERE Date >= @0 && Date <= @1", startDate,endDate));
        }
        
        /// <summary>
        /// Returns one summary per market that has rows in the 56 days before latestDate.
        /// TotalStreamDays is always set to 0 here.
        /// </summary>
        public async Task<List<PlaylistStreamsSummary>> CalculatePlaylistStreamSummaryAsync(int spotifyAnalyticsAccountId, string playlistId, string playlistUri, DateTime latestDate)
        {
            List<PlaylistStreamsSummary> playlistSummaries = new List<PlaylistStreamsSummary>();
            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // The inner query groups rows by market and sums streams, users and row counts for
                // each window, using conditional sums over a single scan. The join then fetches,
                // for each market, the row on that market's own latest date to supply the
                // latestStreams and latestUsers figures.
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT a.*, latest.TotalStreams as latestStreams, latest.UniqueUsers as latestUsers " +
                    "FROM ( " +
                    "  SELECT total.Market,  " +
                    "  MAX(total.Date) AS LatestDate, " +
                    
                    "  SUM(IF(total.Date > @daysAgo56, total.TotalStreams, 0)) as streams56Days,  " +
                    "  SUM(IF(total.Date > @daysAgo56, total.UniqueUsers, 0)) as users56Days,  " +

                    "  SUM(IF(total.Date > @daysAgo28, total.TotalStreams, 0)) AS streams28Days, " +
                    "  SUM(IF(total.Date > @daysAgo28, total.UniqueUsers, 0)) AS users28Days, " +
                    
                    "  SUM(IF(total.Date > @daysAgo14, total.TotalStreams, 0)) AS streams14Days, " +
                    
                    "  SUM(IF(total.Date > @daysAgo14, total.UniqueUsers, 0)) AS users14Days, " +
                    
                    "  SUM(IF(total.Date > @daysAgo7, total.TotalStreams, 0)) AS streams7Days, " +
                    "  SUM(IF(total.Date > @daysAgo7, total.UniqueUsers, 0)) AS users7Days, " +
                    
                    "  SUM(IF(total.Date > @daysAgo56, 1, 0)) as streamDays56Days,  " +
                    "  SUM(IF(total.Date > @daysAgo28, 1, 0)) as streamDays28Days,  " +
                    "  SUM(IF(total.Date > @daysAgo14, 1, 0)) as streamDays14Days,  " +
                    "  SUM(IF(total.Date > @daysAgo7, 1, 0)) as streamDays7Days  " +
                    
                    "  FROM tblSpotifyAnalyticsAccountPlaylistStreamInfo AS total " +
                    "  WHERE total.accountId = @accountId AND total.Date > @daysAgo56 " +
                    "  AND (total.PlaylistUri = @playlistUri OR total.playlistUri = @playlistId)" +
                    "  GROUP BY Market) AS a " +
                    "INNER JOIN tblSpotifyAnalyticsAccountPlaylistStreamInfo AS latest ON latest.accountId = @accountID AND latest.market = a.market AND latest.date = a.latestDate " +
                    "AND (latest.PlaylistUri = @playlistUri OR latest.playlistUri = @playlistId)" +
                    "GROUP BY Market", conn))
                {
                    // Rows may be stored under either the URI or the id, so both are bound and
                    // both are matched in the inner query and in the join.
                    cmd.Parameters.AddWithValue("@playlistUri", playlistUri);
                    cmd.Parameters.AddWithValue("@playlistId", playlistId);
                    
                    cmd.Parameters.AddWithValue("@accountId", spotifyAnalyticsAccountId);
                    // Each window starts at midnight of latestDate minus N days and uses a strict
                    // greater-than. For example, with daily rows and N = 7, day D−7 is excluded
                    // and D−6 through D are counted, which is seven days. The windows have only a
                    // lower bound, so rows dated after latestDate also count.
                    cmd.Parameters.AddWithValue("@daysAgo56", latestDate.Date.AddDays(-56));
                    cmd.Parameters.AddWithValue("@daysAgo28", latestDate.Date.AddDays(-28));
                    cmd.Parameters.AddWithValue("@daysAgo14", latestDate.Date.AddDays(-14));
                    cmd.Parameters.AddWithValue("@daysAgo7", latestDate.Date.AddDays(-7));

                    using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // The streamDays columns count matching rows, not distinct dates, so
                            // several rows on one day each add one. Reading the sums with GetInt32
                            // needs them to fit in a 32-bit integer.
                            PlaylistStreamsSummary summary = new PlaylistStreamsSummary()
                            {
                                Market = reader.GetString("market"),
                                PlaylistId = playlistId,
                                LatestDate = reader.GetDateTime("latestDate"),
                                Streams56days = reader.GetInt32("streams56Days"),
                                Listeners56days = reader.GetInt32("users56Days"),
                                Streams28days = reader.GetInt32("streams28Days"),
                                Listeners28days = reader.GetInt32("users28Days"),
                                Streams14days = reader.GetInt32("streams14Days"),
                                Listeners14days = reader.GetInt32("users14Days"),
                                Streams7days = reader.GetInt32("streams7Days"),
                                Listeners7days = reader.GetInt32("users7Days"),
                                StreamsLatest = reader.GetInt32("latestStreams"),
                                ListenersLatest = reader.GetInt32("latestUsers"),
                                TotalStreamDays = 0,
                                StreamDays56Days = reader.GetInt32("streamDays56Days"),
                                StreamDays28Days = reader.GetInt32("streamDays28Days"),
                                StreamDays14Days = reader.GetInt32("streamDays14Days"),
                                StreamDays7Days = reader.GetInt32("streamDays7Days"),
                            };
                            // Rows are added in the order the reader returns them; the query has
                            // no ORDER BY.
                            playlistSummaries.Add(summary);
                        }
                    }
                }
            }

            // If no rows match, the list is empty rather than null.
            return playlistSummaries;
        }
    }
}
