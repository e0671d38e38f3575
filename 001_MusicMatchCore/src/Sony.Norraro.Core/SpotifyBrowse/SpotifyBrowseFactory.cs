/*
 * Reads and writes Spotify browse data in MySQL: each public method opens its own connection from
 * DatabaseHandler, runs one parameterised command and maps the rows into a list, dictionary or
 * set. Queries use the read-only connection; only SetSpotifyBrowseDateAsync opens a writable one,
 * and the dates it stores are what the two date-listing methods read back. The class holds no
 * fields, so calls need no particular order. GetSpotifyBrowseCategoryStatsAsync and
 * GetSpotifyBrowsePlaylistsSummaryAsync share BuildSpotifyBrowseCategoryStatItem, so their SELECT
 * lists must keep the same column order, while the top-list and export queries map their own
 * columns into SpotifyBrowseTopListItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

using Sony.Norraro.Core.SpotifyBrowse.Data;
using Sony.Norraro.Database;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Core.SpotifyBrowse
{
    public class SpotifyBrowseFactory
    {
        /// <summary>
        /// Lists browse dates newest first. With a region, that market's rows are returned as
        /// stored; with a null region, DISTINCT collapses dates that several markets share, so a
        /// date stored for three markets appears once.
        /// </summary>
        public async Task<List<DateTime>> GetSpotifyBrowseDatesAsync(string region)
        {
            var dates = new List<DateTime>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                MySqlCommand command;
                if (region != null)
                {
                    command = new MySqlCommand("SELECT Date FROM tblSpotifyBrowseDate2 WHERE Market = @region ORDER BY Date DESC", conn);
                    command.Parameters.AddWithValue("@region", region);
                }
                else
                {
                    command = new MySqlCommand("SELECT DISTINCT Date FROM tblSpotifyBrowseDate2 ORDER BY Date DESC", conn);
                }

                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        dates.Add(reader.GetDateTime(0));
                    }
                }
            }

            return dates;
        }

        /// <summary>
        /// Maps each browse date of one market to its Timestamp column, newest date first.
        /// Dictionary.Add throws ArgumentException if the query returns the same Date twice.
        /// </summary>
        public async Task<Dictionary<DateTime, DateTime>> GetSpotifyBrowseUtcDatesAsync(string region)
        {
            var dates = new Dictionary<DateTime, DateTime>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand("SELECT Date, Timestamp FROM tblSpotifyBrowseDate2 WHERE Market = @region ORDER BY Date DESC", conn);
                cmd.Parameters.AddWithValue("@region", region);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        dates.Add(reader.GetDateTime(0), reader.GetDateTime(1));
                    }
                }
            }

            return dates;
        }

        /// <summary>
        /// Returns the category id and name rows stored for one region; there is no ORDER BY, so
        /// the order is whatever the table yields.
        /// </summary>
        public async Task<List<SpotifyBrowseCategory>> GetSpotifyBrowseCategoriesAsync(string region)
        {
            List<SpotifyBrowseCategory> categories = new List<SpotifyBrowseCategory>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand("SELECT Region, CategoryId, CategoryName FROM tblSpotifyBrowseCategoryName WHERE Region = @region", conn);
                cmd.Parameters.AddWithValue("@region", region);

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    
                    categories.Add(new SpotifyBrowseCategory { Region = reader.GetString(0), CategoryId = reader.GetString(1), CategoryName = reader.GetString(2) });
                }
                reader.Close();
            }

            return categories;
        }

        /// <summary>
        /// Collects each distinct market found in the featured-playlist table, skipping NULL
        /// markets; without ORDER BY the order is unspecified.
        /// </summary>
        public async Task<List<string>> GetSpotifyBrowseMarketsAsync()
        {
            var markets = new List<string>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand("SELECT DISTINCT Market FROM tblSpotifyBrowseFeaturedPlaylist2", conn);
                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    if (!reader.IsDBNull(0))
                    {
                        markets.Add(reader.GetString(0));
                    }
                }
                reader.Close();
            }

            return markets;
        }

        /// <summary>
        /// Loads every featured-playlist row for one date, optionally for one market, joined with
        /// playlist, peak, category-name and Buzz data. Rows are mapped by
        /// BuildSpotifyBrowseCategoryStatItem, so the eleven SELECT columns must stay in its
        /// ordinal order.
        /// </summary>
        public async Task<List<SpotifyBrowseCategoryStatItem>> GetSpotifyBrowseCategoryStatsAsync(
            string region, DateTime date)
        {
            var items = new List<SpotifyBrowseCategoryStatItem>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // The INNER JOIN drops browse rows whose playlist is missing from
                // tblSpotifyPlaylist, while the LEFT JOINs leave peak, category name and Buzz name
                // NULL when unmatched. COALESCE makes the peak fall back to the current position,
                // so a playlist at 7 with no peak row reports peak 7. Column 7 is taken from the
                // playlist row itself, and column 8 comes through BuzzUser matched on ServiceType
                // = 0. `@region IS NULL` lets a NULL region match every market.
                using (var command = new MySqlCommand(

                    "SELECT b.Market, b.Category, b.Date, b.Position, p.PlaylistUri, " +
                    "b.PlaylistName, p.user, p.BuzzCategoryId, bc.Name, pc.CategoryName, COALESCE(bp.PeakPosition, b.Position) " +
                    "FROM tblSpotifyBrowseFeaturedPlaylist2 b " +
                    "INNER JOIN tblSpotifyPlaylist AS p ON b.playlistId = p.playlistId " +
                    "LEFT JOIN tblSpotifyBrowsePeakPosition2 AS bp ON bp.playlistId = b.playlistId AND bp.Market = b.Market AND bp.Category = b.Category " +
                    "LEFT JOIN tblSpotifyBrowseCategoryName AS pc ON b.Market = pc.Region AND b.Category = pc.CategoryId " +
                    "LEFT JOIN BuzzUser AS bu ON bu.Username = p.user AND bu.ServiceType = 0 " +
                    "LEFT JOIN BuzzCategory AS bc ON bc.Id = bu.CategoryId " +
                    "WHERE b.Date = @date AND (@region IS NULL OR b.Market = @region)", conn))
                {
                    command.Parameters.AddWithValue("@region", region);
                    command.Parameters.AddWithValue("@date", date);

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            items.Add(BuildSpotifyBrowseCategoryStatItem(reader));
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Returns every browse appearance of the given playlists between two days, with both
        /// bounds inclusive. It uses the same mapper as GetSpotifyBrowseCategoryStatsAsync, but
        /// here the Buzz category id comes from BuzzUser matched on the Spotify music-service id.
        /// </summary>
        public async Task<List<SpotifyBrowseCategoryStatItem>> GetSpotifyBrowsePlaylistsSummaryAsync(
            List<string> playlistIds, DateTime startDate, DateTime endDate)
        {


            var playlistInBrowse = new List<SpotifyBrowseCategoryStatItem>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Builds one named placeholder per id so each id is bound as a parameter: three
                // ids give "@playlistId0,@playlistId1,@playlistId2". playlistIds must be
                // non-empty, since an empty list leaves "IN ()" in the SQL, and a null list makes
                // Select throw ArgumentNullException.
                string playlistIdsFormatted = string.Join(",", playlistIds.Select((p, index) => "@playlistId" + index));

                MySqlCommand command = new MySqlCommand("SELECT b.Market, b.Category, b.Date, b.Position, p.PlaylistUri, " +
                    "b.PlaylistName, p.user, bu.CategoryId, bc.Name, pc.CategoryName, COALESCE(bp.PeakPosition, b.Position) " +
                    "FROM tblSpotifyBrowseFeaturedPlaylist2 b " +
                    "INNER JOIN tblSpotifyPlaylist AS p ON p.playlistId = b.playlistId " +
                    "LEFT JOIN tblSpotifyBrowsePeakPosition2 AS bp ON bp.playlistId = b.playlistId AND bp.Market = b.Market AND bp.Category = b.Category " +
                    "LEFT JOIN tblSpotifyBrowseCategoryName AS pc ON b.Market = pc.Region AND b.Category = pc.CategoryId " +
                    "LEFT JOIN BuzzUser AS bu ON bu.Username = p.user AND bu.MusicServiceId = @spotifyMusicServiceId " +
                    "LEFT JOIN BuzzCategory AS bc ON bc.Id = bu.CategoryId " +
                    "WHERE (b.date >= @startDate AND b.date <= @endDate) AND b.playlistId IN (" + playlistIdsFormatted + ") "
                    , conn);

                // Binds the ids under the same index-numbered names as the placeholder string, so
                // this loop and the Select above must number them identically.
                for (int index = 0; index < playlistIds.Count; index++)
                {
                    command.Parameters.AddWithValue("@playlistId" + index, playlistIds[index]);
                }
                // Truncating to midnight means an endDate of 18:00 still compares as that day's
                // midnight, so any b.date value later on that day falls outside the range.
                command.Parameters.AddWithValue("@startDate", startDate.Date);
                command.Parameters.AddWithValue("@endDate", endDate.Date);
                command.Parameters.AddWithValue("@spotifyMusicServiceId", Sony.Norraro.Contracts.Definitions.MusicService.Spotify);

                var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    playlistInBrowse.Add(BuildSpotifyBrowseCategoryStatItem(reader));
                }
                reader.Close();
            }

            return playlistInBrowse;

        }

        /// <summary>
        /// Single-URI version of the summary query: it reads only market, category, date and
        /// position straight from the featured-playlist table. With no joins, rows are returned
        /// even when the playlist has no tblSpotifyPlaylist record, and both day bounds are
        /// inclusive.
        /// </summary>
        public async Task<List<SpotifyBrowseCategorySimpleStatItem>> GetSpotifyBrowsePlaylistsSimpleItemAsync(
                string playlistUri, DateTime startDate, DateTime endDate)
        {


            var playlistInBrowse = new List<SpotifyBrowseCategorySimpleStatItem>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                MySqlCommand command = new MySqlCommand("SELECT b.Market, b.Category, b.Date, b.Position  " +
                    "FROM tblSpotifyBrowseFeaturedPlaylist2 b " +
                    " WHERE (b.date >= @startDate AND b.date <= @endDate) AND b.playlistURI = @playlistUri "
                    , conn);

                command.Parameters.AddWithValue("@startDate", startDate.Date);
                command.Parameters.AddWithValue("@endDate", endDate.Date);
                command.Parameters.AddWithValue("@playlistUri", playlistUri);

                var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var newSimpleStatItem = new SpotifyBrowseCategorySimpleStatItem()
                    {
                        Market = reader.GetString(0),
                        CategoryId = reader.GetString(1),
                        Date = reader.GetDateTime(2),
                        Position = reader.GetInt32(3),
                    };
                    playlistInBrowse.Add(newSimpleStatItem);

                }
                reader.Close();
            }

            return playlistInBrowse;

        }

        /// <summary>
        /// Maps one row by fixed ordinal: 0 market, 1 category, 2 date, 3 position, 4 URI, 5 name,
        /// 6 owner, 7 Buzz category id, 8 Buzz name, 9 category name, 10 peak. Columns 6 to 9 may
        /// be NULL from the LEFT JOINs and become null here. The others are read directly; the peak
        /// is non-NULL whenever the position is, because both callers COALESCE it with the
        /// position.
        /// </summary>
        private static SpotifyBrowseCategoryStatItem BuildSpotifyBrowseCategoryStatItem(System.Data.Common.DbDataReader reader)
        {
            var newItem = new SpotifyBrowseCategoryStatItem()
            {
                Market = reader.GetString(0),
                CategoryId = reader.GetString(1),
                Date = reader.GetDateTime(2),
                Position = reader.GetInt32(3),
                PlaylistUri = reader.GetString(4),
                PlaylistName = reader.GetString(5),
                OwnerUsername = reader.IsDBNull(6) ? null : reader.GetString(6),
                BuzzCategoryId = reader.IsDBNull(7) ? new Nullable<int>() : reader.GetInt32(7),
                BuzzCategoryName = reader.IsDBNull(8) ? null : reader.GetString(8),
                CategoryName = reader.IsDBNull(9) ? null : reader.GetString(9),
                PeakPosition = reader.GetInt32(10)
            };
            return newItem;
        }


        /// <summary>
        /// Returns one market's ranked list for one category and date, one item per chart position
        /// in ascending order. Stream counts come from analytics rows matched either on the
        /// playlist URI (a1) or on the bare playlist id (a2), and COALESCE prefers a1.
        /// </summary>
        public async Task<List<SpotifyBrowseTopListItem>> GetSpotifyBrowseTopListAsync(
            string region, string category, DateTime date)
        {
            List<SpotifyBrowseTopListItem> items = new List<SpotifyBrowseTopListItem>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // The self-join on b2 yields one row for each market that features the same
                // playlist that day. GROUP BY b.Position folds these back into one row, and
                // GROUP_CONCAT lists the markets sorted and comma-separated, so rows for SE, DE
                // and GB become "DE,GB,SE".
                var cmd = new MySqlCommand(
                    "SELECT b.Position, b.playlistId, b.PlaylistName, p.user, COALESCE(a1.TotalStreams,a2.TotalStreams) as totalStreams, " +
                    "COALESCE(a1.UniqueUsers, a2.UniqueUsers) as UniqueUsers, 0 AS IsSony, p.CountryCode, " +
                    "bu.CategoryId, bz.Name, p.Image, GROUP_CONCAT(DISTINCT b2.Market ORDER BY b2.Market) AS Markets, " +
                   "pc.CategoryName, COALESCE(bp.PeakPosition, b.Position) FROM tblSpotifyBrowseFeaturedPlaylist2 AS b " +
                    "LEFT JOIN tblSpotifyPlaylist AS p ON p.PlaylistId = b.playlistId " +
                    "LEFT JOIN tblSpotifyBrowsePeakPosition2 AS bp ON bp.playlistId = b.playlistId AND bp.Market = b.Market AND bp.Category = b.Category " +
                    "LEFT JOIN tblSpotifyAnalyticsAccountPlaylistStreamInfo AS a1 ON a1.PlaylistUri = p.PlaylistUri " +
                    "AND b.Market = a1.Market AND b.Date = a1.Date AND a1.accountId = @analyticsAccountId " +
                    "LEFT JOIN tblSpotifyAnalyticsAccountPlaylistStreamInfo AS a2 ON a2.PlaylistUri = p.PlaylistId " +
                    "AND b.Market = a2.Market AND b.Date = a2.Date AND a2.accountId = @analyticsAccountId " +
                    "LEFT JOIN tblSpotifyBrowseFeaturedPlaylist2 AS b2 ON b.PlaylistId = b2.PlaylistId AND b.Date = b2.Date " +
                    "LEFT JOIN BuzzUser AS bu ON bu.Username = p.user AND bu.MusicServiceId = @musicServiceId " +
                    "LEFT JOIN BuzzCategory AS bz ON bz.ID = bu.CategoryId " +
                    "LEFT JOIN tblSpotifyBrowseCategoryName AS pc ON pc.Region = b.Market AND pc.CategoryId = b.Category " +
                    "WHERE b.Date = @date AND b.Category = @category AND b.Market = @region " +
                    "GROUP BY b.Position ORDER BY b.Position", conn);

                cmd.Parameters.AddWithValue("@region", region);
                cmd.Parameters.AddWithValue("@category", category);
                cmd.Parameters.AddWithValue("@date", date);
                // Analytics rows are limited to one account id and BuzzUser rows to the Spotify
                // music-service id, both taken from the shared definitions.
                cmd.Parameters.AddWithValue("@analyticsAccountId", Sony.Norraro.Contracts.Definitions.SpotifyAnalyticsAccount.Sony);
                cmd.Parameters.AddWithValue("@musicServiceId", Sony.Norraro.Contracts.Definitions.MusicService.Spotify);

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    // Read before the item is built because it decides IsSony and PlaylistMarket.
                    int? buzzCategoryId = reader.IsDBNull(8) ? new Nullable<int>() : reader.GetInt32(8);
                    bool isSony = false;
                    var playlistMarket = string.Empty;

                    // Only a Buzz category id equal to 1 sets IsSony and fills PlaylistMarket from
                    // the playlist's CountryCode, or an empty string when that is NULL. Any other
                    // id, including NULL, keeps false and an empty string.
                    if (buzzCategoryId == 1)
                    {
                      isSony = true;
                      playlistMarket = reader.IsDBNull(7) ? string.Empty : reader.GetString(7);
                    }


                    // The URI is rebuilt from the browse row's id rather than read from the
                    // playlist table, so it is present even when the LEFT JOIN to
                    // tblSpotifyPlaylist missed; id "abc" becomes "spotify:playlist:abc".
                    var playlistId = reader.GetString(1);
                    // Missing text columns become empty strings, except CategoryName, which stays
                    // null; CategoryId echoes the category argument rather than a column.
                    items.Add(new SpotifyBrowseTopListItem
                    {
                        Position = reader.GetInt32(0),
                        PlaylistURI = "spotify:playlist:" + playlistId,
                        PlaylistName = reader.GetString(2),
                        OwnerUsername = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                        TotalStreams = reader.IsDBNull(4) ? new Nullable<int>() : reader.GetInt32(4),
                        UniqueUserStreams = reader.IsDBNull(5) ? new Nullable<int>() : reader.GetInt32(5),
                        IsSony = isSony,
                        PlaylistMarket = playlistMarket,
                        BuzzCategoryId = reader.IsDBNull(8) ? new Nullable<int>() : reader.GetInt32(8),
                        BuzzCategoryName = reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
                        SpotifyImageUrl = reader.IsDBNull(10) ? string.Empty : reader.GetString(10),
                        BrowseMarketString = reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
                        CategoryName = reader.IsDBNull(12) ? null : reader.GetString(12),
                        Peak = reader.GetInt32(13),
                        CategoryId = category
                    });
                }
                reader.Close();
            }

            return items;
        }

        /// <summary>
        /// Export variant covering all categories of one date, optionally one market. It has no
        /// GROUP BY and no b2 join, so each featured row yields one item, ordered by market,
        /// category and position. Unlike the top list, BrowseMarket and CategoryId come from the
        /// row, and Followers is added.
        /// </summary>
        public async Task<List<SpotifyBrowseTopListItem>> GetSpotifyBrowseForExportAsync(string market, DateTime date)
        {
            List<SpotifyBrowseTopListItem> items = new List<SpotifyBrowseTopListItem>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Analytics match a1 goes through tblSpotifyPlaylistLegacyUri and a2 through the
                // bare playlist id, with a1 preferred. BuzzUser is matched on ServiceType = 0 here
                // rather than on a music-service id. `@region IS NULL` makes a NULL market export
                // every market.
                var cmd = new MySqlCommand(
                    "SELECT b.Position, b.playlistId, b.PlaylistName, p.User, COALESCE(a1.TotalStreams, a2.TotalStreams) as totalStreams, COALESCE(a1.UniqueUsers, a2.UniqueUsers) as UniqueUsers, " +
                    "p.CountryCode, bu.CategoryId, bz.Name, p.Image, b.Market, b.Category, pc.CategoryName, COALESCE(bp.PeakPosition, b.Position), pf.Followers " +
                    "FROM tblSpotifyBrowseFeaturedPlaylist2 AS b " +
                    "LEFT JOIN tblSpotifyPlaylist AS p ON p.playlistId = b.playlistId " +
                    "LEFT JOIN tblSpotifyBrowsePeakPosition2 AS bp ON bp.playlistId = p.playlistId AND bp.Market = b.Market AND bp.Category = b.Category " +
                    "LEFT JOIN tblSpotifyPlaylistLegacyUri AS legacy ON legacy.playlistId = b.playlistId " +
                    "LEFT JOIN tblSpotifyAnalyticsAccountPlaylistStreamInfo AS a1 ON a1.PlaylistUri = legacy.PlaylistUri " +
                    "AND a1.Market = b.Market AND a1.Date = b.Date AND a1.accountId = @accountId " +
                    "LEFT JOIN tblSpotifyAnalyticsAccountPlaylistStreamInfo AS a2 ON a2.PlaylistUri = b.PlaylistId " +
                    "AND a2.Market = b.Market AND a2.Date = b.Date AND a2.accountId = @accountId " +
                    "LEFT JOIN BuzzUser AS bu ON bu.Username = p.User AND bu.ServiceType = 0 " +
                    "LEFT JOIN BuzzCategory AS bz ON bz.ID = bu.CategoryId " +
                    "LEFT JOIN tblSpotifyBrowseCategoryName AS pc ON pc.Region = b.Market AND pc.CategoryId = b.Category " +
                    "LEFT JOIN tblSpotifyPlaylistFollowers AS pf ON pf.playlistId = b.playlistId " +
                    "WHERE b.Date = @date AND (@region IS NULL OR b.Market = @region)" +
                    "ORDER BY b.Market, b.Category, b.Position", conn);

                cmd.Parameters.AddWithValue("@region", market);
                cmd.Parameters.AddWithValue("@date", date);
                cmd.Parameters.AddWithValue("@accountId", Sony.Norraro.Contracts.Definitions.SpotifyAnalyticsAccount.Sony);

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    // Same rule as the top list, but the ordinals differ from
                    // GetSpotifyBrowseTopListAsync: here CountryCode is column 6 and the Buzz id
                    // is column 7.
                    int? buzzCategoryId = reader.IsDBNull(7) ? new Nullable<int>() : reader.GetInt32(7);
                    bool isSony = false;
                    var playlistMarket = string.Empty;
                    if (buzzCategoryId == 1)
                    {
                        isSony = true;
                        playlistMarket = reader.IsDBNull(6) ? string.Empty : reader.GetString(6);
                    }

                    var playlistId = reader.GetString(1);
                    items.Add(new SpotifyBrowseTopListItem
                    {
                        Position = reader.GetInt32(0),
                        PlaylistURI = "spotify:playlist:" + playlistId,
                        PlaylistName = reader.GetString(2),
                        OwnerUsername = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                        TotalStreams = reader.IsDBNull(4) ? new Nullable<int>() : reader.GetInt32(4),
                        UniqueUserStreams = reader.IsDBNull(5) ? new Nullable<int>() : reader.GetInt32(5),
                        IsSony = isSony,
                        PlaylistMarket = playlistMarket,
                        BuzzCategoryId = buzzCategoryId,
                        BuzzCategoryName = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                        SpotifyImageUrl = reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
                        BrowseMarket = reader.GetString(10),
                        CategoryId = reader.GetString(11),
                        CategoryName = reader.IsDBNull(12) ? null : reader.GetString(12),
                        Peak = reader.GetInt32(13),
                        Followers = reader.IsDBNull(14) ? new Nullable<int>() : reader.GetInt32(14)
                    });
                }
                reader.Close();

                await conn.CloseAsync();
            }

            return items;
        }

        /// <summary>
        /// Upserts the date row for one market. A new (date, market) pair is inserted, and a pair
        /// that hits an existing unique key only has its Timestamp reset to the current time. The
        /// rows written here are what GetSpotifyBrowseDatesAsync and GetSpotifyBrowseUtcDatesAsync
        /// read back.
        /// </summary>
        public async Task SetSpotifyBrowseDateAsync(string region, DateTime date)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmd = new MySqlCommand("INSERT INTO tblSpotifyBrowseDate2 (Date, Market) VALUES(@date, @region) " 
                    + "ON DUPLICATE KEY UPDATE Timestamp = CURRENT_TIMESTAMP", conn);
                cmd.Parameters.AddWithValue("@date", date);
                cmd.Parameters.AddWithValue("@region", region);

                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns the distinct playlist URIs featured in one market on one day. The HashSet drops
        /// repeats, so a URI listed in three categories appears once. Unlike the stats and top-list
        /// queries, this one drops the date's time of day before binding it.
        /// </summary>
        public async Task<HashSet<string>> GetPlaylistUrisAsync(string market, DateTime date)
        {
            var playlistUris = new HashSet<string>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand("SELECT PlaylistUri FROM tblSpotifyBrowseFeaturedPlaylist2 WHERE Market = @region AND Date = @date" , conn);
                cmd.Parameters.AddWithValue("@date", date.Date);
                cmd.Parameters.AddWithValue("@region", market);

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    playlistUris.Add(reader.GetString(0));
                }
                reader.Close();
            }

            return playlistUris;
        }

    }
}
