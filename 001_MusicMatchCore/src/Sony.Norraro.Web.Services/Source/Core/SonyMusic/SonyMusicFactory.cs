/*
 * Answers membership questions against MySQL tables keyed by ISRC and UPC, and keeps a per-country
 * table of manual override flags for ISRCs. Every IN clause is built by AddListParameters, which
 * adds one numbered parameter per value and returns their names joined with commas. The lookups
 * return only the identifiers that matched, or a map from identifier to flag or type, so inputs
 * that match nothing are simply absent from the result. Override rows for all countries use the
 * stored code "_gl", which is shown as "global" when listed. Reads mostly use read-only
 * connections, while override writes and one album lookup open writable ones.
 */
using MoreLinq;
using MySql.Data.MySqlClient;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Core.SonyMusic
{
    public class SonyMusicFactory
    {
        /// <summary>
        /// Stored CountryCode for overrides that apply to every country. The SQL in
        /// GetIsSonyOverrideByIsrcAsync repeats this literal, so the two must change together.
        /// </summary>
        private const string _globalCountryCode = "_gl";
        /// <summary>
        /// The text used in place of _globalCountryCode when overrides are listed.
        /// IsSonyAlbumsAsync also treats this region value as "no region filter".
        /// </summary>
        private const string _globalDisplayName = "global";

        /// <summary>
        /// Returns the ISRCs, after null removal, that appear in either of two tables, limited to
        /// one region when market is given. An empty or all-null input returns an empty list
        /// without opening a connection.
        /// </summary>
        internal async Task<List<string>> IsSonyTracksAsync(List<string> ISRCs, string market = null)
        {
            List<string> trackIsrcs = ISRCs.FilterNull().ToList();

            if (!trackIsrcs.Any())
            {
                return new List<string>();
            }

            List<string> sonyTracks = new List<string>();
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = new MySqlCommand(string.Empty, conn);
                var isrcParameters = AddListParameters(cmd, "isrc", trackIsrcs);
                // The same @isrcN names appear in both halves of the query, so one set of
                // parameters serves both. A null @market makes "(@market IS NULL OR …)" true, so
                // every region matches. UNION DISTINCT removes ISRCs that are found in both
                // tables.
                cmd.CommandText = "SELECT DISTINCT ISRC FROM tblSpotifyAnalyticsSonyTracks str WHERE (@market IS NULL OR str.Region = @market) AND ISRC IN (" + isrcParameters + ") UNION DISTINCT SELECT DISTINCT ISRC FROM tblSonyRelease str WHERE (@market IS NULL OR str.Region = @market) AND ISRC IN (" + isrcParameters + ")";
                cmd.Parameters.AddWithValue("@market", market);
                // CloseConnection closes the connection when the reader closes, ahead of the using
                // block's dispose.
                var reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.CloseConnection);
                while (await reader.ReadAsync())
                {
                    sonyTracks.Add(reader.GetString(0));
                }
                reader.Close();
            }

            return sonyTracks;
        }

        /// <summary>
        /// Maps each ISRC to every region row found for it. The ISRCs are matched
        /// case-insensitively and come back upper-cased, and ISRCs with no rows are left out. For
        /// example, rows ("abc1","US") and ("ABC1","GB") give one entry, ISRC "ABC1" with markets
        /// US and GB. The bag does not keep insertion order, so the markets may come back in any
        /// order.
        /// </summary>
        internal async Task<IEnumerable<IsSonyInfo>> GetSonyTrackMarketsAsync(List<string> ISRCs)
        {
            var allIsrcs = ISRCs;
            // Concurrent collections let the batch callbacks add to one shared result. The
            // comparer merges ISRCs that differ only in letter case.
            var result = new ConcurrentDictionary<string, ConcurrentBag<string>>(StringComparer.InvariantCultureIgnoreCase);
            // MoreLinq's Batch splits the list into chunks of at most 10000 ISRCs, so each query
            // has at most 10000 IN parameters. Each chunk opens its own read-only connection.
            await allIsrcs.Batch(10000).ForEachAsync(1, async isrcBatch =>
            {
                using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
                {
                    var cmd = new MySqlCommand(string.Empty, conn);
                    var isrcParameters = AddListParameters(cmd, "isrc", isrcBatch);
                    cmd.CommandText = $"SELECT ISRC, Region FROM tblSpotifyAnalyticsSonyTracks WHERE ISRC IN ({isrcParameters})";
                    var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        var rowIsrc = reader.GetString(0);
                        var rowRegion = reader.GetString(1);
                        // GetOrAdd keeps the first bag stored for the key. A repeated ISRC adds
                        // its region to that same bag.
                        result.GetOrAdd(rowIsrc, new ConcurrentBag<string>()).Add(rowRegion);
                    }
                }
            });
            return result.Select(p => new IsSonyInfo
            {
                ISRC = p.Key.ToUpperInvariant(),
                Markets = p.Value.ToArray()
            }).ToArray();
        }

        /// <summary>
        /// Returns the UPCs that have a release row with ReleaseTypeId 1, with blank UPCs removed
        /// first. Region filters only when it is non-empty and not "global". The service filters
        /// only when musicService has a value. If every UPC is blank, no query is run.
        /// </summary>
        internal async Task<List<string>> IsSonyAlbumsAsync(List<string> UPCs, MusicService? musicService, string region)
        {
            var lookupUpcs = UPCs.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
            
            if (!lookupUpcs.Any())
            {
                return new List<string>();
            }

            List<string> sonyAlbums = new List<string>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                using (var cmd = new MySqlCommand(string.Empty, conn))
                {
                    var upcParameters = AddListParameters(cmd, "upc", lookupUpcs);
                    var queryString = "SELECT Upc FROM tblSonyUPCRegion WHERE Upc IN (" + upcParameters + ") AND ReleaseTypeId=@ReleaseTypeId";
                    // This condition and the one that adds @region below must stay the same.
                    // Otherwise the SQL would use a parameter that was never added, or add one it
                    // never uses.
                    if (!string.IsNullOrEmpty(region) && region != _globalDisplayName)
                    {
                        queryString += " AND (@region IS NULL OR region = @region)";
                    }
                    if (musicService.HasValue)
                    {
                        queryString += "  AND MusicServiceId = @musicServiceId";
                    }
                    cmd.CommandText = queryString;

                    if (!string.IsNullOrEmpty(region) && region != _globalDisplayName)
                    {
                        cmd.Parameters.AddWithValue("@region", region);
                    }
                    if (musicService.HasValue)
                    {
                        cmd.Parameters.AddWithValue("@musicServiceId", musicService);
                    }
                    cmd.Parameters.AddWithValue("@ReleaseTypeId", 1);

                    using (var reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.CloseConnection))
                    {
                        while (await reader.ReadAsync())
                        {
                            // Reads the column by name, so it relies on the selected column being
                            // called Upc.
                            var rowUpc = reader.GetString("Upc");

                            sonyAlbums.Add(rowUpc);
                        }
                    }
                }
            }
            return sonyAlbums;
        }

        /// <summary>
        /// Returns override flags per ISRC. With no country code, only the global rows are read.
        /// With a country code, the country rows and the global rows are unioned and then grouped
        /// by Isrc, so each ISRC gives one row. ISRCs with no override are absent from the result.
        /// </summary>
        internal async Task<Dictionary<string, bool>> GetIsSonyOverrideByIsrcAsync(IEnumerable<string> ISRCs, string countryCode)
        {
            var lookupIsrcs = ISRCs.FilterNull().ToArray();

            Dictionary<string, bool> isrcOverrides = new Dictionary<string, bool>();

            if (!lookupIsrcs.Any())
            {
                return isrcOverrides;
            }

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand(string.Empty, conn);
                var isrcParameters = AddListParameters(cmd, "isrc", lookupIsrcs);

                if (string.IsNullOrWhiteSpace(countryCode))
                {
                    // The literal '_gl' is the same value as _globalCountryCode.
                    cmd.CommandText = "SELECT Isrc, IsSony FROM tblSonyISRCOverride WHERE CountryCode = '_gl' AND ISRC IN (" + isrcParameters + ")";
                }
                else
                {
                    cmd.CommandText = @"SELECT * FROM 
    (
        SELECT Isrc, IsSony, CountryCode
        FROM tblSonyISRCOverride
        WHERE CountryCode = @countryCode AND ISRC IN(" + isrcParameters + $@")
    UNION
        SELECT Isrc, IsSony, CountryCode
        FROM tblSonyISRCOverride
        WHERE CountryCode = '_gl'  AND ISRC IN(" + isrcParameters + $@")
    ) AS allOverrides GROUP BY Isrc";
                    cmd.Parameters.AddWithValue("@countryCode", countryCode);
                }

                var reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.CloseConnection);
                while (await reader.ReadAsync())
                {
                    var isrc = reader.GetString("ISRC");
                    var isSony = reader.GetBoolean("IsSony");

                    // Add throws on a repeated key. In the country query the GROUP BY returns one
                    // row per Isrc.
                    isrcOverrides.Add(isrc, isSony);
                }
                reader.Close();
            }

            return isrcOverrides;
        }

        /// <summary>
        /// Lists every override row sorted by ISRC, then by country. The stored global code is
        /// replaced by "global" for display, matched without regard to case.
        /// </summary>
        internal async Task<List<IsrcOverride>> GetIsSonyOverridesAsync()
        {
            var isrcOverrides = new List<IsrcOverride>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand("SELECT ISRC, CountryCode, IsSony FROM tblSonyISRCOverride ORDER BY Isrc, CountryCode", conn);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var countryCode = reader.GetString("CountryCode");

                        if (countryCode.Equals(_globalCountryCode, StringComparison.InvariantCultureIgnoreCase))
                        {
                            countryCode = _globalDisplayName;
                        }

                        var override1 = new IsrcOverride
                        {
                            Isrc = reader.GetString("ISRC"),
                            CountryCode = countryCode,
                            IsSony = reader.GetBoolean("IsSony")
                        };

                        isrcOverrides.Add(override1);
                    }
                }
            }

            return isrcOverrides;
        }

        internal async Task SetIsSonyOverrideIsrcAsync(string ISRC, bool isSony, List<string> countryCodes)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmdTemp = "INSERT INTO tblSonyISRCOverride (ISRC, CountryCode, IsSony) VALUES {0} ON DUPLICATE KEY UPDATE IsSony = VALUES(IsSony)";
                var inserts = new List<string>();
                var cmd = new MySqlCommand(string.Empty, conn);
                cmd.Parameters.AddWithValue("@isrc", ISRC);
                cmd.Parameters.AddWithValue("@isSony", isSony);

                foreach (var countryCode in countryCodes)
                {
                    // The parameter index comes from inserts.Count, which grows by one each loop,
                    // so the names are unique: @countryCode0, @countryCode1, and so on.
                    var countryCodeParameter = "@countryCode" + inserts.Count;
                    cmd.Parameters.AddWithValue(countryCodeParameter, countryCode);
                    var insert = $"(@isrc,{countryCodeParameter},@isSony)";
                    inserts.Add(insert);
                }

                cmdTemp = string.Format(cmdTemp, string.Join(",", inserts));

                cmd.CommandText = cmdTemp;
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Sets the flag on the single global row through the per-country writer.
        /// </summary>
        internal async Task SetGlobalIsSonyOverrideIsrcAsync(string ISRC, bool isSony)
        {
            var globalCountryCodes = new List<string>()
            {
                _globalCountryCode
            };
            await SetIsSonyOverrideIsrcAsync(ISRC, isSony, globalCountryCodes);
        }

        /// <summary>
        /// Deletes the ISRC's rows for the given countries only. An empty list becomes "IN (NULL)",
        /// which matches no row, so nothing is deleted.
        /// </summary>
        internal async Task RemoveIsSonyOverrideIsrcAsync(string ISRC, List<string> countryCodes)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmd = new MySqlCommand(string.Empty, conn);
                var countryCodeParameters = AddListParameters(cmd, "countryCode", countryCodes);
                cmd.CommandText = $"DELETE FROM tblSonyISRCOverride WHERE ISRC = @isrc AND CountryCode IN ({countryCodeParameters})";
                cmd.Parameters.AddWithValue("@isrc", ISRC);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        internal async Task RemoveGlobalIsSonyOverrideIsrcAsync(string ISRC)
        {
            var globalCountryCodes = new List<string>()
            {
                _globalCountryCode
            };
            await RemoveIsSonyOverrideIsrcAsync(ISRC, globalCountryCodes);
        }

        /// <summary>
        /// Deletes every row for the ISRC, the global row included.
        /// </summary>
        internal async Task RemoveAllIsSonyOverridesForIsrcAsync(string ISRC)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmd = new MySqlCommand("DELETE FROM tblSonyISRCOverride WHERE ISRC = @isrc", conn);
                cmd.Parameters.AddWithValue("@isrc", ISRC);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Maps each UPC to the ReleaseTypeId of its matching rows, cast to
        /// SpotifyAnalyticsAccount, for one music service. A null market matches all regions. An
        /// empty input returns an empty map before any connection is opened.
        /// </summary>
        public async Task<Dictionary<string, SpotifyAnalyticsAccount>> GetSonyAlbumAsync(IEnumerable<string> upcs, MusicService musicService, string market)
        {
            var sonyAlbums = new Dictionary<string, SpotifyAnalyticsAccount>();

            if (!upcs.Any())
            {
                return sonyAlbums;
            }

            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                using (var cmd = new MySqlCommand(string.Empty, conn))
                {
                    var upcParameters = AddListParameters(cmd, "upc", upcs);
                    var sql = $"SELECT DISTINCT UPC, ReleaseTypeId FROM tblSonyUPCRegion WHERE UPC IN ({upcParameters}) AND (@market IS NULL OR Region = @market) AND MusicServiceId = @musicServiceId";
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@musicServiceId", musicService);
                    cmd.Parameters.AddWithValue("@market", market);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var upc = reader.GetString(0);
                            var releaseType = (SpotifyAnalyticsAccount)reader.GetInt32(1);

                           sonyAlbums.Add(upc, releaseType);
                        }
                    }
                }
            }
            return sonyAlbums;
        }

        private static string AddListParameters(MySqlCommand cmd, string prefix, IEnumerable<string> values)
        {
            var names = new List<string>();
            foreach (var value in values)
            {
                var name = $"@{prefix}{names.Count}";
                cmd.Parameters.AddWithValue(name, value);
                names.Add(name);
            }
            return names.Any() ? string.Join(",", names) : "NULL";
        }
    }
}
