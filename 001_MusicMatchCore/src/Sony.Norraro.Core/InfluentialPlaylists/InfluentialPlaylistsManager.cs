/*
 * Imports a monthly spreadsheet of top playlists per market into tblInfluentialPlaylist and reads
 * that data back as market names, available year and month pairs, and a ranked chart.
 * ImportPlaylistFile writes every spreadsheet row inside one transaction on a read-write
 * connection. The read methods share Read, which maps columns by ordinal on a read-only
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MySql.Data.MySqlClient;
using Sony.Norraro.Database;
using SpreadsheetLight;

namespace Sony.Norraro.Core.InfluentialPlaylists
{
    public class InfluentialPlaylistsManager
    {
        /// <summary>
        /// Data begins on spreadsheet row 2, so row 1 is never read; the column constants give the
        /// 1-based positions of market, rank, playlist URI and playlist name.
        /// </summary>
        private const int StartRow = 2;
        private const int MarketColumn = 1;
        private const int PositionColumn = 2;
        private const int PlaylistUriColumn = 3;
        private const int PlaylistNameColumn = 4;

        public void ImportPlaylistFile(Stream uploadedFileStream, int year, int month)
        {
            var document = new SLDocument(uploadedFileStream);
            using (var conn = DatabaseHandler.GetOpenConnection())
            using (var transaction = conn.BeginTransaction())
            {
                // The loop stops at the first row whose market cell is blank, so any rows after an
                // empty row are not imported.
                for (var row = StartRow; !string.IsNullOrWhiteSpace(document.GetCellValueAsString(row, MarketColumn)); row++)
                {
                    // REPLACE INTO means a row that collides with an existing one on the table's
                    // unique key replaces it instead of failing, so the same month can be imported
                    // again.
                    var cmd = new MySqlCommand("REPLACE INTO tblInfluentialPlaylist (Market, Year, Month, Position, PlaylistUri, PlaylistName) " +
                                               "VALUES (@market, @year, @month, @position, @playlistUri, @playlistName)", conn, transaction);
                    // Market and playlist URI are trimmed because they are used in lookups and
                    // joins; the playlist name is stored as it appears in the sheet.
                    cmd.Parameters.AddWithValue("@market", document.GetCellValueAsString(row, MarketColumn).Trim());
                    cmd.Parameters.AddWithValue("@year", year);
                    cmd.Parameters.AddWithValue("@month", month);
                    cmd.Parameters.AddWithValue("@position", document.GetCellValueAsInt32(row, PositionColumn));
                    cmd.Parameters.AddWithValue("@playlistUri", document.GetCellValueAsString(row, PlaylistUriColumn).Trim());
                    cmd.Parameters.AddWithValue("@playlistName", document.GetCellValueAsString(row, PlaylistNameColumn));
                    cmd.ExecuteNonQuery();
                }

                // Rows are committed only after the whole sheet is written; if any row throws
                // first, the transaction is disposed uncommitted and none of the file is kept.
                transaction.Commit();
            }
        }

        public List<string> GetMarkets()
        {
            return Read("SELECT DISTINCT Market FROM tblInfluentialPlaylist ORDER BY Market", null, r => r.GetString(0));
        }

        public List<TopPlaylistDate> GetMarketDates(string market)
        {
            // Pairs are sorted oldest first, and DISTINCT collapses the many rows of one month
            // into one entry.
            return Read("SELECT DISTINCT Year, Month FROM tblInfluentialPlaylist WHERE Market = @market ORDER BY Year, Month",
                cmd => cmd.Parameters.AddWithValue("@market", market),
                r => new TopPlaylistDate { Year = r.GetInt32(0), Month = r.GetInt32(1) });
        }

        public List<PlaylistRankItem> GetPlaylistChartWithStats(string market, TopPlaylistDate date)
        {
            // LEFT JOINs keep every imported row even when the playlist or its follower count is
            // not stored; COALESCE prefers the stored playlist name over the spreadsheet name.
            return Read("SELECT i.Position, i.PlaylistUri, COALESCE(p.Name, i.PlaylistName) AS PlaylistName, p.User, f.Followers FROM tblInfluentialPlaylist AS i " +
                        "LEFT JOIN tblSpotifyPlaylist AS p ON p.PlaylistUri = i.PlaylistUri " +
                        "LEFT JOIN tblSpotifyPlaylistFollowers AS f ON f.PlaylistId = p.PlaylistId " +
                        "WHERE i.Market = @market AND i.Year = @year AND i.Month = @month ORDER BY i.Position",
                cmd =>
                {
                    cmd.Parameters.AddWithValue("@market", market);
                    cmd.Parameters.AddWithValue("@year", date.Year);
                    cmd.Parameters.AddWithValue("@month", date.Month);
                },
                r => new PlaylistRankItem
                {
                    Position = r.GetInt32(0),
                    PlaylistUri = r.GetString(1),
                    PlaylistName = r.IsDBNull(2) ? null : r.GetString(2),
                    Owner = r.IsDBNull(3) ? null : r.GetString(3),
                    Followers = r.IsDBNull(4) ? (int?)null : r.GetInt32(4)
                });
        }

        /// <summary>
        /// Opens a read-only connection, binds optional parameters, and maps every row into a list
        /// before the connection is disposed.
        /// </summary>
        private static List<T> Read<T>(string sql, Action<MySqlCommand> addParameters, Func<MySqlDataReader, T> map)
        {
            using (var conn = DatabaseHandler.GetOpenReadOnlyConnection())
            {
                var cmd = new MySqlCommand(sql, conn);
                addParameters?.Invoke(cmd);
                using (var reader = cmd.ExecuteReader())
                {
                    var items = new List<T>();
                    while (reader.Read())
                    {
                        items.Add(map(reader));
                    }

                    return items;
                }
            }
        }
    }
}
